/*
 * Builds the settings screen from one table of setting descriptions and writes the edited values
 * back into the shared settings dictionary of the data store. Create turns each description into
 * an editor chosen by its kind and groups the rows into tabs by section. It keeps every editor in
 * a dictionary by key, so the local Apply function can fill them and the save handler can read
 * them back. Saving validates the values, copies picked image files into the data directory,
 * persists through store.Save and then pushes the dictionary into LocalSettings. The badge
 * designer is a separate modal window that saves its three keys directly, and the open form then
 * rereads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
namespace BraveVio;
internal static class SettingsWorkspaces
{
    /// <summary>
    /// One setting row. Section names the tab and Key is the dictionary key in store.Data.Settings.
    /// Kind picks the editor in CreateEditor, and any unmatched kind falls through to a plain text
    /// box. DefaultValue is used when the key is missing or on reset, and Options feeds combo
    /// lists.
    /// </summary>
    private sealed record Spec(string Section, string Key, string Label, string Kind, string DefaultValue, string Help = "", IReadOnlyList<string>? Options = null);
    /// <summary>
    /// Returns the school year running from September to August as "start/end". Example: in October
    /// 2025 the month is 10, so start is 2025 and the result is "2025/2026". In March 2026 start is
    /// also 2025, giving the same string.
    /// </summary>
    private static string DefaultAcademicYear()
    {
        var today = DateTime.Today;
        var start = today.Month >= 9 ? today.Year : today.Year - 1;
        return $"{start}/{start + 1}";
    }
    /// <summary>
    /// Evaluated once when the class is first used, so the date-based defaults for the academic and
    /// financial year reflect that moment, not the moment of a later reset. Row order here is the
    /// row order inside each tab, and GroupBy keeps the first-seen order of sections for the tabs.
    /// </summary>
    private static readonly IReadOnlyList<Spec> Specs = new[]
    {
        new Spec("عام","schoolName","اسم المدرسة أو المؤسسة","text","مدرسة المستقبل"),
        new Spec("عام","schoolLogoPath","ملف شعار المدرسة","file","","صورة محلية تظهر في الطباعة والواجهات."),
        new Spec("عام","yearMode","نمط السنة","combo","السنة الدراسية","السنة الدراسية تمتد من سنة إلى السنة التي تليها؛ السنة المالية سنة واحدة.",new[]{"السنة الدراسية","السنة المالية"}),
        new Spec("عام","academicYear","السنة الدراسية الحالية","text",DefaultAcademicYear(),"مثال: 2025/2026. يمكن أرشفة السنة واستيراد سجلات منتقاة من السنة السابقة من بوابة السنوات الدراسية."),
        new Spec("عام","financialYear","السنة المالية الحالية","text",DateTime.Today.Year.ToString(CultureInfo.InvariantCulture)),
        new Spec("عام","registrationFee","حقوق التسجيل السنوية","number","500"),
        new Spec("عام","registrationDate","تاريخ التسجيل الافتراضي","date",""),
        new Spec("عام","allowDoubleRegistration","السماح بتسجيل مزدوج","bool","false"),
        new Spec("عام","coherenceCheck","فحص تعارض التلميذ والأستاذ والقاعة والفوج","bool","true"),
        new Spec("عام","smsFooter","تذييل الرسائل القصيرة","multiline",""),
        new Spec("عام","photosFolder","مجلد الصور المحلي","folder",""),
        new Spec("عام","allowEditPaidAmount","السماح بتعديل المبلغ المدفوع","bool","false"),
        new Spec("عام","teacherPayMode","سياسة دفع الأستاذ","combo","الدفع الكامل",Options:new[]{"الدفع الكامل","حسب دفعات التلاميذ"}),
        new Spec("عام","teacherExemptMode","سياسة المعفيين في دفع الأستاذ","combo","على حساب المدرسة",Options:new[]{"على حساب المدرسة","خصم المعفيين"}),
        new Spec("عام","teacherAbsentMode","سياسة الغياب في دفع الأستاذ","combo","خصم الغياب",Options:new[]{"الدفع الكامل","خصم الغياب"}),
        new Spec("عام","teacherDiscountMode","سياسة التخفيض في دفع الأستاذ","combo","تطبيق التخفيض",Options:new[]{"تطبيق التخفيض","تجاهل التخفيض"}),
        new Spec("عام","pointingMode","نمط جهاز الحضور","combo","إدخال محلي/ملف","الاتصال الشبكي محذوف عمداً.",Options:new[]{"إدخال محلي/ملف","WIA/USB محلي"}),
        new Spec("عام","libraryLoanDays","مدة إعارة الكتاب بالأيام","number","15"),
        new Spec("عام","supportWin7","دعم Windows 7 القديم","bool","false"),
        new Spec("الطباعة","slogan","الشعار النصي","text",""),
        new Spec("الطباعة","address","العنوان","multiline",""),
        new Spec("الطباعة","headerDisplay","ما يظهر في رؤوس الطباعة","combo","الشعار",Options:new[]{"الشعار","العنوان"}),
        new Spec("الطباعة","schoolStampPath","ملف ختم المؤسسة","file","","صورة محلية تظهر أسفل التقارير والوصولات."),
        new Spec("الطباعة","reportFooterText","نص أسفل التقرير بجانب الختم","text","الختم المعتمد"),
        new Spec("الطباعة","reportPrinter","طابعة التقارير (A4)","printer",""),
        new Spec("الطباعة","reportPaper","ورق التقارير","combo","A4",Options:new[]{"A4"}),
        new Spec("الطباعة","reportLeftMargin","الهامش الأيسر للتقرير بالميليمتر","number","12"),
        new Spec("الطباعة","reportRightMargin","الهامش الأيمن للتقرير بالميليمتر","number","12"),
        new Spec("الطباعة","reportTopMargin","الهامش العلوي للتقرير بالميليمتر","number","14"),
        new Spec("الطباعة","reportBottomMargin","الهامش السفلي للتقرير بالميليمتر","number","16"),
        new Spec("الطباعة","receiptWidth","عرض الوصل الحراري بالميليمتر (58 مم شائع)","number","58"),
        new Spec("الطباعة","receiptLeftMargin","هامش الوصل الحراري بالميليمتر","number","4"),
        new Spec("الطباعة","showYearOnBadge","إظهار السنة الدراسية على البطاقة","bool","true"),
        new Spec("الطباعة","printResolution","دقة الطباعة DPI","number","300"),
        new Spec("الطباعة","receiptPrinter","طابعة الوصولات","printer",""),
        new Spec("الطباعة","barcodePrinter","طابعة الباركود","printer",""),
        new Spec("الطباعة","badgeStudentColor","لون بطاقة التلميذ","text","#FF087F8C"),
        new Spec("الطباعة","badgeEmployeeColor","لون بطاقة الموظف","text","#FFB33771"),
        new Spec("الطباعة","badgeDesigner","تصميم رؤوس الطباعة والبطاقات","designer","محلي"),
        new Spec("أخرى","studentCcpPayment","تفعيل دفع التلميذ عبر CCP","bool","false"),
        new Spec("أخرى","smartSearchMode","البحث والتصفية","combo","اختصار Enter",Options:new[]{"اختصار Enter","تأخير 0.5 ثانية"}),
        new Spec("أخرى","language","اللغة","combo","AR",Options:new[]{"AR","FR"}),
        new Spec("أخرى","theme","المظهر","combo","فيروزي",Options:new[]{"فيروزي","بنفسجي","داكن"}),
        new Spec("أخرى","uiScale","حجم الواجهة %","combo","100",Options:new[]{"90","100","110","125"}),
        new Spec("أخرى","autoBackupEnabled","تفعيل النسخ الاحتياطي التلقائي","bool","false"),
        new Spec("أخرى","autoBackupPath","مجلد النسخ الاحتياطي","folder",""),
        new Spec("أخرى","autoBackupIntervalHours","الفاصل بين النسخ بالساعات","number","24"),
        new Spec("أخرى","lastAutoBackup","آخر نسخة تلقائية","readonly","لم تُنشأ بعد"),
        new Spec("أخرى","networkMode","وضع الشبكة","readonly","مقطوع دائماً","لا يمكن تفعيل خادم أو إنترنت من هذه النسخة."),
        new Spec("أخرى","storageMode","محرك البيانات","readonly","SQLite local only")
    };
    /// <summary>
    /// owner parents the dialogs. audit receives an action name and a detail after a save. saved
    /// runs after a successful save, and goHome is wired to the home button.
    /// </summary>
    internal static UIElement Create(Window owner,DataStore store,Action<string,string> audit,Action saved,Action goHome)
    {
        // When store.Online is set, the photo folder and the three automatic backup keys are
        // dropped from the form. They are then neither shown, filled, validated nor written by
        // Save, and their stored values stay untouched.
        IReadOnlyList<Spec> activeSpecs=store.Online==null?Specs:Specs.Where(spec=>spec.Key is not ("photosFolder" or "autoBackupPath" or "autoBackupEnabled" or "autoBackupIntervalHours")).ToArray();
        // Three rows: a fixed header, the tab area that takes the remaining height, and a fixed
        // action bar.
        var root=new Grid{Background=WorkspaceUi.BrushOf("#FFF3F5F6"),FlowDirection=FlowDirection.RightToLeft};
        root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(82)});
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(72)});
        var header=new Border{Background=WorkspaceUi.BrushOf("#FF006667"),Padding=new Thickness(24,12,24,12)};
        var headerGrid=new Grid();headerGrid.ColumnDefinitions.Add(new ColumnDefinition());headerGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var titles=new StackPanel();titles.Children.Add(WorkspaceUi.Label("⚙  إعدادات البرنامج",28,FontWeights.SemiBold,Brushes.White));
        titles.Children.Add(WorkspaceUi.Label("Paramètres • إعدادات عامة وطباعة ومحلية",12,foreground:Brushes.White));headerGrid.Children.Add(titles);
        var online=WorkspaceUi.Label("إعدادات المدرسة المشتركة عبر الخادم",13,FontWeights.SemiBold,Brushes.White);Grid.SetColumn(online,1);headerGrid.Children.Add(online);header.Child=headerGrid;root.Children.Add(header);
        // Keys are case-insensitive. Every active spec gets exactly one entry here, which the save
        // loop and Apply rely on when they index editors[spec.Key] without a check.
        var editors=new Dictionary<string,Editor>(StringComparer.OrdinalIgnoreCase);
        var tabs=new TabControl{Margin=new Thickness(14),FlowDirection=FlowDirection.RightToLeft};
        foreach(var group in activeSpecs.GroupBy(spec=>spec.Section))
        {
            var stack=new StackPanel{Margin=new Thickness(18)};foreach(var spec in group)
            {
                var row=new Grid{Margin=new Thickness(3,5,3,5)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(320)});row.ColumnDefinitions.Add(new ColumnDefinition());
                var info=new StackPanel();info.Children.Add(WorkspaceUi.Label(spec.Label,14,FontWeights.SemiBold));if(!string.IsNullOrWhiteSpace(spec.Help))info.Children.Add(WorkspaceUi.Label(spec.Help,11,foreground:WorkspaceUi.BrushOf("#FF6C767C")));
                // Column 0 holds the label and optional help text, and column 1 holds the editor
                // element. A later duplicate key would replace the earlier editor in the
                // dictionary.
                row.Children.Add(info);var editor=CreateEditor(owner,store,spec);Grid.SetColumn(editor.Element,1);row.Children.Add(editor.Element);editors[spec.Key]=editor;
                stack.Children.Add(row);stack.Children.Add(new Separator{Opacity=.35});
            }
            tabs.Items.Add(new TabItem{Header=group.Key,Content=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        }
        Grid.SetRow(tabs,1);root.Children.Add(tabs);
        // After the badge designer closes, its keys are reloaded into the form so a later Save
        // keeps what the designer stored.
        if(editors.TryGetValue("badgeDesigner",out var designerEditor))
            designerEditor.Element.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,new RoutedEventHandler((_,_)=>
            {
                // Only keys already present in store.Data.Settings are copied back. This runs on
                // every click of the designer button, whether or not the designer saved, so
                // unsaved form edits to these three fields are replaced by the stored values.
                foreach(var key in new[]{"badgeStudentColor","badgeEmployeeColor","showYearOnBadge"})
                    if(editors.TryGetValue(key,out var keyEditor)&&store.Data.Settings.TryGetValue(key,out var stored))keyEditor.Write(stored);
            }));
        // Buttons are added right-to-left: home, save, reset to defaults, then open data folder.
        var actions=new StackPanel{Orientation=Orientation.Horizontal,FlowDirection=FlowDirection.RightToLeft,Margin=new Thickness(16)};
        actions.Children.Add(WorkspaceUi.ActionButton("← الرئيسية","#FF59636F",(_,_)=>goHome(),135));
        actions.Children.Add(WorkspaceUi.ActionButton("✓ حفظ الإعدادات","#FF006667",(_,_)=>
        {
            // Values are validated and written one spec at a time. An early return on a bad value
            // leaves the specs processed before it already assigned in store.Data.Settings in
            // memory, but store.Save is not reached.
            foreach(var spec in activeSpecs)
            {
                // Every editor returns a string, so trimming applies to all kinds. A bool becomes
                // "true" or "false", and a date becomes "yyyy-MM-dd" or empty.
                var value=editors[spec.Key].Read().Trim();
                // Empty numbers are accepted and stored as empty. The check uses the invariant
                // culture and only validates, so the trimmed text itself is stored. For example,
                // "1,500" passes, with the comma read as a group separator, and is kept as typed.
                if(spec.Kind=="number"&&!string.IsNullOrWhiteSpace(value)&&!decimal.TryParse(value,NumberStyles.Any,CultureInfo.InvariantCulture,out _))
                {OnlineMessageBox.Show(owner,"القيمة الرقمية غير صحيحة: "+spec.Label,"الإعدادات",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
                // Only the two badge colour keys get this check, using the same BrushConverter
                // test as the designer.
                if(spec.Key is "badgeStudentColor" or "badgeEmployeeColor"&&!IsColor(value))
                {OnlineMessageBox.Show(owner,"صيغة اللون غير صحيحة: "+spec.Label,"الإعدادات",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
                // An existing picked file is copied into the data directory's Attachments folder,
                // and the copy's path is stored. A path that does not exist, including an empty
                // one, is stored as typed.
                if(spec.Kind=="file"&&File.Exists(value))
                {
                    var targetDirectory=Path.Combine(store.DataDirectory,"Attachments");
                    Directory.CreateDirectory(targetDirectory);
                    // A fresh GUID in "N" form (32 hex digits, no hyphens) plus the original
                    // extension gives a unique name, so File.Copy never meets an existing target.
                    var target=Path.Combine(targetDirectory,Guid.NewGuid().ToString("N")+Path.GetExtension(value));
                    File.Copy(value,target);value=target;
                }
                // Readonly rows are display only, and their keys are never written from the form.
                if(spec.Kind!="readonly")store.Data.Settings[spec.Key]=value;
            }
            // In the academic year mode the financial year is overwritten with the academic year
            // string, so "2025/2026" also becomes financialYear. BadgePreview reads financialYear
            // for its year line.
            if(store.Data.Settings.GetValueOrDefault("yearMode","السنة الدراسية")=="السنة الدراسية")
                store.Data.Settings["financialYear"]=store.Data.Settings.GetValueOrDefault("academicYear",DateTime.Today.Year.ToString(CultureInfo.InvariantCulture));
            // establishmentName mirrors schoolName. The dictionary is persisted first, then
            // LocalSettings is reconfigured from it. After that the audit counts the non-readonly
            // active specs and the saved callback runs.
            store.Data.Settings["establishmentName"]=store.Data.Settings["schoolName"];store.Save();LocalSettings.Configure(store.Data.Settings);audit("حفظ الإعدادات",$"{activeSpecs.Count(spec=>spec.Kind!="readonly")} إعداداً مشتركاً");saved();OnlineMessageBox.Show(owner,"أُرسلت إعدادات المدرسة إلى الخادم.","الإعدادات",MessageBoxButton.OK,MessageBoxImage.Information);
        },175));
        // Reset only refills the editors with defaults through Apply(true). Nothing reaches the
        // store until Save is pressed.
        actions.Children.Add(WorkspaceUi.ActionButton("↻ القيم الافتراضية","#FFD9534F",(_,_)=>
        {
            if(OnlineMessageBox.Show(owner,"هل تريد تحميل القيم الافتراضية في النموذج؟ لن تحفظ إلا بعد الضغط على حفظ.","إعادة الضبط",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes){Apply(true);}
        },175));
        // Opens Explorer on the data directory through the shell.
        actions.Children.Add(WorkspaceUi.ActionButton("▣ مجلد البيانات","#FF4A72A8",(_,_)=>Process.Start(new ProcessStartInfo("explorer.exe",store.DataDirectory){UseShellExecute=true}),150));
        // Apply(false) runs after all editors exist, filling them from stored values before the
        // screen is returned.
        Grid.SetRow(actions,2);root.Children.Add(actions);Apply(false);return root;
        // When defaults is true, each spec's default is written. When false, the stored value is
        // written if the key exists and the default otherwise. A stored empty string counts as
        // existing and is shown as empty.
        void Apply(bool defaults)
        {
            foreach(var spec in activeSpecs)
            {
                var defaultValue=spec.DefaultValue;
                // These two folder keys have empty defaults in the table and get paths under the
                // data directory instead, such as DataDirectory\Photos and DataDirectory\Backups.
                if(spec.Key=="photosFolder"&&string.IsNullOrWhiteSpace(defaultValue))defaultValue=Path.Combine(store.DataDirectory,"Photos");
                if(spec.Key=="autoBackupPath"&&string.IsNullOrWhiteSpace(defaultValue))defaultValue=Path.Combine(store.DataDirectory,"Backups");
                var value=defaults?defaultValue:store.Data.Settings.TryGetValue(spec.Key,out var current)?current:defaultValue;
                editors[spec.Key].Write(value);
            }
        }
    }
    /// <summary>
    /// Wraps one setting's control. Read returns its current value as a string, Write sets it from
    /// a string, and Element is placed in the row.
    /// </summary>
    private sealed record Editor(Func<string> Read,Action<string> Write,FrameworkElement Element);
    /// <summary>
    /// Picks the control by spec.Kind. Any kind not matched below, including "text", "number",
    /// "multiline" and "readonly", falls through to a plain TextBox.
    /// </summary>
    private static Editor CreateEditor(Window owner,DataStore store,Spec spec)
    {
        // The designer row holds no value of its own: Read always returns the same constant and
        // Write is ignored, so Save stores that constant under badgeDesigner.
        if(spec.Kind=="designer")
        {
            var button=WorkspaceUi.ActionButton("✎ فتح المصمم","#FF7A609E",(_,_)=>ShowBadgeDesigner(owner,store),180);
            button.HorizontalAlignment=HorizontalAlignment.Right;
            return new Editor(()=>"محلي",_=>{},button);
        }
        if(spec.Kind=="bool")
        {
            var check=new CheckBox{VerticalAlignment=VerticalAlignment.Center,FontSize=14,Content="مفعّل"};
            // Write treats only the exact strings "true", "1" and the Arabic yes word as checked.
            // Any other value, including "True", leaves the box unchecked.
            return new Editor(()=>check.IsChecked==true?"true":"false",value=>check.IsChecked=value=="true"||value=="1"||value=="نعم",check);
        }
        if(spec.Kind is "combo" or "printer")
        {
            // Copied into a new list so adding printer names does not touch the spec's options
            // array.
            var options=spec.Options?.ToList()??new List<string>();
            if(spec.Kind=="printer")
            {
                try
                {
                    using var server=new LocalPrintServer();
                    // Adds the names of local print queues not already listed. Any failure while
                    // querying the print server is swallowed, leaving printer rows with just the
                    // options list, which is empty for printer specs.
                    options.AddRange(server.GetPrintQueues().Select(queue=>queue.Name).Where(name=>!options.Contains(name)));
                }
                catch{}
            }
            // Printer combos are editable, so a stored printer name that is not installed can
            // still be shown and kept.
            var combo=new ComboBox{Height=38,IsEditable=spec.Kind=="printer",ItemsSource=options,MinWidth=300};
            // Read uses the displayed text rather than the selection. Write sets the text and
            // selects the matching option, or null when none matches.
            return new Editor(()=>combo.Text,value=>{combo.Text=value;combo.SelectedItem=options.FirstOrDefault(item=>item==value);},combo);
        }
        if(spec.Kind=="date")
        {
            var date=new DatePicker{Height=38,MinWidth=250};
            // An empty or unparsable value clears the date, and the parse uses the current
            // culture.
            return new Editor(()=>date.SelectedDate?.ToString("yyyy-MM-dd")??string.Empty,value=>date.SelectedDate=DateTime.TryParse(value,out var d)?d:null,date);
        }
        if(spec.Kind=="folder")
        {
            var box=new TextBox{Height=38,VerticalContentAlignment=VerticalAlignment.Center};
            // The folder dialog starts at the typed folder when it exists and at the data
            // directory otherwise. Cancelling leaves the text unchanged.
            var browse=WorkspaceUi.ActionButton("… اختيار","#FF4A72A8",(_,_)=>{var dialog=new OpenFolderDialog{Title=spec.Label,InitialDirectory=Directory.Exists(box.Text)?box.Text:store.DataDirectory};if(dialog.ShowDialog(owner)==true)box.Text=dialog.FolderName;},100);
            var panel=new DockPanel();DockPanel.SetDock(browse,Dock.Left);panel.Children.Add(browse);panel.Children.Add(box);
            return new Editor(()=>box.Text,value=>box.Text=value,panel);
        }
        if(spec.Kind=="file")
        {
            var box=new TextBox{Height=38,VerticalContentAlignment=VerticalAlignment.Center};
            // The file dialog starts in the current file's folder when the typed path exists, and
            // in the user's Pictures folder otherwise. The filter offers images first, then all
            // files.
            var browse=WorkspaceUi.ActionButton("… اختيار","#FF4A72A8",(_,_)=>{var dialog=new OpenFileDialog{Title=spec.Label,Filter="ملفات الصور (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|جميع الملفات (*.*)|*.*",InitialDirectory=File.Exists(box.Text)?Path.GetDirectoryName(box.Text):Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)};if(dialog.ShowDialog(owner)==true)box.Text=dialog.FileName;},100);
            var panel=new DockPanel();DockPanel.SetDock(browse,Dock.Left);panel.Children.Add(browse);panel.Children.Add(box);
            return new Editor(()=>box.Text,value=>box.Text=value,panel);
        }
        // Multiline rows are taller and accept Enter. Readonly rows are grayed and not editable,
        // though Save skips them anyway.
        var text=new TextBox
        {
            Height=spec.Kind=="multiline"?76:38,
            AcceptsReturn=spec.Kind=="multiline",
            TextWrapping=TextWrapping.Wrap,
            IsReadOnly=spec.Kind=="readonly",
            VerticalContentAlignment=spec.Kind=="multiline"?VerticalAlignment.Top:VerticalAlignment.Center,
            Background=spec.Kind=="readonly"?WorkspaceUi.BrushOf("#FFE9ECEE"):Brushes.White
        };
        return new Editor(()=>text.Text,value=>text.Text=value,text);
    }

    /// <summary>
    /// Opens a modal window that edits the two badge colours and the year flag with a live preview.
    /// On save it writes them straight to the store and LocalSettings, and this method does not
    /// update the settings form.
    /// </summary>
    private static void ShowBadgeDesigner(Window owner,DataStore store)
    {
        // Initial values come from LocalSettings, the last configured settings, not from unsaved
        // edits in the settings form.
        TextBox studentColor=new(){Text=LocalSettings.Get("badgeStudentColor","#FF087F8C"),Height=36},
            employeeColor=new(){Text=LocalSettings.Get("badgeEmployeeColor","#FFB33771"),Height=36};
        var showYear=new CheckBox{Content="إظهار السنة الدراسية على البطاقة",IsChecked=LocalSettings.Bool("showYearOnBadge",true),FontSize=14};
        // Both cards are assigned below before the window is shown. Refresh dereferences them, and
        // its handlers are attached only after the text boxes' initial text is set, so it cannot
        // run before assignment.
        Border studentCard=null!,employeeCard=null!;
        // Recolours both previews, falling back to the default colours for invalid text. It also
        // toggles the last TextBlock of each card, which BadgePreview makes the year line.
        void Refresh()
        {
            studentCard.Background=SafeBrush(studentColor.Text,"#FF087F8C");employeeCard.Background=SafeBrush(employeeColor.Text,"#FFB33771");
            foreach(var card in new[]{studentCard,employeeCard})
                if(card.Child is StackPanel panel&&panel.Children.OfType<TextBlock>().LastOrDefault() is {} year)year.Visibility=showYear.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
        }
        studentColor.TextChanged+=(_,_)=>Refresh();employeeColor.TextChanged+=(_,_)=>Refresh();showYear.Checked+=(_,_)=>Refresh();showYear.Unchecked+=(_,_)=>Refresh();
        var settings=new StackPanel{Margin=new Thickness(18)};
        settings.Children.Add(WorkspaceUi.Label("لون بطاقة التلميذ",13,FontWeights.SemiBold));settings.Children.Add(studentColor);
        settings.Children.Add(WorkspaceUi.Label("لون بطاقة الموظف",13,FontWeights.SemiBold));settings.Children.Add(employeeColor);settings.Children.Add(showYear);
        var stack=new StackPanel{Margin=new Thickness(20),VerticalAlignment=VerticalAlignment.Center};
        studentCard=BadgePreview("بطاقة التلميذ",studentColor.Text,showYear.IsChecked==true);
        employeeCard=BadgePreview("بطاقة الموظف",employeeColor.Text,showYear.IsChecked==true);
        stack.Children.Add(studentCard);stack.Children.Add(employeeCard);
        var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(300)});grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(settings);Grid.SetColumn(stack,1);grid.Children.Add(stack);
        var root=new Grid();root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(62)});
        root.Children.Add(grid);
        var designerWindow=new Window{Owner=owner,Title="تصميم رؤوس الطباعة والبطاقات",Width=820,Height=570,WindowStartupLocation=WindowStartupLocation.CenterOwner,FlowDirection=FlowDirection.RightToLeft,Background=Brushes.White,Icon=owner.Icon};
        var save=WorkspaceUi.ActionButton("✓ حفظ التصميم","#FF006667",(_,_)=>{
            // Both colours must parse before anything is written, so the store never receives only
            // one of them.
            if(!IsColor(studentColor.Text)||!IsColor(employeeColor.Text)){OnlineMessageBox.Show(designerWindow,"صيغة اللون غير صحيحة. استعمل مثلاً #FF087F8C.","مصمم البطاقات",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
            store.Data.Settings["badgeStudentColor"]=studentColor.Text.Trim();
            store.Data.Settings["badgeEmployeeColor"]=employeeColor.Text.Trim();
            store.Data.Settings["showYearOnBadge"]=showYear.IsChecked==true?"true":"false";
            // Setting DialogResult closes the modal window, and ShowDialog returns.
            store.Save();LocalSettings.Configure(store.Data.Settings);designerWindow.DialogResult=true;},170);
        save.HorizontalAlignment=HorizontalAlignment.Left;save.Margin=new Thickness(18,8,18,8);Grid.SetRow(save,1);root.Children.Add(save);
        designerWindow.Content=root;
        designerWindow.ShowDialog();
    }
    /// <summary>
    /// Builds a fixed-height card preview: the school name, the title, a placeholder code and the
    /// year line whose visibility Refresh toggles.
    /// </summary>
    private static Border BadgePreview(string title,string color,bool showYear)
    {
        var body=new StackPanel{Margin=new Thickness(18)};body.Children.Add(WorkspaceUi.Label(LocalSettings.Get("schoolName","مدرسة المستقبل"),16,FontWeights.Bold,Brushes.White));
        body.Children.Add(WorkspaceUi.Label(title,25,FontWeights.SemiBold,Brushes.White));body.Children.Add(WorkspaceUi.Label("CODE 000001",15,null,Brushes.White));
        // Shows financialYear, which the settings form's Save sets to the academic year string in
        // the academic year mode.
        body.Children.Add(new TextBlock{Text="السنة الدراسية "+LocalSettings.Get("financialYear",DateTime.Today.Year.ToString()),Foreground=Brushes.White,FontSize=12,Visibility=showYear?Visibility.Visible:Visibility.Collapsed});
        return new Border{Height=190,Margin=new Thickness(8),CornerRadius=new CornerRadius(8),Background=SafeBrush(color,"#FF087F8C"),Child=body};
    }
    /// <summary>
    /// Accepts any string BrushConverter can parse, such as "#FF087F8C", "#087F8C" or a named
    /// colour like "Red". Any exception means the string is not a colour.
    /// </summary>
    private static bool IsColor(string value){try{_=(Brush)new BrushConverter().ConvertFromString(value)!;return true;}catch{return false;}}
    /// <summary>
    /// Example: "xyz" fails IsColor, so the fallback brush is used instead.
    /// </summary>
    private static Brush SafeBrush(string value,string fallback)=>IsColor(value)?WorkspaceUi.BrushOf(value):WorkspaceUi.BrushOf(fallback);
}
