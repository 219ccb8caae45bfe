/*
 * Builds a right-to-left WPF workspace for the demo records. It has three parts: a banner with
 * live counts, seven read-only tabs (one per module), and a command bar to load the demo set,
 * remove it, or empty all school data. Create assembles the screen, and CreateTab returns each tab
 * paired with a closure that re-queries DemoDataSeeder.Records. The local Refresh function updates
 * the banner counts and every tab. It runs once before the screen is returned and again after each
 * command succeeds, so the views follow the store. Commands report through the audit callback and
 * OnlineMessageBox, and the full wipe is deferred through OnlineDesktopRuntime.AfterCommit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraveVio;

internal static class DemoDataWorkspaces
{
    /// <summary>
    /// Returns the root grid. owner parents every message box, audit receives an action title and a
    /// detail line, goHome runs from the home button and after a successful wipe, and openModule
    /// receives the module key of the tab whose button was pressed.
    /// </summary>
    internal static UIElement Create(Window owner, DataStore store, Action<string, string> audit, Action goHome, Action<string> openModule)
    {
        // Assigned at the banner step below; Refresh writes to it, so Refresh must not run before
        // that assignment, and its first call comes only at the end of Create.
        TextBlock summaryText = null!;
        const string wholeSchoolDemo = "منظومة مترابطة وهمية: تلاميذ، أساتذة، إداريون، أفواج، انتظار، تسجيلات ودفعات وحضور";

        var root = new Grid { Background = WorkspaceUi.BrushOf("#FFF3F5F6"), FlowDirection = System.Windows.FlowDirection.RightToLeft };
        // Rows are a fixed 92-pixel banner, a star-sized tab area taking the remaining height, and
        // a fixed 74-pixel command bar; the banner stays in row 0 by default.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(92) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });

        var banner = new Border { Background = WorkspaceUi.BrushOf("#FFB06A22"), Padding = new Thickness(28, 14, 28, 14) };
        var bannerGrid = new Grid();
        bannerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // The Auto-sized second column holds the summary counts; with right-to-left flow, column 0
        // sits on the right, so the counts appear on the left edge.
        bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var bannerText = new StackPanel();
        bannerText.Children.Add(WorkspaceUi.Label("◫  بيانات البداية والتجربة", 28, FontWeights.SemiBold, Brushes.White));
        bannerText.Children.Add(WorkspaceUi.Label(wholeSchoolDemo, 13, null, Brushes.White));
        bannerGrid.Children.Add(bannerText);
        summaryText = WorkspaceUi.Label("", 15, FontWeights.SemiBold, Brushes.White);
        summaryText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(summaryText, 1);
        bannerGrid.Children.Add(summaryText);
        banner.Child = bannerGrid;
        root.Children.Add(banner);

        var tabs = new TabControl { Margin = new Thickness(18), FlowDirection = System.Windows.FlowDirection.RightToLeft };
        // Each key list picks the columns shown for that module; CreateTab drops any key the
        // module's field list lacks, so a misspelt key removes a column instead of failing.
        var students = CreateTab(store, "students", new[] { "code", "lastName", "firstName", "level", "parentPhone" }, openModule);
        var teachers = CreateTab(store, "teachers", new[] { "code", "lastName", "firstName", "subject", "fee" }, openModule);
        var employees = CreateTab(store, "employees", new[] { "code", "lastName", "firstName", "job", "salary" }, openModule);
        var groups = CreateTab(store, "rotations", new[] { "code", "name", "teacher", "module", "status" }, openModule);
        var waiting = CreateTab(store, "waiting-list", new[] { "date", "name", "requested", "phone", "status" }, openModule);
        var cashboxes = CreateTab(store, "cashboxes", new[] { "code", "name", "custodian", "status" }, openModule);
        var users = CreateTab(store, "users", new[] { "username", "displayName", "role", "department", "active" }, openModule);
        // Tabs appear in the order of these Add calls, students first.
        tabs.Items.Add(students.Tab); tabs.Items.Add(teachers.Tab); tabs.Items.Add(employees.Tab);
        tabs.Items.Add(groups.Tab); tabs.Items.Add(waiting.Tab); tabs.Items.Add(cashboxes.Tab); tabs.Items.Add(users.Tab);
        Grid.SetRow(tabs, 1);
        root.Children.Add(tabs);

        var commands = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, FlowDirection = System.Windows.FlowDirection.RightToLeft, Margin = new Thickness(22, 13, 22, 13) };
        commands.Children.Add(WorkspaceUi.ActionButton("← الرئيسية", "#FF59636F", (_, _) => goHome(), 135));
        commands.Children.Add(WorkspaceUi.ActionButton("＋ تحميل/استكمال القائمة التجريبية", "#FF4D9D78", (_, _) =>
        {
            try
            {
                // Load returns how many records of each kind it added; Refresh runs before the
                // audit entry and message so the banner already shows the new totals while the
                // dialog is open.
                DemoDataSummary added = DemoDataSeeder.Load(store);
                Refresh();
                audit("تحميل بيانات التجربة", $"أضيف {added.Total}: تلاميذ {added.Students}، أساتذة {added.Teachers}، إداريون {added.Employees}، أفواج {added.Groups}، انتظار {added.Waiting}، صناديق {added.Cashboxes}، مستخدمون {added.Users}، عمليات {added.Operations}");
                // A Total of 0 means the demo set was already present, so the "no duplicates
                // added" text is shown; any other Total, for example 12, is reported as 12 records
                // added.
                OnlineMessageBox.Show(owner, added.Total == 0 ? "القائمة التجريبية موجودة مسبقاً ولم تُضف سجلات مكررة." : $"أضيفت {added.Total} سجلات تجريبية دون تعديل السجلات الحقيقية.", "بيانات التجربة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { OnlineMessageBox.Show(owner, "تعذر تحميل بيانات التجربة دون تغيير البيانات الحالية:\n" + ex.Message, "بيانات التجربة", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign); }
        }, 245));
        commands.Children.Add(WorkspaceUi.ActionButton("× حذف التجريبي فقط", "#FFD9534F", (_, _) =>
        {
            // No is the default result, and any answer other than Yes returns before the store is
            // touched.
            if (OnlineMessageBox.Show(owner, "سيُحذف فقط ما يحمل علامة بيانات التجربة، ولن تُمس أي بيانات حقيقية. هل تريد المتابعة؟", "حذف بيانات التجربة", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes) return;
            // Like Load and the wipe, Remove is wrapped in try/catch, so an exception here is
            // shown to the user instead of leaving the click handler.
            try
            {
                // The returned Total is the count of removed demo records, reused for both the
                // audit entry and the message.
                DemoDataSummary removed = DemoDataSeeder.Remove(store);
                Refresh();
                audit("حذف بيانات التجربة", $"حُذف {removed.Total} سجلاً تجريبياً");
                OnlineMessageBox.Show(owner, $"حُذف {removed.Total} سجلاً تجريبياً فقط.", "بيانات التجربة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { OnlineMessageBox.Show(owner, "تعذر حذف بيانات التجربة:\n" + ex.Message, "بيانات التجربة", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign); }
        }, 185));
        commands.Children.Add(WorkspaceUi.ActionButton("⚠ تفريغ جميع بيانات المدرسة", "#FF8B1E2D", (_, _) =>
        {
            // Two confirmations in sequence, both defaulting to No; the wipe is scheduled only if
            // both return Yes.
            if (OnlineMessageBox.Show(owner, "سيُحذف جميع ما أُدخل في البرنامج: التلاميذ والأساتذة والأفواج والدفعات والصناديق والمخزون والسجلات.\n\nستبقى إعدادات المدرسة وحساب المدير، وستُنشأ نسخة احتياطية تلقائياً قبل الحذف. هل تريد المتابعة؟", "تفريغ البرنامج", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes) return;
            if (OnlineMessageBox.Show(owner, "تأكيد أخير: سيصبح البرنامج فارغاً وجاهزاً لبداية العمل الحقيقي. لن تعود بيانات التجربة تلقائياً بعد إعادة التشغيل. هل أنت متأكد؟", "التأكيد النهائي للتفريغ", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes) return;
            // The backup can't be made inside the click's server transaction, so the wipe runs
            // after it, as a transaction of its own.
            OnlineDesktopRuntime.AfterCommit(() => { try
            {
                // The returned string is shown to the user as the location of the recovery copy
                // made before emptying.
                string backup = store.EmptySchoolData(true);
                Refresh();
                OnlineMessageBox.Show(owner, "تم تفريغ بيانات المدرسة بنجاح.\n\nحُفظت نسخة الاسترجاع قبل التفريغ في:\n" + backup, "اكتمل التفريغ", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                // Navigates home only on success; on failure the catch shows the error and the
                // user stays on this screen.
                goHome();
            }
            catch (Exception ex) { OnlineMessageBox.Show(owner, "لم يتم تفريغ البرنامج:\n" + ex.Message, "فشل التفريغ", MessageBoxButton.OK, MessageBoxImage.Error); } });
        }, 235));
        Grid.SetRow(commands, 2);
        root.Children.Add(commands);

        // A local function can be called from the lambdas above even though it is declared later,
        // because it is in scope for the whole method.
        void Refresh()
        {
            var summary = DemoDataSeeder.Current(store);
            // Current reports what the store holds now, not what a command just added or removed,
            // so the banner stays correct after any of the three commands.
            summaryText.Text = $"{summary.Students} تلميذاً  •  {summary.Teachers} أساتذة  •  {summary.Employees} إداريين\n{summary.Groups} أفواج  •  {summary.Waiting} انتظار  •  {summary.Cashboxes} صناديق  •  {summary.Users} مستخدمين\n{summary.Operations} عمليات مترابطة";
            students.Refresh(); teachers.Refresh(); employees.Refresh(); groups.Refresh(); waiting.Refresh(); cashboxes.Refresh(); users.Refresh();
        }
        // Fills the banner and all tabs once, after summaryText and every tab exist.
        Refresh();
        return root;
    }
    /// <summary>
    /// Builds one tab: a header with a title and a button that opens the module by its key, and a
    /// read-only grid whose columns follow fieldKeys in order.
    /// </summary>
    private static DemoTab CreateTab(DataStore store, string moduleKey, IReadOnlyList<string> fieldKeys, Action<string> openModule)
    {
        var module = ModuleCatalog.Find(moduleKey);
        var root = new Grid { Margin = new Thickness(10) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
        root.RowDefinitions.Add(new RowDefinition());
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = WorkspaceUi.Label("سجلات " + module.TitleAr + " التجريبية", 17, FontWeights.SemiBold);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        var open = WorkspaceUi.ActionButton("فتح وحدة " + module.TitleAr, module.Color, (_, _) => openModule(moduleKey), 170);
        Grid.SetColumn(open, 1); header.Children.Add(open);
        root.Children.Add(header);
        // Columns are built by hand from fieldKeys, so automatic column generation is off.
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
        foreach (string key in fieldKeys)
        {
            // FirstOrDefault yields null for an unknown key, and the next line then skips the
            // column.
            var field = module.Fields.FirstOrDefault(item => item.Key == key);
            // The binding path uses the record's indexer; for key "lastName" the path is
            // "[lastName]", read one-way, and each column takes an equal star share of the width.
            if (field != null) grid.Columns.Add(new DataGridTextColumn { Header = field.Label, Binding = new System.Windows.Data.Binding("[" + key + "]") { Mode = System.Windows.Data.BindingMode.OneWay }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        }
        Grid.SetRow(grid, 1); root.Children.Add(grid);
        var item = new TabItem { Header = module.TitleAr, Content = root };
        // Each Refresh replaces ItemsSource with a fresh query result rather than editing the
        // existing items.
        return new DemoTab(item, () => grid.ItemsSource = DemoDataSeeder.Records(store, moduleKey));
    }
    /// <summary>
    /// Pairs the TabItem added to the TabControl with the action that reloads its grid.
    /// </summary>
    private sealed record DemoTab(TabItem Tab, Action Refresh);
}
