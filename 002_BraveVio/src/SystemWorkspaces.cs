/*
 * Builds the WPF screens for the system-level modules: record tabs, notifications and alerts,
 * absences, events, users and departments with permission trees, photo capture, access control,
 * library, vouchers, local SMS, analysis, archive and password change. Each public builder takes
 * the owner window, the DataStore, the module definition and an audit callback taking an action
 * name and a detail, and returns a UIElement that is usually a TabControl around RecordListPanel
 * instances with toolbar actions attached. Records are read with store.GetRecords under a module
 * key, which may be composite such as "programmes:rotations" or "late:formations". Changes go back
 * either through the panel's Add, Edit, Delete and Persist calls, or by editing a freshly fetched
 * list, calling store.SetRecords and often store.AddRelation. The alert, absence, archive and
 * analysis views compute their rows once, when the screen is built, and then show that snapshot.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Globalization;

namespace BraveVio;

/// <summary>
/// Stateless static class: each builder keeps its working state, such as the selected person, the
/// edited bitmap or the summary text blocks, in locals captured by the event-handler lambdas it
/// creates, so every built screen has its own copy.
/// </summary>
internal static class SystemWorkspaces
{
    /// <summary>
    /// Entry point for generic record modules. The "internal-rules" key is routed to its own
    /// two-tab builder; every other key is shaped by ModuleBlueprints.For(module.Key): one panel
    /// when the blueprint has at most one tab, otherwise one RecordListPanel per tab, each with
    /// export and print buttons.
    /// </summary>
    internal static UIElement CreateRecords(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        if (module.Key == "internal-rules") return CreateInternalRules(owner, store, module, audit);
        var blueprint = ModuleBlueprints.For(module.Key);
        // A count of zero is handled like one, so a module whose blueprint lists no tabs still
        // gets a single panel under its own key.
        if (blueprint.Tabs.Count <= 1)
        {
            var single = new RecordListPanel(owner, store, module, audit);
            AddExportAndPrint(owner, module, single);
            return single;
        }

        var tabs = new TabControl { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };
        for (var index = 0; index < blueprint.Tabs.Count; index++)
        {
            var title = blueprint.Tabs[index];
            // The storage key passed to the panel keeps the first tab on the module's own data and
            // gives every other tab its own table. For example, module "rooms" with a second tab
            // titled T stores that tab under "rooms:T".
            var key = index == 0 ? module.Key : module.Key + ":" + title;
            var fields = FieldsForTab(module, title, index);
            // The == here compares references. FieldsForTab hands back module.Fields itself for
            // index 0, so the first tab normally reuses the module object unchanged; later tabs
            // always get a SubModule built from the chosen fields and keyed by the composite key.
            var tabModule = index == 0 && fields == module.Fields ? module : WorkspaceUi.SubModule(key, title, module.Color, fields.ToArray());
            var panel = new RecordListPanel(owner, store, tabModule, audit, key);
            AddExportAndPrint(owner, tabModule, panel);
            tabs.Items.Add(new TabItem { Header = title, Content = panel });
        }
        return tabs;
    }

    /// <summary>
    /// Builds two independent panels, one stored under "internal-rules" and one under
    /// "internal-rules:شروط الوصل". Both are created with the trailing false flag, and every button
    /// they show (add, edit, delete, print) is attached explicitly below. EvaluateAlerts reads both
    /// keys for its settings 4 and 5 alerts, so renaming either key changes those alerts.
    /// </summary>
    private static UIElement CreateInternalRules(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        var tabs = new TabControl { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };
        // The rules sub-module and the receipt sub-module share field names ("title", "condition",
        // "status") but the receipt side adds a numeric "order" field instead of "category".
        var ruleModule = WorkspaceUi.SubModule("internal-rules", "القانون الداخلي", module.Color, new FieldDefinition("title", "العنوان"), new FieldDefinition("condition", "النص/الشرط", "multiline"), new FieldDefinition("category", "التصنيف"), new FieldDefinition("status", "الحالة"));
        var rules = new RecordListPanel(owner, store, ruleModule, audit, "internal-rules", false);
        var receiptModule = WorkspaceUi.SubModule("internal-rules:شروط الوصل", "شروط الوصل", module.Color, new FieldDefinition("title", "العنوان"), new FieldDefinition("condition", "نص الشرط", "multiline"), new FieldDefinition("order", "الترتيب", "number"), new FieldDefinition("status", "مفعّل"));
        var receipts = new RecordListPanel(owner, store, receiptModule, audit, "internal-rules:شروط الوصل", false);
        // Shared add routine for both panels. It seeds a draft with defaults chosen by the receipt
        // flag (receipt=true gives status "نعم", category "شروط الوصل", rubrique "1"; false gives
        // "مفعّل", "القانون الداخلي", "0"). panel.Add returns null when the user cancels, and then
        // nothing is saved. On success, category and rubrique are written again on the saved
        // record before Persist, so they keep their defaults even if the dialog changed them.
        // EvaluateAlerts depends on category containing "وصل" to tell the two kinds apart.
        void Add(RecordListPanel panel, bool receipt) => panel.AddPortalAction("＋ إضافة", module.Color, (_, _) => { var record = new DataRecord { ["status"] = receipt ? "نعم" : "مفعّل", ["category"] = receipt ? "شروط الوصل" : "القانون الداخلي", ["rubrique"] = receipt ? "1" : "0" }; var saved = panel.Add(record); if (saved != null) { saved["category"] = receipt ? "شروط الوصل" : "القانون الداخلي"; saved["rubrique"] = receipt ? "1" : "0"; panel.Persist(receipt ? "إضافة شرط وصل" : "إضافة بند قانون داخلي", WorkspaceUi.Display(saved)); } }, 132);
        Add(rules, false); Add(receipts, true);
        // C# foreach gives each iteration a fresh "panel" variable, so the edit and delete lambdas
        // act on their own panel and do not all end up bound to the last one.
        foreach (var panel in new[] { rules, receipts }) { panel.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => panel.Edit(), 120); panel.AddAction("× حذف", "#FFD9534F", (_, _) => panel.Delete(), 120); }
        // Printing reads rules.Records when the button is clicked, so it prints whatever the rules
        // tab currently holds. Only the rules tab gets this button.
        rules.AddAction("▣ طباعة القانون", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, "القانون الداخلي", ruleModule, rules.Records), 155);
        tabs.Items.Add(new TabItem { Header = "القانون الداخلي", Content = rules });
        tabs.Items.Add(new TabItem { Header = "شروط الوصل", Content = receipts });
        return tabs;
    }

    /// <summary>
    /// Chooses the columns for one tab of a multi-tab module: the module's own fields for the first
    /// tab, or a fixed field set keyed by module key for the others. Module keys not listed here
    /// fall back to module.Fields even on later tabs.
    /// </summary>
    private static IReadOnlyList<FieldDefinition> FieldsForTab(ModuleDefinition module, string title, int index)
    {
        // Returns the same list instance, not a copy; CreateRecords relies on that identity to
        // reuse the original module for tab 0.
        if (index == 0) return module.Fields;
        // Switch arms are tested in order, so the "events" arm guarded by the tab title must come
        // before the plain "events" arm. Every other non-first events tab gets the agenda-style
        // fields. The "internal-rules" arm is not reached from CreateRecords, which sends that key
        // to CreateInternalRules first.
        return module.Key switch
        {
            "events" when title == "يومية التلاميذ" => new[] { new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("student", "التلميذ"), new FieldDefinition("kind", "النوع"), new FieldDefinition("details", "التفاصيل", "multiline"), new FieldDefinition("responsible", "المسؤول") },
            "events" => new[] { new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("time", "الوقت"), new FieldDefinition("title", "الموعد"), new FieldDefinition("place", "المكان"), new FieldDefinition("reminder", "التذكير"), new FieldDefinition("details", "التفاصيل", "multiline") },
            "absences" => new[] { new FieldDefinition("person", "الاسم"), new FieldDefinition("type", "الصفة"), new FieldDefinition("firstDate", "الغياب الأول", "date"), new FieldDefinition("secondDate", "الغياب الثاني", "date"), new FieldDefinition("count", "عدد الغيابات", "number"), new FieldDefinition("status", "الحالة") },
            "rooms" => new[] { new FieldDefinition("day", "اليوم"), new FieldDefinition("time", "الوقت"), new FieldDefinition("room", "القاعة"), new FieldDefinition("group", "الفوج/الدورة"), new FieldDefinition("teacher", "الأستاذ"), new FieldDefinition("status", "الحالة") },
            "vouchers" => new[] { new FieldDefinition("number", "رقم الخروج"), new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("time", "الوقت"), new FieldDefinition("student", "التلميذ"), new FieldDefinition("authorizedBy", "المرخّص"), new FieldDefinition("reason", "السبب", "multiline") },
            "internal-rules" => new[] { new FieldDefinition("title", "عنوان الشرط"), new FieldDefinition("condition", "نص الشرط", "multiline"), new FieldDefinition("order", "الترتيب", "number"), new FieldDefinition("status", "مفعّل", "bool") },
            _ => module.Fields
        };
    }

    /// <summary>
    /// Builds three tabs: the notification list with three live summary cards, plus two alert
    /// dashboards produced by CreateAlertDashboard (all permitted alerts, then attendance-only).
    /// The cards are recounted from list.Records on start-up, on every selection change and after
    /// marking a notification read.
    /// </summary>
    internal static UIElement CreateNotifications(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        var grid = new Grid { Margin = new Thickness(12) };
        // Row 0 (112 px) holds the summary cards and row 1 the list. The cards panel is added
        // without Grid.SetRow, so it takes the default row 0.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(112) });
        grid.RowDefinitions.Add(new RowDefinition());
        // No storage key is passed here, unlike the tab panels elsewhere, and the trailing false
        // flag is set; the three actions below are the list's own buttons.
        var list = new RecordListPanel(owner, store, module, audit, null, false);
        Grid.SetRow(list, 1);
        grid.Children.Add(list);
        var cards = new WrapPanel { FlowDirection = FlowDirection.RightToLeft };
        // SummaryCard returns the card and its number TextBlock; Item2 is kept so Summaries can
        // rewrite the number without rebuilding the card. The initial "0" is replaced by the first
        // Summaries call.
        var urgent = SummaryCard("عالية الأولوية", "0", "#FFD9534F");
        var unread = SummaryCard("غير مقروءة", "0", "#FFF39C3D");
        var done = SummaryCard("مغلقة", "0", "#FF4D9D78");
        cards.Children.Add(urgent.Item1); cards.Children.Add(unread.Item1); cards.Children.Add(done.Item1);
        grid.Children.Add(cards);
        // Counts by substring matching on "priority" and "status". The buckets can overlap: a
        // high-priority open notification is counted both as urgent and as unread. A status
        // containing "مقروء" is neither unread nor closed, so it drops out of the last two cards.
        // A blank status counts as unread.
        void Summaries()
        {
            urgent.Item2.Text = list.Records.Count(record => record["priority"].Contains("عالي") || record["priority"].Contains("مهم")).ToString();
            unread.Item2.Text = list.Records.Count(record => !record["status"].Contains("مقروء") && !record["status"].Contains("مغلق")).ToString();
            done.Item2.Text = list.Records.Count(record => record["status"].Contains("مغلق")).ToString();
        }
        // Selection change is the only list event hooked here, so edits made through other panel
        // buttons show in the cards after the next selection change.
        list.SelectionChanged += (_, _) => Summaries();
        // Marks the selected notification read by setting its status, saves the panel, then
        // recounts. Nothing happens when no row is selected.
        list.AddAction("✓ مقروء", "#FF4D9D78", (_, _) => { if (list.Selected == null) return; list.Selected["status"] = "مقروء"; list.Persist("قراءة إشعار", WorkspaceUi.Display(list.Selected)); Summaries(); }, 120);
        // Copies only the "message" field of the selected row to the Windows clipboard.
        list.AddAction("نسخ", "#FF59636F", (_, _) => { if (list.Selected != null) Clipboard.SetText(list.Selected["message"]); }, 120);
        list.AddAction("تصدير", "#FF4A72A8", (_, _) => WorkspaceUi.ExportRecords(owner, "notifications.csv", module, list.Records), 120);
        Summaries();
        var tabs = new TabControl { Margin = new Thickness(8), FlowDirection = FlowDirection.RightToLeft };
        tabs.Items.Add(new TabItem { Header = "الإشعارات", Content = grid });
        // Both dashboards are built once, when this screen is created; their counts do not update
        // while the screen stays open.
        tabs.Items.Add(new TabItem { Header = "الاستحقاقات", Content = CreateAlertDashboard(store, module, false) });
        tabs.Items.Add(new TabItem { Header = "تنبيهات الحضور", Content = CreateAlertDashboard(store, module, true) });
        return tabs;
    }

    /// <summary>
    /// Renders one card per alert returned by EvaluateAlerts, keeping only alerts for which
    /// PermissionRuntime.CanAlert(Section, Index) allows the current user. With attendanceOnly set,
    /// only the "learning" section is kept. The module parameter is accepted but not read.
    /// </summary>
    private static UIElement CreateAlertDashboard(DataStore store, ModuleDefinition _, bool attendanceOnly)
    {
        var wrap = new WrapPanel { Margin = new Thickness(16), FlowDirection = FlowDirection.RightToLeft };
        var alerts = EvaluateAlerts(store).Where(alert => PermissionRuntime.CanAlert(alert.Section, alert.Index)).Where(alert => !attendanceOnly || alert.Section == "learning").ToList();
        foreach (var alert in alerts)
        {
            var panel = new StackPanel { Width = 250, MinHeight = 126 };
            panel.Children.Add(WorkspaceUi.Label(alert.SectionLabel, 11, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF65727A")));
            panel.Children.Add(WorkspaceUi.Label(alert.Title, 16, FontWeights.SemiBold, WorkspaceUi.BrushOf(alert.Color)));
            panel.Children.Add(WorkspaceUi.Label(alert.Details, 11, null, WorkspaceUi.BrushOf("#FF515C62")));
            // A positive count is shown in the alert's own colour. A zero count shows the
            // no-pending text in green, so every permitted alert is listed even when nothing is
            // pending.
            panel.Children.Add(WorkspaceUi.Label(alert.Count > 0 ? $"العدد: {alert.Count}" : "لا توجد حالة معلقة", 12, FontWeights.SemiBold, alert.Count > 0 ? WorkspaceUi.BrushOf(alert.Color) : WorkspaceUi.BrushOf("#FF4D9D78")));
            wrap.Children.Add(WorkspaceUi.Card(panel, new Thickness(7)));
        }
        // When filtering leaves no alerts, a single card explaining that none are permitted
        // replaces the grid.
        if (alerts.Count == 0) wrap.Children.Add(WorkspaceUi.Card(WorkspaceUi.Label("لا توجد عناصر تنبيه مسموح بها لهذا المستخدم.", 18, FontWeights.SemiBold)));
        return new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
    /// <summary>
    /// One computed alert. Section plus Index is the key checked by PermissionRuntime.CanAlert,
    /// SectionLabel, Title and Details are display text, Count is the number of pending cases (or a
    /// 0/1 flag), and Color is an ARGB hex string.
    /// </summary>
    private sealed record LocalAlert(string Section, int Index, string SectionLabel, string Title, string Details, int Count, string Color);
    /// <summary>
    /// Item shown in the scanner's person combo box: Display is bound through DisplayMemberPath,
    /// Group is the label that decides which module receives the saved photo, and Record is the
    /// chosen person's record.
    /// </summary>
    private sealed record PersonChoice(string Group, string Display, DataRecord Record);
    /// <summary>
    /// Computes all twenty-two alerts afresh on each call: six payment alerts, five learning
    /// alerts, four general alerts and seven settings alerts. Many settings and general alerts are
    /// flags that count 1 when a condition holds and 0 otherwise. The Section/Index pairs are the
    /// permission keys, so renumbering an entry moves it under a different permission.
    /// </summary>
    private static IReadOnlyList<LocalAlert> EvaluateAlerts(DataStore store)
    {
        // A record is pending unless its status contains one of the three closing words. A blank
        // status therefore counts as pending.
        int Pending(IEnumerable<DataRecord> records) => records.Count(record => !record["status"].Contains("مدفوع") && !record["status"].Contains("مغلق") && !record["status"].Contains("مصدّق"));
        // A group counts as missing a programme when no record in "programmes:" plus the module
        // key has a parentId equal to the group's Id as text. The programme list is fetched inside
        // the Count lambda, so it is read once for each group.
        int Missing(string moduleKey) => store.GetRecords(moduleKey).Count(group => store.GetRecords("programmes:" + moduleKey).All(program => program["parentId"] != group.Id.ToString()));
        // Gathers session records from the four session tables into one array for the learning-0
        // count below.
        var sessions = new[] { "monthly-groups", "rotations", "formations", "extra-sessions" }.SelectMany(key => store.GetRecords("sessions:" + key)).ToArray();
        // Loan length comes from settings with a default of 15 and is clamped to at least one day.
        var loanDays = Math.Max(1, (double)LocalSettings.Number("libraryLoanDays", 15));
        // A loan is overdue when its status lacks "مرجع", its issue "date" parses, and the issue
        // date plus the loan length falls before today. With 15 days, a book issued on day 1
        // reaches day 16 and is first counted on day 17. Loans whose date does not parse are never
        // counted. The stored dueDate is not used here.
        var loans = store.GetRecords("library-loans").Count(record => !record["status"].Contains("مرجع") && DateTime.TryParse(record["date"], out var issued) && issued.AddDays(loanDays) < DateTime.Today);
        var rules = store.GetRecords("internal-rules");
        // FileInfo.Length throws FileNotFoundException when the file does not exist, so this
        // method expects store.DatabaseFile to point to an existing file.
        var size = new FileInfo(store.DatabaseFile).Length;
        // Flag is 1 when any one of school name, slogan or phone is blank or whitespace.
        var missingSettings = (string.IsNullOrWhiteSpace(LocalSettings.Get("schoolName", "")) || string.IsNullOrWhiteSpace(LocalSettings.Get("slogan", "")) || string.IsNullOrWhiteSpace(LocalSettings.Get("phone", ""))) ? 1 : 0;
        // Flag alerts, checked case by case: general-0 is 1 when no charge falls in the current
        // calendar month and year; general-1 is 1 when no SMS status contains "ناجح"; general-3 is
        // 1 when there are no rooms. settings-0 is 1 when a registration date is set, unlike the
        // others, which flag a missing value. settings-2 is 1 when the photos folder does not
        // exist, including a blank setting. settings-4 is 1 when no internal-rules record lacks
        // "وصل" in its category. settings-5 is 1 only when neither a "وصل" rule nor any
        // receipt-table record exists. settings-6 trips at 1024³ = 1,073,741,824 bytes.
        return new[]
        {
            new LocalAlert("payments", 0, "الدفعات", "تأخر دفع الأفواج", "تلاميذ بأرصدة متأخرة في الأفواج.", Pending(store.GetRecords("late:rotations")), "#FFD9534F"),
            new LocalAlert("payments", 1, "الدفعات", "تأخر دفع الأفواج الشهرية", "أرصدة شهرية تحتاج متابعة.", Pending(store.GetRecords("late:monthly-groups")), "#FFD9534F"),
            new LocalAlert("payments", 2, "الدفعات", "تأخر دفع الدورات", "أرصدة دورات تدريبية غير مسددة.", Pending(store.GetRecords("late:formations")), "#FFD9534F"),
            new LocalAlert("payments", 3, "الدفعات", "تأخر دفع الحصص الإضافية", "حصص إضافية ذات مبالغ باقية.", Pending(store.GetRecords("late:extra-sessions")), "#FFF39C3D"),
            new LocalAlert("payments", 4, "الدفعات", "تذكيرات الدفع", "تذكيرات لم تغلق بعد.", Pending(store.GetRecords("payment-reminders")), "#FFF39C3D"),
            new LocalAlert("payments", 5, "الدفعات", "تأخر دفع الأساتذة", "مستحقات أساتذة معلقة.", Pending(store.GetRecords("teachers:دفعات الأساتذة")), "#FFD9534F"),
            new LocalAlert("learning", 0, "الأفواج والدورات", "حصص بلا حالة", "حصص تحتاج تصديقاً أو تحديد حالة.", sessions.Count(record => string.IsNullOrWhiteSpace(record["status"]) || record["status"].Contains("معلقة")), "#FFF39C3D"),
            new LocalAlert("learning", 1, "الأفواج والدورات", "أفواج بلا برنامج", "أفواج بنظام الجولات لا تملك برنامجاً.", Missing("rotations"), "#FF8C5B9E"),
            new LocalAlert("learning", 2, "الأفواج والدورات", "أفواج شهرية بلا برنامج", "أفواج شهرية لا تملك برنامجاً.", Missing("monthly-groups"), "#FF8C5B9E"),
            new LocalAlert("learning", 3, "الأفواج والدورات", "دورات بلا برنامج", "دورات تدريبية لا تملك برنامجاً.", Missing("formations"), "#FF8C5B9E"),
            new LocalAlert("learning", 4, "الأفواج والدورات", "فوج انتظار مكتمل", "قائمة انتظار أصبحت جاهزة للإطلاق.", store.GetRecords("waiting-list").Count(record => decimal.TryParse(record["remaining"], out var remaining) && remaining <= 0), "#FF4A72A8"),
            new LocalAlert("general", 0, "عام", "أشهر بلا مصاريف", "لا توجد مصاريف مسجلة للشهر الحالي.", store.GetRecords("charges").Any(record => DateTime.TryParse(record["date"], out var day) && day.Year == DateTime.Today.Year && day.Month == DateTime.Today.Month) ? 0 : 1, "#FFF39C3D"),
            new LocalAlert("general", 1, "عام", "لم تُرسل رسائل", "لم تُسجل رسائل ناجحة محلياً.", store.GetRecords("sms").Any(record => record["status"].Contains("ناجح")) ? 0 : 1, "#FF6B6B83"),
            new LocalAlert("general", 2, "عام", "كتب لم تُرجع", "إعارات تجاوزت المدة المحددة.", loans, "#FFD9534F"),
            new LocalAlert("general", 3, "عام", "لا توجد قاعات", "أضف القاعات لتفادي تعارض البرامج.", store.GetRecords("rooms").Count == 0 ? 1 : 0, "#FFF39C3D"),
            new LocalAlert("settings", 0, "الإعدادات", "تاريخ التسجيل", "التاريخ الافتراضي مضبوط؛ راجعه عند بداية سنة جديدة.", !string.IsNullOrWhiteSpace(LocalSettings.Get("registrationDate", "")) ? 1 : 0, "#FF4A72A8"),
            new LocalAlert("settings", 1, "الإعدادات", "تذييل الرسائل", "أدخل تذييل الرسائل من إعدادات البرنامج.", string.IsNullOrWhiteSpace(LocalSettings.Get("smsFooter", "")) ? 1 : 0, "#FFF39C3D"),
            new LocalAlert("settings", 2, "الإعدادات", "مجلد الصور", "حدد مجلداً محلياً صالحاً للصور.", Directory.Exists(LocalSettings.Get("photosFolder", "")) ? 0 : 1, "#FFF39C3D"),
            new LocalAlert("settings", 3, "الإعدادات", "بيانات المؤسسة", "استكمل الاسم والشعار والهاتف.", missingSettings, "#FFF39C3D"),
            new LocalAlert("settings", 4, "الإعدادات", "القانون الداخلي", "أدخل بنود القانون الداخلي.", !rules.Any(record => !record["category"].Contains("وصل")) ? 1 : 0, "#FFF39C3D"),
            new LocalAlert("settings", 5, "الإعدادات", "شروط الوصل", "أدخل شروط الوصل والطباعة.", !rules.Any(record => record["category"].Contains("وصل")) && store.GetRecords("internal-rules:شروط الوصل").Count == 0 ? 1 : 0, "#FFF39C3D"),
            new LocalAlert("settings", 6, "الإعدادات", "حجم قاعدة البيانات", "تجاوزت قاعدة SQLite المحلية واحد غيغابايت.", size >= 1024L * 1024L * 1024L ? 1 : 0, "#FFD9534F")
        };
    }

    /// <summary>
    /// Read-only absence view. It merges the stored "absences" records with every attendance row
    /// from the four group tables whose presence contains "غائب", then derives a second tab of
    /// people absent at least twice. The merged rows exist only in this screen's collections;
    /// nothing here writes them back to the store.
    /// </summary>
    internal static UIElement CreateAbsences(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        var all = new ObservableCollection<DataRecord>(store.GetRecords("absences"));
        // Attendance rows are mapped onto absence columns: student becomes person, type is fixed
        // to the student label, the attendance status goes into "justified", and the attendance
        // note fills both "reason" and "note".
        foreach (var source in new[] { "rotations", "monthly-groups", "formations", "extra-sessions" })
            foreach (var row in store.GetRecords("attendance:" + source).Where(record => record["presence"].Contains("غائب")))
                all.Add(new DataRecord { ["date"] = row["date"], ["person"] = row["student"], ["type"] = "تلميذ", ["group"] = row["group"], ["reason"] = row["note"], ["justified"] = row["status"], ["note"] = row["note"] });

        // The double-absence tab uses "firstDate"/"lastDate", unlike the "secondDate" column
        // FieldsForTab defines for the absences module.
        var doubleModule = WorkspaceUi.SubModule("double-absences", "الغياب المزدوج", module.Color, new FieldDefinition("person", "الاسم"), new FieldDefinition("type", "الصفة"), new FieldDefinition("firstDate", "أول غياب", "date"), new FieldDefinition("lastDate", "آخر غياب", "date"), new FieldDefinition("count", "عدد الغيابات", "number"), new FieldDefinition("status", "الحالة"));
        // Groups the merged rows by person, skipping blank names, and keeps groups of two or more.
        // Rows are sorted by their date text, which matches calendar order only for yyyy-MM-dd
        // strings. For a person with three rows, count is "3", type and firstDate come from the
        // earliest row and lastDate from the latest. The status is always the same follow-up text.
        var doubles = new ObservableCollection<DataRecord>(all.Where(record => !string.IsNullOrWhiteSpace(record["person"])).GroupBy(record => record["person"]).Where(group => group.Count() >= 2).Select(group => { var rows = group.OrderBy(record => record["date"]).ToList(); return new DataRecord { ["person"] = group.Key, ["type"] = rows[0]["type"], ["firstDate"] = rows.First()["date"], ["lastDate"] = rows.Last()["date"], ["count"] = group.Count().ToString(), ["status"] = "متابعة مطلوبة" }; }));
        var tabs = new TabControl { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };
        // Row 0 (58 px) holds the print button and row 1 the grid; the same layout is repeated for
        // the double-absence tab.
        var grid = new Grid(); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) }); grid.RowDefinitions.Add(new RowDefinition());
        // Printing uses the merged collection, so the generated attendance rows are printed along
        // with stored absences.
        grid.Children.Add(WorkspaceUi.ActionButton("▣ طباعة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, "الغيابات", module, all), 118));
        var dataGrid = WorkspaceUi.DataGridFor(module, all); Grid.SetRow(dataGrid, 1); grid.Children.Add(dataGrid);
        var doubleGrid = new Grid(); doubleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) }); doubleGrid.RowDefinitions.Add(new RowDefinition());
        doubleGrid.Children.Add(WorkspaceUi.ActionButton("▣ طباعة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, "الغياب المزدوج", doubleModule, doubles), 118));
        var doubleData = WorkspaceUi.DataGridFor(doubleModule, doubles); Grid.SetRow(doubleData, 1); doubleGrid.Children.Add(doubleData);
        tabs.Items.Add(new TabItem { Header = "الغيابات", Content = grid }); tabs.Items.Add(new TabItem { Header = "الغياب المزدوج", Content = doubleGrid }); return tabs;
    }

    /// <summary>
    /// Builds three separate record tabs: the module's own events, a student journal stored under
    /// "student-journal", and an agenda stored under "agenda". The agenda panel uses the
    /// constructor defaults, while the other two take the trailing false flag and receive their
    /// buttons explicitly.
    /// </summary>
    internal static UIElement CreateEvents(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        TabControl tabs = new() { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };
        RecordListPanel events = new(owner, store, module, audit, null, false);
        // Adds with no draft, so the new event starts from whatever defaults RecordListPanel.Add
        // applies.
        events.AddPortalAction("＋ إضافة", module.Color, (_, _) => events.Add(), 132);
        events.AddAction("× حذف", "#FFD9534F", (_, _) => events.Delete(), 120);
        var journalModule = WorkspaceUi.SubModule("student-journal", "يومية التلاميذ", module.Color, new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("student", "التلميذ"), new FieldDefinition("kind", "النوع"), new FieldDefinition("details", "التفاصيل", "multiline"), new FieldDefinition("responsible", "المسؤول"));
        var journal = new RecordListPanel(owner, store, journalModule, audit, "student-journal", false);
        // Two-step add: the user first picks a student, then completes the draft (studentId,
        // display name, today's date as yyyy-MM-dd) in the add dialog. Cancelling either step
        // saves nothing. Only when Add returns the saved record is a "student-journal" relation
        // created from the student to the new entry, which ties journal entries to student files.
        journal.AddPortalAction("＋ ملاحظة تلميذ", module.Color, (_, _) => { var choice = WorkspaceUi.ChooseRecord(owner, "اختيار التلميذ", store.GetRecords("students").Select(record => ("تلميذ", record))); if (choice == null) return; var draft = new DataRecord { ["studentId"] = choice.Id.ToString(), ["student"] = WorkspaceUi.Display(choice), ["date"] = DateTime.Today.ToString("yyyy-MM-dd") }; var saved = journal.Add(draft); if (saved != null) store.AddRelation(choice.Id, saved.Id, "student-journal"); }, 155);
        journal.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => journal.Edit(), 120); journal.AddAction("× حذف", "#FFD9534F", (_, _) => journal.Delete(), 120);
        var agendaModule = WorkspaceUi.SubModule("agenda", "المفكرة", module.Color, new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("time", "الوقت"), new FieldDefinition("title", "الموعد"), new FieldDefinition("place", "المكان"), new FieldDefinition("reminder", "التذكير"), new FieldDefinition("details", "التفاصيل", "multiline"));
        // The agenda has no extra buttons here; its fields match the plain "events" arm of
        // FieldsForTab but it is stored under its own "agenda" key.
        var agenda = new RecordListPanel(owner, store, agendaModule, audit, "agenda"); tabs.Items.Add(new TabItem { Header = "الأحداث", Content = events }); tabs.Items.Add(new TabItem { Header = "يومية التلاميذ", Content = journal }); tabs.Items.Add(new TabItem { Header = "المفكرة", Content = agenda }); return tabs;
    }

    /// <summary>
    /// Two-column screen: the user list takes 2 of 5 star units and the permission card the other
    /// 3. Selecting a user loads four permission tree editors; saving writes the combined tree back
    /// onto the user together with a comma list of module keys derived from it.
    /// </summary>
    internal static UIElement CreateUsers(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        Grid grid = new() { Margin = new Thickness(12), FlowDirection = FlowDirection.RightToLeft };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        // A new user starts active with an empty password field. The return value of Add is not
        // used, so a cancelled add simply leaves the list unchanged.
        RecordListPanel users = new(owner, store, module, audit, null, false); grid.Children.Add(users); users.AddPortalAction("＋ إضافة", module.Color, (_, _) => { var r = new DataRecord { ["active"] = "نعم", ["password"] = "" }; users.Add(r); }, 132); users.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => users.Edit(), 120); users.AddAction("× حذف", "#FFD9534F", (_, _) => users.Delete(), 120);
        // Links the selected user account to one person record. Both teacherId and employeeId are
        // cleared first, so an account is linked to at most one person; then the chosen id field
        // and role are set. displayName is filled from the person only when it is blank, so an
        // existing name is kept. Cancelling either choice leaves the user untouched.
        void Link(string personModule, string idField, string role)
        {
            var user = users.Selected; if (user == null) return;
            var person = WorkspaceUi.ChooseRecord(owner, "ربط الحساب بملف الشخص", store.GetRecords(personModule).Select(record => ("ملف", record))); if (person == null) return;
            user["teacherId"] = ""; user["employeeId"] = ""; user[idField] = person.Id.ToString(); user["role"] = role;
            if (string.IsNullOrWhiteSpace(user["displayName"])) user["displayName"] = WorkspaceUi.Display(person);
            users.Persist("ربط حساب بملف الشخص", user["username"]);
        }
        users.AddAction("ربط بملف أستاذ", "#FF4A72A8", (_, _) => Link("teachers", "teacherId", "أستاذ"), 120);
        users.AddAction("ربط بملف موظف", "#FF4A72A8", (_, _) => Link("employees", "employeeId", "موظف"), 120);
        // Unlinking clears both person ids and resets the role to the plain user label, then saves
        // with the username as audit detail.
        users.AddAction("فصل ارتباط الشخص", "#FF777C82", (_, _) => { var user = users.Selected; if (user == null) return; user["teacherId"] = ""; user["employeeId"] = ""; user["role"] = "مستخدم"; users.Persist("فصل ارتباط الحساب", user["username"]); }, 120);
        // Right-hand layout: title bar (68 px), permission tabs (remaining height), save button
        // row (60 px).
        Grid right = new() { Margin = new Thickness(14, 0, 0, 0) }; right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) }); right.RowDefinitions.Add(new RowDefinition()); right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
        var title = WorkspaceUi.Label("صلاحيات المستخدم", 22, FontWeights.SemiBold, Brushes.White); var titleBar = new Border { Background = WorkspaceUi.BrushOf(module.Color), Padding = new Thickness(18), Child = title }; right.Children.Add(titleBar);
        // Four editors cover the general, alert, analysis and extra permission catalogues. Each
        // one is loaded with the same combined tree text and serialised separately on save.
        PermissionTreeEditor generalTree = new(PermissionCatalog.General(), module.Color); PermissionTreeEditor alertsTree = new(PermissionCatalog.Alerts(), module.Color); PermissionTreeEditor reportsTree = new(PermissionCatalog.Analysis(), module.Color); PermissionTreeEditor extrasTree = new(PermissionCatalog.Extras(), module.Color);
        // Refreshes the title and reloads all four editors for the newly selected user. With no
        // selection, UserPermissionTree returns an empty string, which is loaded into every
        // editor.
        void BindSelected(object? a, SelectionChangedEventArgs b)
        {
            var u = users.Selected; title.Text = u == null ? "صلاحيات المستخدم" : "صلاحيات: " + WorkspaceUi.Display(u);
            var tree = UserPermissionTree(u);
            generalTree.Load(tree); alertsTree.Load(tree); reportsTree.Load(tree); extrasTree.Load(tree);
        }

        // Joins the four serialised trees, skipping blank ones, into "permissionTree" with
        // newlines. It then rebuilds the legacy "permissions" list: a module key is included when
        // any node equals PermissionCatalog.ModuleKey(key), or starts with that value plus ":",
        // ignoring case. For example, a node K + ":edit", where K is ModuleKey("rooms"), adds
        // "rooms". The audit detail reports the number of distinct nodes.
        void Save(object? a, RoutedEventArgs b)
        {
            if (users.Selected == null) return;
            var tree = string.Join(Environment.NewLine, new[] { generalTree.Serialize(), alertsTree.Serialize(), reportsTree.Serialize(), extrasTree.Serialize() }.Where(value => !string.IsNullOrWhiteSpace(value)));
            users.Selected["permissionTree"] = tree;
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries turns an Environment.NewLine
            // of "\r\n" into one break instead of leaving empty keys.
            var selectedKeys = tree.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            users.Selected["permissions"] = string.Join(',', ModuleCatalog.All.Where(item => selectedKeys.Any(key => key.Equals(PermissionCatalog.ModuleKey(item.Key), StringComparison.OrdinalIgnoreCase) || key.StartsWith(PermissionCatalog.ModuleKey(item.Key) + ":", StringComparison.OrdinalIgnoreCase))).Select(item => item.Key));
            users.Persist("تعديل صلاحيات", WorkspaceUi.Display(users.Selected));
            audit("حفظ شجرة الصلاحيات", $"{WorkspaceUi.Display(users.Selected)} • {selectedKeys.Count} عقدة");
        }
        void Copy(object? a, RoutedEventArgs b)
        {
            // Copies the five permission fields verbatim from a chosen source user onto the
            // selected target. The target itself is left out of the choice list by reference
            // comparison. Items.Refresh is called after Persist so the grid redraws the changed
            // values.
            DataRecord? target = users.Selected; if (target == null) return; var source = WorkspaceUi.ChooseRecord(owner, "نسخ صلاحيات مستخدم", users.Records.Where(record => !ReferenceEquals(record, target)).Select(record => ("مستخدم", record))); if (source == null) return; foreach (var key in new[] { "permissions", "alertPermissions", "analysisPermissions", "extraPermissions", "permissionTree" }) target[key] = source[key]; users.Persist("نسخ صلاحيات", WorkspaceUi.Display(source) + " ← " + WorkspaceUi.Display(target)); users.Grid.Items.Refresh(); }
        users.AddAction("نسخ الصلاحيات", "#FF59636F", Copy, 160);
        // Wires the selection handler, builds the four permission tabs in row 1 and puts the
        // left-aligned save button in row 2.
        users.SelectionChanged += BindSelected; TabControl permissionTabs = new TabControl { FlowDirection = FlowDirection.RightToLeft }; permissionTabs.Items.Add(new TabItem { Header = "الوحدات والتبويبات والأوامر", Content = generalTree.View }); permissionTabs.Items.Add(new TabItem { Header = "التنبيهات: القسم والبند", Content = alertsTree.View }); permissionTabs.Items.Add(new TabItem { Header = "مركز التحليل: التقرير", Content = reportsTree.View }); permissionTabs.Items.Add(new TabItem { Header = "الصلاحيات الإضافية", Content = extrasTree.View }); Grid.SetRow(permissionTabs, 1); right.Children.Add(permissionTabs); var save = WorkspaceUi.ActionButton("حفظ الصلاحيات", module.Color, Save, 160); save.HorizontalAlignment = HorizontalAlignment.Left; Grid.SetRow(save, 2); right.Children.Add(save);
        var card = WorkspaceUi.Card(right, new Thickness(14, 0, 0, 0)); Grid.SetColumn(card, 1); grid.Children.Add(card); return grid;
    }
    /// <summary>
    /// Returns the tree text to load for a user: the stored "permissionTree" when it is non-blank,
    /// otherwise a tree rebuilt from the older fields. Each comma entry of "permissions" becomes
    /// PermissionCatalog.ModuleKey(entry), and each "report-N" entry of "analysisPermissions"
    /// becomes AnalysisKey(N). Other entries, and the alert and extra permission fields, are not
    /// converted.
    /// </summary>
    private static string UserPermissionTree(DataRecord? user)
    {
        if (user == null) return string.Empty;
        if (!string.IsNullOrWhiteSpace(user["permissionTree"])) return user["permissionTree"];
        var keys = new List<string>();
        keys.AddRange(user["permissions"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(PermissionCatalog.ModuleKey));
        foreach (var part in user["analysisPermissions"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (part.StartsWith("report-") && int.TryParse(part[7..], out var index)) keys.Add(PermissionCatalog.AnalysisKey(index));
        return string.Join(Environment.NewLine, keys);
    }

    /// <summary>
    /// Department counterpart of CreateUsers: the same 2:3 layout, three permission editors
    /// (general, analysis, alerts) and a fourth tab listing the users whose "department" field
    /// matches the selected department. Saving fills the department's "permissionTree" and derived
    /// "permissions" the same way users are saved.
    /// </summary>
    internal static UIElement CreateDepartments(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        Grid grid = new() { Margin = new Thickness(12), FlowDirection = FlowDirection.RightToLeft };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        RecordListPanel departments = new(owner, store, module, audit); grid.Children.Add(departments);
        Grid right = new() { Margin = new Thickness(14, 0, 0, 0) }; right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(65) }); right.RowDefinitions.Add(new RowDefinition()); right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
        var title = WorkspaceUi.Label("صلاحيات الفرع", 21, FontWeights.SemiBold, Brushes.White); right.Children.Add(new Border { Background = WorkspaceUi.BrushOf(module.Color), Padding = new Thickness(16), Child = title });
        PermissionTreeEditor tree = new(PermissionCatalog.General(), module.Color);
        PermissionTreeEditor analysisTree = new(PermissionCatalog.Analysis(), module.Color);
        PermissionTreeEditor alertTree = new(PermissionCatalog.Alerts(), module.Color);
        // The users grid is bound to this collection, which BindSelected clears and refills, so
        // the grid always shows the current department's members.
        var assigned = new ObservableCollection<DataRecord>();
        var users = WorkspaceUi.DataGridFor(WorkspaceUi.SubModule("department-users", "مستخدمو الفرع", module.Color, new FieldDefinition("username", "اسم المستخدم"), new FieldDefinition("displayName", "الاسم الظاهر"), new FieldDefinition("role", "الدور"), new FieldDefinition("active", "مفعّل")), assigned);
        TabControl innerTabs = new TabControl { FlowDirection = FlowDirection.RightToLeft };
        innerTabs.Items.Add(new TabItem { Header = "شجرة الوحدات والأوامر", Content = tree.View });
        innerTabs.Items.Add(new TabItem { Header = "صلاحيات التحليل", Content = analysisTree.View });
        innerTabs.Items.Add(new TabItem { Header = "صلاحيات التنبيهات", Content = alertTree.View });
        innerTabs.Items.Add(new TabItem { Header = "مستخدمو الفرع", Content = users });
        Grid.SetRow(innerTabs, 1); right.Children.Add(innerTabs);
        // With a department selected, its tree text is the stored "permissionTree", or, when that
        // is blank, one ModuleKey line per comma entry of "permissions". Members are the users
        // whose "department" equals the department's name or code, ignoring case. With nothing
        // selected, the editors are loaded with empty text and the member list stays cleared.
        void BindSelected(object? _, SelectionChangedEventArgs __)
        {
            var department = departments.Selected; title.Text = department == null ? "صلاحيات الفرع" : "صلاحيات: " + WorkspaceUi.Display(department);
            var treeText = department?["permissionTree"] ?? string.Empty; if (string.IsNullOrWhiteSpace(treeText) && department != null) treeText = string.Join(Environment.NewLine, department["permissions"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(PermissionCatalog.ModuleKey));
            tree.Load(treeText); analysisTree.Load(treeText); alertTree.Load(treeText); assigned.Clear(); if (department == null) return;
            foreach (var record in store.GetRecords("users").Where(user => user["department"].Equals(department["name"], StringComparison.OrdinalIgnoreCase) || user["department"].Equals(department["code"], StringComparison.OrdinalIgnoreCase))) assigned.Add(record);
        }
        departments.SelectionChanged += BindSelected;
        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal }; actions.FlowDirection = FlowDirection.RightToLeft;
        // Same serialisation as the user save: non-blank trees joined by newlines, then module
        // keys derived by exact or "key:" prefix match, ignoring case. Nothing happens without a
        // selected department.
        actions.Children.Add(WorkspaceUi.ActionButton("حفظ الصلاحيات", module.Color, (_, _) =>
        {
            if (departments.Selected == null) return;
            var field = string.Join(Environment.NewLine, new[] { tree.Serialize(), analysisTree.Serialize(), alertTree.Serialize() }.Where(value => !string.IsNullOrWhiteSpace(value)));
            departments.Selected["permissionTree"] = field;
            var keys = field.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            departments.Selected["permissions"] = string.Join(',', ModuleCatalog.All.Where(item => keys.Any(key => key.Equals(PermissionCatalog.ModuleKey(item.Key), StringComparison.OrdinalIgnoreCase) || key.StartsWith(PermissionCatalog.ModuleKey(item.Key) + ":", StringComparison.OrdinalIgnoreCase))).Select(item => item.Key));
            departments.Persist("صلاحيات فرع", WorkspaceUi.Display(departments.Selected));
            audit("حفظ شجرة صلاحيات فرع", $"{WorkspaceUi.Display(departments.Selected)} • {keys.Count} عقدة");
        }, 155));
        // Assigns a chosen user to the selected department. The department's Display text is
        // written onto the chosen record and onto the record with the same Id in a freshly fetched
        // users list, which is then saved with SetRecords. A "department-user" relation is added
        // and the action audited. BindSelected is then called directly with null arguments, which
        // it does not read, to refresh the member list, and the last tab (the members tab) is
        // brought to the front.
        actions.Children.Add(WorkspaceUi.ActionButton("＋ إسناد مستخدم", "#FF4A72A8", (_, _) => { var department = departments.Selected; if (department == null) return; var user = WorkspaceUi.ChooseRecord(owner, "إسناد مستخدم إلى الفرع", store.GetRecords("users").Select(record => ("مستخدم", record))); if (user == null) return; user["department"] = WorkspaceUi.Display(department); var users = store.GetRecords("users"); var stored = users.FirstOrDefault(record => record.Id == user.Id); if (stored != null) stored["department"] = user["department"]; store.SetRecords("users", users); store.AddRelation(department.Id, user.Id, "department-user"); audit("إسناد مستخدم لفرع", WorkspaceUi.Display(user) + " ← " + WorkspaceUi.Display(department)); BindSelected(null, null!); innerTabs.SelectedIndex = innerTabs.Items.Count - 1; }, 155));
        Grid.SetRow(actions, 2); right.Children.Add(actions);
        var card = WorkspaceUi.Card(right, new Thickness(14, 0, 0, 0)); Grid.SetColumn(card, 1); grid.Children.Add(card); return grid;
    }
    /// <summary>
    /// Photo capture screen. The user picks a student, teacher or employee, brings in an image from
    /// a file or a WIA scanner, optionally edits it, and saves it as a PNG. Saving records it as a
    /// photo entry under this module, relates it to the person and sets the person's "photo" field.
    /// The selected person and the current bitmap live in captured locals shared by all the
    /// buttons.
    /// </summary>
    internal static UIElement CreateScanner(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        Grid grid = new() { Margin = new Thickness(14), FlowDirection = FlowDirection.RightToLeft };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(350) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel form = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        // The choice list is built once, when the screen is created, from three modules, each
        // entry tagged with the group label that the save handler later maps back to a module key.
        var choices = new List<(string Group, DataRecord Record)>();
        choices.AddRange(store.GetRecords("students").Select(record => ("تلميذ", record)));
        choices.AddRange(store.GetRecords("teachers").Select(record => ("أستاذ", record)));
        choices.AddRange(store.GetRecords("employees").Select(record => ("موظف", record)));
        // DisplayMemberPath binds to PersonChoice.Display, so the box shows each person's display
        // text while SelectedItem stays the whole PersonChoice.
        var selector = new ComboBox { Height = 42, ItemsSource = choices.Select(item => new PersonChoice(item.Group, WorkspaceUi.Display(item.Record), item.Record)), DisplayMemberPath = "Display" };
        form.Children.Add(WorkspaceUi.Label("اختر التلميذ/الأستاذ/الموظف أولاً", 14, FontWeights.SemiBold));
        form.Children.Add(selector);
        var fileLabel = WorkspaceUi.Label("لم يتم اختيار صورة", 13, null, WorkspaceUi.BrushOf("#FF65727A")); fileLabel.Margin = new Thickness(2, 10, 2, 10); form.Children.Add(fileLabel);
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(12), SnapsToDevicePixels = true };
        // The bitmap that editing and saving work on; null means nothing is loaded, and both
        // EditPhoto and the save button then do nothing.
        BitmapSource? editedImage = null;
        PersonChoice? Selected() => selector.SelectedItem as PersonChoice;
        // Loads a file into the preview and shared bitmap, shows the file name, and opens the
        // editor straight away when openEditor is true.
        void LoadPhoto(string path, bool openEditor)
        {
            editedImage = LocalPhotoEditorWindow.LoadBitmap(path);
            image.Source = editedImage;
            fileLabel.Text = Path.GetFileName(path);
            if (openEditor) { EditPhoto(); return; }
        }
        // Runs the photo editor dialog on the current bitmap. The result replaces the bitmap only
        // when the dialog returns true and produced a bitmap; cancelling keeps the previous image.
        // The label then shows the pixel size of the edited result.
        void EditPhoto()
        {
            if (editedImage == null) return;
            var editor = new LocalPhotoEditorWindow(owner, editedImage);
            if (editor.ShowDialog() != true || editor.EditedBitmap == null) return;
            editedImage = editor.EditedBitmap;
            image.Source = editedImage;
            fileLabel.Text = $"صورة جاهزة • {editedImage.PixelWidth}×{editedImage.PixelHeight}";
        }
        // When a person is chosen, the first related "person-photo" record under this module whose
        // file still exists on disk is shown, without opening the editor. If none qualifies, the
        // preview and bitmap are cleared and the label says no photo is saved, so a new selection
        // never keeps the previous person's image.
        selector.SelectionChanged += (_, _) => { var person = Selected(); if (person == null) return; var existing = store.GetRelated(person.Record.Id, "person-photo", module.Key).FirstOrDefault(record => File.Exists(record["file"])); if (existing != null) LoadPhoto(existing["file"], false); else { image.Source = null; editedImage = null; fileLabel.Text = "لا توجد صورة محفوظة لـ " + person.Display; } };
        form.Children.Add(WorkspaceUi.ActionButton("＋ إضافة صورة من الكمبيوتر", "#FF4A72A8", (_, _) =>
        {
            // Requires a selected person before browsing so the loaded photo always has an owner.
            if (Selected() == null) { OnlineMessageBox.Show(owner, "اختر التلميذ أو الشخص أولاً، ثم أضف صورته.", "إضافة صورة", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dialog = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp" };
            if (dialog.ShowDialog(owner) != true) return;
            LoadPhoto(dialog.FileName, true);
        }, 245));
        form.Children.Add(WorkspaceUi.ActionButton("✎ تعديل/تدوير/قص الصورة", "#FF7A609E", (_, _) => EditPhoto(), 245));
        // Scans through the Windows WIA COM dialog, created late-bound by ProgID and called
        // through dynamic. A missing WIA component throws the InvalidOperationException from the
        // null check, and this and any scanning error is caught and shown with a hint to use the
        // file button instead. A null result from ShowAcquireImage means the user cancelled. The
        // finally block releases both COM objects whether or not the scan succeeded.
        form.Children.Add(WorkspaceUi.ActionButton("▣ ماسح WIA", module.Color, (_, _) =>
        {
            var person = Selected();
            if (person == null) { OnlineMessageBox.Show(owner, "اختر صاحب الصورة قبل تشغيل الماسح.", "ماسح الصور", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            dynamic? dialog = null; dynamic? raw = null;
            try
            {
                dialog = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.CommonDialog") ?? throw new InvalidOperationException("مكوّن WIA غير مثبت على هذا الجهاز."))!;
                raw = dialog.ShowAcquireImage(1, 1, 0, "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}", true, true, false);
                if (raw == null) return;
                // Scans go to the "photosFolder" setting, defaulting to a "Scans" folder under the
                // data directory, and the folder is created when missing. The name carries a
                // timestamp down to the second.
                var folder = LocalSettings.Get("photosFolder", Path.Combine(store.DataDirectory, "Scans")); Directory.CreateDirectory(folder);
                var target = Path.Combine(folder, $"scan-{DateTime.Now:yyyyMMdd-HHmmss}.jpg");
                raw.SaveFile(target); LoadPhoto(target, true); audit("مسح صورة WIA", Path.GetFileName(target));
            }
            catch (Exception ex) { OnlineMessageBox.Show(owner, "تعذر المسح عبر WIA.\n" + ex.Message + "\nيمكن استعمال «إضافة صورة من الكمبيوتر» بدلا منه.", "ماسح محلي", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { if (raw != null && System.Runtime.InteropServices.Marshal.IsComObject(raw)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(raw); if (dialog != null && System.Runtime.InteropServices.Marshal.IsComObject(dialog)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(dialog); }
        }, 245));
        // Saves only when both a bitmap and a person exist. The PNG name combines the person's Id
        // with a millisecond timestamp. A new photo record is inserted at the top of this module's
        // list and saved, and a "person-photo" relation from the person to it is added, which the
        // selection handler later uses to find the photo again. Finally the person's own record
        // receives the file path in "photo".
        form.Children.Add(WorkspaceUi.ActionButton("✓ حفظ الصورة في ملف الشخص", "#FF4D9D78", (_, _) =>
        {
            if (editedImage == null || Selected() is not { } person) return;
            var photoFolder = LocalSettings.Get("photosFolder", Path.Combine(store.DataDirectory, "Photos"));
            Directory.CreateDirectory(photoFolder);
            var target = Path.Combine(photoFolder, $"{person.Record.Id}-{DateTime.Now:yyyyMMddHHmmssfff}.png");
            LocalPhotoEditorWindow.SavePng(editedImage, target);
            var records = store.GetRecords(module.Key);
            var item = new DataRecord { ["code"] = $"IMG-{DateTime.Now:yyyyMMddHHmmssfff}", ["person"] = person.Display, ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["file"] = target, ["status"] = "محفوظ ومعدّل محلياً" };
            records.Insert(0, item); store.SetRecords(module.Key, records); store.AddRelation(person.Record.Id, item.Id, "person-photo");
            // Maps the group label back to its module; any label other than the student and
            // teacher ones goes to "employees".
            var targetModule = person.Group switch { "تلميذ" => "students", "أستاذ" => "teachers", _ => "employees" };
            var people = store.GetRecords(targetModule);
            var stored = people.FirstOrDefault(record => record.Id == person.Record.Id);
            // The person is looked up again by Id in a fresh list before writing "photo"; if no
            // record with that Id is found, the photo record and relation are kept but the
            // person's record is left unchanged.
            if (stored != null) { stored["photo"] = target; store.SetRecords(targetModule, people); }
            audit("حفظ صورة", person.Display);
            fileLabel.Text = "تم الحفظ في ملف " + person.Display;
        }, 245));
        // Clears the preview, the shared bitmap and the label; the selected person stays chosen.
        form.Children.Add(WorkspaceUi.ActionButton("× إفراغ المعاينة", "#FFD9534F", (_, _) => { image.Source = null; editedImage = null; fileLabel.Text = "لم يتم اختيار صورة"; }, 245));
        grid.Children.Add(WorkspaceUi.Card(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        var preview = WorkspaceUi.Card(image, new Thickness(14, 0, 0, 0), WorkspaceUi.BrushOf("#FFEEF2F3")); Grid.SetColumn(preview, 1); grid.Children.Add(preview); return grid;
    }

    /// <summary>
    /// Access-control records with two extra actions: importing attendance lines from a CSV or text
    /// file, and recording a manual entry for a chosen student or employee.
    /// </summary>
    internal static UIElement CreateAccessControl(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        RecordListPanel list = new(owner, store, module, audit);
        // Skips the first line as a header and splits each line on ';' or ','. Lines with fewer
        // than three parts are ignored. Columns are read by position (date, time, person, type,
        // direction); ElementAtOrDefault returns null past the end, so only the missing type and
        // direction fall back, for example "d;t;p" gives type "" and direction "دخول". Each row is
        // inserted at index 0, so imported rows end up in reverse file order at the top, and a
        // single Persist reports the imported count.
        list.AddAction("▣ استيراد ملف", "#FF4A72A8", (_, _) => { var dialog = new OpenFileDialog { Filter = "CSV/Text|*.csv;*.txt" }; if (dialog.ShowDialog(owner) != true) return; var count = 0; foreach (var line in File.ReadLines(dialog.FileName, Encoding.UTF8).Skip(1)) { var parts = line.Split(new[] { ';', ',' }); if (parts.Length >= 3) { list.Records.Insert(0, new DataRecord { ["date"] = parts.ElementAtOrDefault(0) ?? DateTime.Today.ToString("yyyy-MM-dd"), ["time"] = parts.ElementAtOrDefault(1) ?? "", ["person"] = parts.ElementAtOrDefault(2) ?? "", ["type"] = parts.ElementAtOrDefault(3) ?? "", ["direction"] = parts.ElementAtOrDefault(4) ?? "دخول", ["device"] = "استيراد ملف محلي" }); count++; } } list.Persist("استيراد حضور", $"{count} سجل"); }, 160);
        // Manual entry stamps today's date, the current HH:mm time and the entry direction for the
        // chosen person, then saves.
        list.AddAction("✓ حضور اليوم", module.Color, (_, _) => { var choice = WorkspaceUi.ChooseRecord(owner, "حضور محلي يدوي", store.GetRecords("students").Select(record=>("تلميذ",record)).Concat(store.GetRecords("employees").Select(record=>("موظف",record)))); if (choice == null) return; list.Records.Insert(0, new DataRecord { ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["time"] = DateTime.Now.ToString("HH:mm"), ["person"] = WorkspaceUi.Display(choice), ["direction"] = "دخول", ["device"] = "يدوي محلي" }); list.Persist("حضور يدوي", WorkspaceUi.Display(choice)); }, 150);
        return list;
    }

    /// <summary>
    /// Two tabs: loans stored under "library-loans" and the book catalogue under the module key.
    /// Lending, returning and deleting a loan go through SecondaryWorkflowService, after which both
    /// panels are reloaded so loan and book data stay in step.
    /// </summary>
    internal static UIElement CreateLibrary(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        TabControl tabs = new TabControl { Margin = new Thickness(10) };
        var loanModule = WorkspaceUi.SubModule("library-loans", "إعارة/إرجاع", module.Color, new FieldDefinition("date", "تاريخ الخروج", "date"), new FieldDefinition("book", "الكتاب"), new FieldDefinition("student", "التلميذ"), new FieldDefinition("dueDate", "تاريخ الاستحقاق", "date"), new FieldDefinition("returnDate", "تاريخ الإرجاع", "date"), new FieldDefinition("status", "الحالة"), new FieldDefinition("note", "ملاحظات"));
        RecordListPanel loans = new(owner, store, loanModule, audit, "library-loans", false); RecordListPanel books = new(owner, store, module, audit); tabs.Items.Add(new TabItem { Header = "الإعارة والإرجاع", Content = loans }); tabs.Items.Add(new TabItem { Header = "الكتب", Content = books });
        // Both choice dialogs are shown before either result is checked; if either is cancelled,
        // nothing is created. The due date defaults to today plus the loan length setting (15 days
        // by default, at least one). After the dialog confirms the draft, LoanBook receives the
        // draft's possibly edited date, due date and note; the loan is written by the service, not
        // by loans.Add.
        loans.AddPortalAction("＋ إعارة", module.Color, (_, _) => { var book = WorkspaceUi.ChooseRecord(owner, "اختيار الكتاب", books.Records.Select(record => ("كتاب", record))); var student = WorkspaceUi.ChooseRecord(owner, "اختيار التلميذ", store.GetRecords("students").Select(record => ("تلميذ", record))); if (book == null || student == null) return; var draft = new DataRecord { ["bookId"] = book.Id.ToString(), ["book"] = WorkspaceUi.Display(book), ["studentId"] = student.Id.ToString(), ["student"] = WorkspaceUi.Display(student), ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["dueDate"] = DateTime.Today.AddDays(Math.Max(1, (double)LocalSettings.Number("libraryLoanDays", 15))).ToString("yyyy-MM-dd"), ["status"] = "معار" }; if (new RecordDialog(owner, loanModule, draft, true, store).ShowDialog() != true) return; SecondaryWorkflowService.LoanBook(store, book, student, draft["date"], draft["dueDate"], draft["note"]); loans.Reload(); books.Reload(); }, 135);
        // Refuses to return a loan that SecondaryWorkflowService already reports as returned and
        // tells the user to create a new loan instead; otherwise it records today as the return
        // date.
        loans.AddAction("↕ ضبط الدخول/الخروج", "#FF4D9D78", (_,_)=>{if(loans.Selected==null)return;if(SecondaryWorkflowService.IsReturned(loans.Selected)){OnlineMessageBox.Show(owner,"أُرجع هذا الكتاب بالفعل. استخدم إضافة إعارة لتسجيل خروج جديد.","المكتبة");return;}SecondaryWorkflowService.ReturnBook(store,loans.Selected,DateTime.Today.ToString("yyyy-MM-dd"));loans.Reload();books.Reload();},120);
        // Delete receives a callback that first returns the loan's book when it is still out. Only
        // when Delete reports success are the loan's relations removed and the books tab reloaded.
        loans.AddAction("× حذف", "#FFD9534F", (_,_)=>{var loan=loans.Selected;if(loan==null)return;if(loans.Delete(open=>{if(!SecondaryWorkflowService.IsReturned(open))SecondaryWorkflowService.ReturnBook(store,open,DateTime.Today.ToString("yyyy-MM-dd"));})){store.RemoveRelationsFor(loan.Id);books.Reload();}},120);
        // Marks loans whose due date has passed and whose status is not exactly "مُرجع" as
        // overdue, for display only; no Persist follows, so the change stays in memory. A loan due
        // yesterday shows as overdue, one due today does not, and an unparsable due date is left
        // alone.
        foreach (var loan in loans.Records.Where(record => record["status"] != "مُرجع" && DateTime.TryParse(record["dueDate"], out var due) && due.Date < DateTime.Today)) loan["status"] = "متأخر";
        // Items.Refresh makes the grid redraw the statuses changed in memory just above.
        loans.Grid.Items.Refresh();
        return tabs;
    }

    /// <summary>
    /// Rooms need no extra actions, so the default panel for the module is returned as it is.
    /// </summary>
    internal static UIElement CreateRooms(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit) => new RecordListPanel(owner, store, module, audit);

    /// <summary>
    /// Two tabs: the module's own financial vouchers with a print-selected button, and student exit
    /// slips stored under "student-exits", with actions to record an exit, the return, a note,
    /// deletion and printing.
    /// </summary>
    internal static UIElement CreateVouchers(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        var tabs=new TabControl{Margin=new Thickness(10),FlowDirection=FlowDirection.RightToLeft};
        RecordListPanel financial=new(owner,store,module,audit);financial.AddAction("▣ طباعة الوصل","#FF4D9D78",(_,_)=>{if(financial.Selected!=null)WorkspaceUi.PrintRecords(owner,"وصل لأجل",module,new[]{financial.Selected});},145);
        var exitModule=WorkspaceUi.SubModule("student-exits","وصولات الخروج",module.Color,new FieldDefinition("number","رقم الخروج"),new FieldDefinition("date","التاريخ","date"),new FieldDefinition("time","وقت الخروج"),new FieldDefinition("returnTime","وقت الرجوع"),new FieldDefinition("student","التلميذ"),new FieldDefinition("authorizedBy","المرخّص"),new FieldDefinition("reason","السبب","multiline"),new FieldDefinition("status","الحالة","text"));
        RecordListPanel exits=new(owner,store,exitModule,audit,"student-exits",false);
        // A new exit slip gets a number built from "OUT-" and a timestamp down to the second,
        // today's date, the current HH:mm time and an out-of-school status. A "student-exit"
        // relation is added only when Add returns the saved slip.
        exits.AddPortalAction("＋ خروج تلميذ",module.Color,(_,_)=>{var student=WorkspaceUi.ChooseRecord(owner,"اختيار التلميذ",store.GetRecords("students").Select(record=>("تلميذ",record)));if(student==null)return;var row=new DataRecord{["studentId"]=student.Id.ToString(),["student"]=WorkspaceUi.Display(student),["number"]=$"OUT-{DateTime.Now:yyyyMMddHHmmss}",["date"]=DateTime.Today.ToString("yyyy-MM-dd"),["time"]=DateTime.Now.ToString("HH:mm"),["status"]="خارج المؤسسة"};var saved=exits.Add(row);if(saved!=null)store.AddRelation(student.Id,saved.Id,"student-exit");},155);
        // Records the return by setting returnTime to the current HH:mm and the status to the
        // returned label.
        exits.AddAction("↩ تسجيل الرجوع","#FF4D9D78",(_,_)=>{if(exits.Selected==null)return;exits.Selected["returnTime"]=DateTime.Now.ToString("HH:mm");exits.Selected["status"]="عاد";exits.Persist("رجوع تلميذ",WorkspaceUi.Display(exits.Selected));},155);
        // Edits reason and note on a clone, so cancelling the dialog leaves the slip unchanged; on
        // confirmation only those two fields are copied back before saving.
        exits.AddAction("ⓘ ملاحظة","#FF4C7A7D",(_,_)=>{var selected=exits.Selected;if(selected==null)return;var draft=selected.Clone();var note=WorkspaceUi.SubModule("student-exits-note","ملاحظة خروج",module.Color,new FieldDefinition("reason","السبب","multiline"),new FieldDefinition("note","ملاحظات","multiline"));if(new RecordDialog(owner,note,draft,false,store).ShowDialog()!=true)return;selected["reason"]=draft["reason"];selected["note"]=draft["note"];exits.Persist("ملاحظة خروج",WorkspaceUi.Display(selected));},120);
        exits.AddAction("× حذف","#FFD9534F",(_,_)=>exits.Delete(),120);exits.AddAction("▣ طباعة","#FF59636F",(_,_)=>{if(exits.Selected!=null)WorkspaceUi.PrintRecords(owner,"وصل خروج تلميذ",exitModule,new[]{exits.Selected});},120);
        tabs.Items.Add(new TabItem{Header="وصل لأجل",Content=financial});tabs.Items.Add(new TabItem { Header = "وصولات الخروج", Content = exits });
        return tabs;
    }

    /// <summary>
    /// Local SMS outbox: messages are composed, marked and exported to CSV here, and only their
    /// status fields change.
    /// </summary>
    internal static UIElement CreateSms(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        RecordListPanel list = new(owner, store, module, audit, null, false);
        list.AddPortalAction("＋ إضافة رسالة", module.Color, (_, _) => { var draft = new DataRecord { ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["status"] = "في صندوق التصدير المحلي" }; list.Add(draft); }, 145);
        // Adds one message addressed to a chosen student, copying the student's phone and
        // prefilling the message with the "smsFooter" setting.
        list.AddAction("＋ تلاميذ", module.Color, (_, _) => { var student = WorkspaceUi.ChooseRecord(owner, "إضافة مستلم", store.GetRecords("students").Select(record=>("تلميذ",record))); if (student==null)return; var draft=new DataRecord{["recipient"]=WorkspaceUi.Display(student),["phone"]=student["phone"],["date"]=DateTime.Today.ToString("yyyy-MM-dd"),["message"]=LocalSettings.Get("smsFooter",""),["status"]="في صندوق التصدير المحلي"}; list.Add(draft); }, 145);
        list.AddAction("✓ تفعيل", "#FF4D9D78", (_, _) => { if (list.Selected == null) return; list.Selected["status"] = "مفعّلة محليا"; list.Persist("تفعيل رسالة محلية", WorkspaceUi.Display(list.Selected)); }, 120);
        list.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => list.Edit(), 120);
        // Writes all rows to a CSV named with today's yyyyMMdd, then sets every row's status to
        // the exported label and saves once, with the row count as detail.
        list.AddAction("⇩ تصدير محلي", "#FF4A72A8", (_, _) => { WorkspaceUi.ExportRecords(owner, $"sms-outbox-{DateTime.Today:yyyyMMdd}.csv", module, list.Records); foreach(var row in list.Records) row["status"]="مصدّر محليا"; list.Persist("تصدير SMS محلي", $"{list.Records.Count} رسالة"); }, 155);
        list.AddAction("⊘ تجاهل", "#FF777C82", (_, _) => { if (list.Selected != null) { list.Selected["status"] = "متجاهلة"; list.Persist("تجاهل رسالة", WorkspaceUi.Display(list.Selected)); } }, 120);
        list.AddAction("× حذف", "#FFD9534F", (_, _) => list.Delete(), 120); list.AddAction("▣ طباعة", "#FF59636F", (_, _) => WorkspaceUi.PrintRecords(owner, "الرسائل القصيرة المحلية", module, list.Records),120);
        return list;
    }

    /// <summary>
    /// Analysis screen: a 120 px row of four count cards (students, all groups, notifications,
    /// articles) above one tab per blueprint tab. Each tab's content comes from AnalysisView using
    /// the tab's position, and everything is computed when the screen is built.
    /// </summary>
    internal static UIElement CreateAnalysis(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        Grid grid = new() { Margin = new Thickness(14) };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) }); grid.RowDefinitions.Add(new RowDefinition());
        WrapPanel summary = new() { FlowDirection = FlowDirection.RightToLeft };
        foreach (var (title,value,color) in new[] { ("التلاميذ", store.GetRecords("students").Count.ToString(), "#FFB33771"), ("الأفواج والدورات", (store.GetRecords("monthly-groups").Count + store.GetRecords("rotations").Count + store.GetRecords("formations").Count).ToString(), "#FF087F8C"), ("الإشعارات", store.GetRecords("notifications").Count.ToString(), "#FFF97F51"), ("الأصناف", store.GetRecords("articles").Count.ToString(), "#FF4A72A8") }) { var cardParts=SummaryCard(title,value,color); summary.Children.Add(cardParts.Item1); }
        grid.Children.Add(summary);
        TabControl tabs=new TabControl{FlowDirection=FlowDirection.RightToLeft};
        var blueprint=ModuleBlueprints.For(module.Key);
        // The tab index, not its title, selects the report in AnalysisView, so reordering
        // blueprint tabs changes which report each title shows.
        for(int tabIndex=0;tabIndex<blueprint.Tabs.Count;tabIndex++)tabs.Items.Add(new TabItem { Header = blueprint.Tabs[tabIndex], Content = AnalysisView(store, module, tabIndex, blueprint.Tabs[tabIndex]) });
        Grid.SetRow(tabs, 1); grid.Children.Add(tabs); return grid;
    }
    /// <summary>
    /// Builds the report for one analysis tab, chosen by index. Indices 2 and 8 share the expense
    /// table, 3 and 4 share the seven-day bars, and 7 and 11 both list programmes with different
    /// columns. Any index without its own branch, including 17 and above, falls through to the
    /// group summary at the end. All base lists are fetched on every call, whichever report is
    /// asked for.
    /// </summary>
    private static UIElement AnalysisView(DataStore store, ModuleDefinition module, int index, string title)
    {
        var students = store.GetRecords("students"); var teachers = store.GetRecords("teachers");
        var sales = store.GetRecords("sales"); var purchases = store.GetRecords("purchases"); var charges = store.GetRecords("charges"); var losses = store.GetRecords("losses");
        var payments = store.GetRecords("student-payments"); var teacherPayments = store.GetRecords("teachers:دفعات الأساتذة");
        // Only cash movements whose status is exactly "معتمد" enter any cash figure below.
        var cashMovements=store.GetRecords("cashbox-movements").Where(record=>record["status"]=="معتمد").ToList();
        decimal cashIn=cashMovements.Where(record=>record["type"]=="إيداع").Sum(record=>AmountOf(record,"amount"));
        decimal cashSpent=cashMovements.Where(record=>record["type"]=="صرف").Sum(record=>AmountOf(record,"amount"));
        // The reference day is the "demoScenarioDate" setting when it parses, otherwise today; it
        // anchors the seven-day chart and the daily attendance report.
        var referenceDate=DateTime.TryParse(store.Data.Settings.GetValueOrDefault("demoScenarioDate"),out var demoDate)?demoDate:DateTime.Today;
        // Net cash is deposits minus spending. The late figure adds "amount" from the three late
        // tables but not from extra sessions, and the sales figure is sales totals minus loss
        // values.
        if(index==0)return AnalysisBars(title,module.Color,("المداخيل النقدية",cashIn),("المصاريف النقدية",cashSpent),("صافي الخزينة",cashIn-cashSpent),("تأخر الدفع",SumValues(store.GetRecords("late:rotations"),"amount")+SumValues(store.GetRecords("late:formations"),"amount")+SumValues(store.GetRecords("late:monthly-groups"),"amount")),("ربح المبيعات",SumValues(sales,"total")-SumValues(losses,"value")));
        if(index==1)return AnalysisBars(title,"#FF4D9D78",("إجمالي البيع",SumValues(sales,"total")),("المدفوع",SumValues(sales,"paid")),("المتبقي",SumValues(sales,"remaining")),("الخسائر",SumValues(losses,"value")));
        // Expense rows are clones of approved spending movements with cashbox copied to "source"
        // and reason to "name", followed by one row per loss built by AnalysisRows with the loss
        // type label.
        if(index==2||index==8){var expense=cashMovements.Where(record=>record["type"]=="صرف").Select(record=>{var row=record.Clone();row["source"]=record["cashbox"];row["name"]=record["reason"];return row;}).ToList();expense.AddRange(AnalysisRows(losses,"خسارة","value"));return AnalysisTable(title,module.Color,new[]{new FieldDefinition("date","التاريخ","date"),new FieldDefinition("source","المصدر"),new FieldDefinition("name","البيان"),new FieldDefinition("amount","المبلغ","number")},expense);}
        // Seven bars ending on the reference day: offset 0 is six days before it and offset 6 is
        // the day itself. Movements match only when their date text equals the yyyy-MM-dd form of
        // that day. Each bar is that day's deposits minus spending, labelled with the abbreviated
        // weekday name in the current culture; a negative net keeps its sign in the label while
        // the bar height uses the absolute value.
        if(index==3||index==4)return AnalysisBars(title,"#FF4A72A8",Enumerable.Range(0,7).Select(offset=>{var day=referenceDate.AddDays(-6+offset);var all=cashMovements.Where(record=>record["date"]==day.ToString("yyyy-MM-dd"));return(day.ToString("ddd"),all.Where(record=>record["type"]=="إيداع").Sum(record=>AmountOf(record,"amount"))-all.Where(record=>record["type"]=="صرف").Sum(record=>AmountOf(record,"amount")));}).ToArray());
        // Per teacher: groups are counted where the group's "teacher" text equals the teacher's
        // display text, and payments are summed where parentId equals the teacher's Id. Rows are
        // sorted by that sum, read back from the formatted text through AmountOf, highest first.
        if(index==5)return AnalysisTable(title,module.Color,new[]{new FieldDefinition("name","الأستاذ"),new FieldDefinition("subject","المادة"),new FieldDefinition("groups","الأفواج","number"),new FieldDefinition("payments","الدفعات","number")},teachers.Select(teacher=>{var row=new DataRecord();row["name"]=WorkspaceUi.Display(teacher);row["subject"]=teacher["subject"];row["groups"]=new[]{"rotations","monthly-groups","formations"}.Sum(key=>store.GetRecords(key).Count(group=>group["teacher"]==WorkspaceUi.Display(teacher))).ToString();row["payments"]=teacherPayments.Where(pay=>pay["parentId"]==teacher.Id.ToString()).Sum(pay=>AmountOf(pay,"amount")).ToString("0.##");return row;}).OrderByDescending(row=>AmountOf(row,"payments")));
        if(index==6)return AnalysisTable(title,module.Color,ModuleCatalog.Find("absences").Fields,store.GetRecords("absences"));
        // Programme rows from the three programme tables, each tagged with its source key in
        // "type"; they are only built for indices past the earlier returns.
        var programs=new List<DataRecord>();foreach(var key in new[]{"rotations","monthly-groups","formations"}) foreach(var item in store.GetRecords("programmes:"+key)) {var p=item.Clone();p["type"]=key;programs.Add(p);}
        if(index==7)return AnalysisTable(title,module.Color,new[]{new FieldDefinition("day","اليوم"),new FieldDefinition("time","الوقت"),new FieldDefinition("duration","المدة"),new FieldDefinition("room","القاعة"),new FieldDefinition("teacher","الأستاذ"),new FieldDefinition("type","النوع")},programs);
        // A deposit fills the "incoming" column and any other type, including spending, fills
        // "outgoing", so each row has exactly one amount. Rows sort by date text, newest first for
        // yyyy-MM-dd values.
        if(index==9)return AnalysisTable(title,module.Color,new[]{new FieldDefinition("date","التاريخ","date"),new FieldDefinition("source","البيان"),new FieldDefinition("incoming","داخل","number"),new FieldDefinition("outgoing","خارج","number")},cashMovements.Select(record=>new DataRecord{["date"]=record["date"],["source"]=record["cashbox"]+" • "+record["reason"],[record["type"]=="إيداع"?"incoming":"outgoing"]=record["amount"]}).OrderByDescending(row=>row["date"]));
        if(index==10)return AnalysisTable(title,module.Color,ModuleCatalog.Find("audit").Fields,store.GetRecords("audit"));
        if(index==11)return AnalysisTable(title,module.Color,new[]{new FieldDefinition("room","القاعة"),new FieldDefinition("day","اليوم"),new FieldDefinition("time","الوقت"),new FieldDefinition("teacher","الأستاذ"),new FieldDefinition("type","المصدر")},programs);
        // Students grouped by school, with a blank school collected under the undefined label.
        if(index==12)return AnalysisTable(title,module.Color,new[]{new FieldDefinition("school","المؤسسة التعليمية"),new FieldDefinition("count","عدد التلاميذ","number")},students.GroupBy(student=>string.IsNullOrWhiteSpace(student["school"])?"غير محدد":student["school"]).Select(group=>new DataRecord{["school"]=group.Key,["count"]=group.Count().ToString()}));
        // Payments grouped by the first seven characters of their date, which is the yyyy-MM part
        // of a yyyy-MM-dd value; shorter date text goes to the undefined group. Each month shows
        // its count and summed amount.
        if(index==13)return AnalysisTable(title,module.Color,new[]{new FieldDefinition("month","الشهر"),new FieldDefinition("count","الدفعات","number"),new FieldDefinition("amount","المبلغ","number")},payments.GroupBy(record=>record["date"].Length>=7?record["date"][..7]:"غير محدد").Select(group=>new DataRecord{["month"]=group.Key,["count"]=group.Count().ToString(),["amount"]=group.Sum(item=>AmountOf(item,"amount")).ToString("0.##")}));
        if(index==14)return AnalysisTable(title,module.Color,ModuleCatalog.Find("teachers").Fields,teachers);
        var attendance=new List<DataRecord>();foreach(var source in new[]{"rotations","monthly-groups","formations","extra-sessions"}) attendance.AddRange(store.GetRecords("attendance:"+source));
        // Attendance from the four group tables, limited to rows whose date text equals the
        // reference day.
        if(index==15)return AnalysisTable(title,module.Color,new[]{new FieldDefinition("date","التاريخ","date"),new FieldDefinition("student","التلميذ"),new FieldDefinition("group","الفوج"),new FieldDefinition("presence","الحضور"),new FieldDefinition("note","ملاحظات")},attendance.Where(row=>row["date"]==referenceDate.ToString("yyyy-MM-dd")));
        if(index==16)
        {
            // This report is computed from actual links, not from manually copied columns.
            var rows=students.Select(student=>{
                // Each row is a clone, so adding the computed "groups" and "payments" columns
                // leaves the stored student unchanged.
                var enrolled=student.Clone();
                // Counts "student-group" relations from the student into each of the three group
                // tables and adds the three counts.
                enrolled["groups"]=new[]{"rotations","monthly-groups","formations"}.Sum(key=>store.GetRelated(student.Id,"student-group",key).Count).ToString();
                enrolled["payments"]=store.GetRelated(student.Id,"student-payment","student-payments").Sum(pay=>AmountOf(pay,"amount")).ToString("0.##");
                return enrolled;
            });
            return AnalysisTable(title,module.Color,new[]{new FieldDefinition("code","الرمز"),new FieldDefinition("name","التلميذ"),new FieldDefinition("school","المؤسسة"),new FieldDefinition("groups","الأفواج","number"),new FieldDefinition("payments","الدفعات","number"),new FieldDefinition("status","الحالة")},rows);
        }
        // Default report: one row per group from the three tables. Students are counted through
        // "student-group" relations with GetRelated's extra false argument, and sessions through
        // "group-session" relations into the matching "sessions:" table.
        var groupRows=new[]{"rotations","monthly-groups","formations"}.SelectMany(key=>store.GetRecords(key).Select(group=>(key,group))).Select(item=>{var row=item.group.Clone();row["type"]=item.key;row["students"]=store.GetRelated(item.group.Id,"student-group","students",false).Count.ToString();row["sessions"]=store.GetRelated(item.group.Id,"group-session","sessions:"+item.key).Count.ToString();return row;});
        return AnalysisTable(title,module.Color,new[]{new FieldDefinition("name","الفوج/الدورة"),new FieldDefinition("type","النوع"),new FieldDefinition("teacher","الأستاذ"),new FieldDefinition("students","التلاميذ","number"),new FieldDefinition("sessions","الحصص","number"),new FieldDefinition("status","الحالة")},groupRows);
    }
    /// <summary>
    /// Draws a simple bar per value: height = 30 + |value| / max × 220, where max is the largest
    /// absolute value, raised to at least 1. For values 50 and 200 the heights are 85 and 250; when
    /// all values are zero every bar is 30 high.
    /// </summary>
    private static UIElement AnalysisBars(string title, string color, params (string Label, decimal Value)[] values)
    {
        Grid grid = new() { Margin = new Thickness(18) };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(55) }); grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(WorkspaceUi.Label(title, 22, FontWeights.SemiBold));
        StackPanel chart = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight };
        // DefaultIfEmpty keeps Max from throwing when no values are passed, and the outer Math.Max
        // avoids dividing by zero.
        decimal max = Math.Max(1, values.Select(value => Math.Abs(value.Value)).DefaultIfEmpty(1).Max());
        foreach (var value in values)
        {
            StackPanel item = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Width = 125, Margin = new Thickness(8) };
            item.Children.Add(WorkspaceUi.Label(value.Value.ToString("N0"), 12, FontWeights.Bold, WorkspaceUi.BrushOf(color)));
            item.Children.Add(new Border { Height = 30 + (double)(Math.Abs(value.Value) / max * 220), Background = WorkspaceUi.BrushOf(color), Margin = new Thickness(20, 4, 20, 4) });
            item.Children.Add(WorkspaceUi.Label(value.Label, 12, FontWeights.SemiBold)); chart.Children.Add(item);
        }
        Grid.SetRow(chart, 1); grid.Children.Add(chart); return grid;
    }
    /// <summary>
    /// Shows rows in a read-only data grid under a title; rows are materialised with ToList, and
    /// the sub-module key "analysis-" plus the title only serves to build the grid.
    /// </summary>
    private static UIElement AnalysisTable(string title, string color, IReadOnlyList<FieldDefinition> fields, IEnumerable<DataRecord> rows)
    {
        Grid grid = new() { Margin = new Thickness(14) }; grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) }); grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(WorkspaceUi.Label(title, 22, FontWeights.SemiBold)); var data = WorkspaceUi.DataGridFor(WorkspaceUi.SubModule("analysis-" + title, title, color, fields.ToArray()), rows.ToList());
        Grid.SetRow(data, 1); grid.Children.Add(data); return grid;
    }
    /// <summary>
    /// Turns records into expense-table rows: the record's date, the given type as source, its
    /// display text as name and the first non-zero amount field formatted with at most two
    /// decimals.
    /// </summary>
    private static IEnumerable<DataRecord> AnalysisRows(IEnumerable<DataRecord> source, string type, params string[] amountFields) => source.Select(record => new DataRecord { ["date"]=record["date"],["source"]=type,["name"]=WorkspaceUi.Display(record),["amount"]=AmountOf(record,amountFields).ToString("0.##") });
    /// <summary>
    /// Builds ledger rows with one amount placed in "incoming" or "outgoing" according to the flag,
    /// and a source made of the type and the record's display text.
    /// </summary>
    private static IEnumerable<DataRecord> LedgerRows(IEnumerable<DataRecord> source, string type, bool incoming, params string[] fields) => source.Select(record => new DataRecord { ["date"]=record["date"],["source"]=type + " - " + WorkspaceUi.Display(record),[incoming?"incoming":"outgoing"]=AmountOf(record,fields).ToString("0.##") });
    /// <summary>
    /// Adds AmountOf over all records, so records without a usable amount count as zero.
    /// </summary>
    private static decimal SumValues(IEnumerable<DataRecord> source, params string[] fields) => source.Sum(record => AmountOf(record, fields));
    /// <summary>
    /// Returns the first of the given fields that parses to a non-zero number, or 0 when none does.
    /// A comma is first turned into a dot and parsing uses the invariant culture, so "12,5" reads
    /// as 12.5. A field holding "0" is skipped and the next field tried. A value like "1,234.5"
    /// becomes "1.234.5", fails to parse and is skipped.
    /// </summary>
    private static decimal AmountOf(DataRecord record, params string[] fields)
    {
        foreach (var field in fields)
            if (decimal.TryParse(record[field].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) && value != 0) return value;
        return 0;
    }
    /// <summary>
    /// Archive screen with three tabs: archived students, archived records from other modules, and
    /// a backup note. Restoring sets the record's status to "نشط" in a freshly fetched list, saves
    /// it with SetRecords and removes the row from the view.
    /// </summary>
    internal static UIElement CreateArchive(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        TabControl tabs=new TabControl{Margin=new Thickness(10),FlowDirection=FlowDirection.RightToLeft};
        // A student is archived when the status contains either of the two blocking words; the
        // collection is a snapshot taken when the screen is built.
        var archived=new ObservableCollection<DataRecord>(store.GetRecords("students").Where(record=>record["status"].Contains("مشطوب")||record["status"].Contains("محظور")));
        var grid=WorkspaceUi.DataGridFor(ModuleCatalog.Find("students"),archived);
        Grid studentArchive=new();
        studentArchive.RowDefinitions.Add(new RowDefinition{Height=new GridLength(58)});
        studentArchive.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(grid,1);
        studentArchive.Children.Add(grid);
        StackPanel actions=new StackPanel{Orientation=Orientation.Horizontal,FlowDirection=FlowDirection.RightToLeft};
        // The status is set on the grid's record and on the record with the same Id in a fresh
        // list before that list is saved, so both the view and the store agree. Nothing happens
        // without a selected student.
        actions.Children.Add(WorkspaceUi.ActionButton("↻ استرجاع", module.Color, (_,_)=>{if(grid.SelectedItem is not DataRecord student)return;var students=store.GetRecords("students");student["status"]="نشط";var stored=students.FirstOrDefault(record=>record.Id==student.Id);if(stored!=null)stored["status"]="نشط";store.SetRecords("students",students);archived.Remove(student);audit("استرجاع من الأرشيف",WorkspaceUi.Display(student));},140));
        actions.Children.Add(WorkspaceUi.ActionButton("▣ بطاقة التلميذ","#FF4D9D78",(_,_)=>{if(grid.SelectedItem is DataRecord student)WorkspaceUi.PrintRecords(owner,"بطاقة تلميذ من الأرشيف",ModuleCatalog.Find("students"),new[]{student});},155));
        studentArchive.Children.Add(actions);
        tabs.Items.Add(new TabItem{Header="أرشيف التلاميذ",Content=studentArchive});
        var archiveModule=WorkspaceUi.SubModule("archive-all","أرشيف السجلات",module.Color,new FieldDefinition("type","النوع"),new FieldDefinition("name","السجل"),new FieldDefinition("status","الحالة"),new FieldDefinition("module","الوحدة"));
        var allArchived=new ObservableCollection<DataRecord>();
        // Scans every catalogue module except students, archive, password and audit, keeping
        // records whose status contains one of three inactive words. Each summary row remembers
        // sourceId and moduleKey so the restore button can find the original record.
        foreach(var archiveSource in ModuleCatalog.All.Where(item=>item.Key is not("students"or"archive"or"password"or"audit")))foreach(var record in store.GetRecords(archiveSource.Key).Where(record=>record["status"].Contains("محظور")||record["status"].Contains("متوقف")||record["status"].Contains("مشطوب"))){var row=new DataRecord();row["sourceId"]=record.Id.ToString();row["moduleKey"]=archiveSource.Key;row["type"]=archiveSource.TitleAr;row["module"]=archiveSource.TitleAr;row["name"]=WorkspaceUi.Display(record);row["status"]=record["status"];allArchived.Add(row);}
        var allGrid=WorkspaceUi.DataGridFor(archiveModule,allArchived);
        Grid allPanel=new();allPanel.RowDefinitions.Add(new RowDefinition{Height=new GridLength(58)});allPanel.RowDefinitions.Add(new RowDefinition());
        // Restores through the remembered module key and Id. A sourceId that does not parse as
        // long, or an Id no longer in the list, leaves everything unchanged.
        allPanel.Children.Add(WorkspaceUi.ActionButton("↻ استرجاع السجل",module.Color,(_,_)=>{if(allGrid.SelectedItem is not DataRecord row||!long.TryParse(row["sourceId"],out var id))return;var records=store.GetRecords(row["moduleKey"]);var target=records.FirstOrDefault(record=>record.Id==id);if(target==null)return;target["status"]="نشط";store.SetRecords(row["moduleKey"],records);allArchived.Remove(row);audit("استرجاع سجل",row["type"]+": "+row["name"]);},155));
        Grid.SetRow(allGrid,1);allPanel.Children.Add(allGrid);
        tabs.Items.Add(new TabItem{Header="أرشيف السجلات",Content=allPanel});
        // Static information tab; backups are handled by the top bar, not by this screen.
        tabs.Items.Add(new TabItem { Header = "النسخ الاحتياطية", Content = WorkspaceUi.Card(WorkspaceUi.Label("قاعدة المدرسة والمرفقات محفوظة في الخادم. استخدم زر النسخة الاحتياطية في الشريط العلوي لتنزيل نسخة أو استعادتها بصلاحية المدير.", 17)) });
        return tabs;
    }

    /// <summary>
    /// Password change form with two paths. When store.Online is set, the change is sent to the
    /// server and the session is closed. Otherwise the current password is checked against the
    /// local default account or the matching user record, and a new hash replaces it.
    /// </summary>
    internal static UIElement CreatePassword(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit, string currentUser)
    {
        // Five form rows: an 80 px title row and four 65 px rows for the three boxes and the
        // button.
        Grid form = new Grid { Width = 620, Margin = new Thickness(30), FlowDirection = FlowDirection.RightToLeft }; for (var row = 0; row < 5; row++) form.RowDefinitions.Add(new RowDefinition { Height = new GridLength(row == 0 ? 80 : 65) });
        form.Children.Add(WorkspaceUi.Label("تغيير كلمة مرور حساب الخادم: " + currentUser, 25, FontWeights.SemiBold, WorkspaceUi.BrushOf(module.Color)));
        // Adds a labelled PasswordBox to the given form row and returns the box so Save can read
        // and clear it.
        PasswordBox Box(string label, int row)
        {
            var pair = new Grid(); pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) }); pair.ColumnDefinitions.Add(new ColumnDefinition());
            pair.Children.Add(WorkspaceUi.Label(label, 14, FontWeights.SemiBold));
            var box = new PasswordBox { Height = 38, Margin = new Thickness(10, 5, 10, 5) }; Grid.SetColumn(box, 1); pair.Children.Add(box);
            Grid.SetRow(pair, row); form.Children.Add(pair); return box;
        }
        var currentPasswordBox = Box("كلمة المرور الحالية", 1); var newPasswordBox = Box("كلمة المرور الجديدة", 2); var confirmPasswordBox = Box("تأكيد كلمة المرور", 3);
        // async void because it is a click handler; the online path catches every exception from
        // the server call and shows its base message, so the exception does not escape the
        // handler.
        async void Save(object? a, RoutedEventArgs b)
        {
            if (store.Online != null)
            {
                // The online path requires at least 12 characters and a matching confirmation; the
                // current password is not checked locally but passed to the server.
                if (newPasswordBox.Password.Length < 12 || newPasswordBox.Password != confirmPasswordBox.Password) { OnlineMessageBox.Show(owner, "اكتب كلمة مرور جديدة من 12 حرفاً على الأقل وتحقق من التأكيد.", "تنبيه"); return; }
                try
                {
                    await store.Online.ChangePasswordAsync(currentPasswordBox.Password, newPasswordBox.Password);
                    currentPasswordBox.Clear(); newPasswordBox.Clear(); confirmPasswordBox.Clear();
                    // After a server change, the main window's FinishCentralLogout is called, so
                    // the user has to sign in again with the new password.
                    if (owner is MainWindow main) main.FinishCentralLogout();
                    OnlineMessageBox.Show(owner, "تم تغيير كلمة المرور في الخادم.", "تم");
                }
                catch (Exception ex) { OnlineMessageBox.Show(owner, ex.GetBaseException().Message, "لم تُغيّر كلمة المرور"); }
                return;
            }
            // The local default account is recognised by comparing the current user with the
            // "defaultUser" setting, ignoring case; its password lives in settings rather than in
            // the users table.
            var isDefault = currentUser.Equals(store.Data.Settings["defaultUser"], StringComparison.OrdinalIgnoreCase);
            var users = store.GetRecords("users");
            var row = users.FirstOrDefault(record=>record["username"].Equals(currentUser,StringComparison.OrdinalIgnoreCase));
            // A non-default user with no matching row is checked against an empty expected value.
            var expected = isDefault ? store.Data.Settings["defaultPassword"] : row?["password"] ?? string.Empty;
            // The typed current password is checked with MobilePassword.Verify against the stored
            // value before any other rule is applied.
            if (!AndroidClient.MobilePassword.Verify(currentPasswordBox.Password, expected)) { OnlineMessageBox.Show(owner, "كلمة المرور الحالية غير صحيحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // The local path accepts four characters, much fewer than the online minimum of 12.
            if (newPasswordBox.Password.Length < 4 || newPasswordBox.Password != confirmPasswordBox.Password) { OnlineMessageBox.Show(owner, "تحقق من كلمة المرور الجديدة والتأكيد (4 أحرف على الأقل).", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // The default account's hash goes into settings and is written with store.Save; a
            // user's hash goes into its row and the users list is saved with SetRecords. Only the
            // value from MobilePassword.Hash is stored, not the typed text.
            if (isDefault) { store.Data.Settings["defaultPassword"] = AndroidClient.MobilePassword.Hash(newPasswordBox.Password); store.Save(); }
            else if (row != null) { row["password"] = AndroidClient.MobilePassword.Hash(newPasswordBox.Password); store.SetRecords("users", users); }
            audit("تغيير كلمة المرور", "الحساب المحلي"); currentPasswordBox.Clear(); newPasswordBox.Clear(); confirmPasswordBox.Clear(); OnlineMessageBox.Show(owner, "تم تغيير كلمة المرور محليا.", "تم");
        }
        var button = WorkspaceUi.ActionButton("✓ حفظ في الخادم", module.Color, Save, 150); Grid.SetRow(button, 4); button.HorizontalAlignment = HorizontalAlignment.Left; form.Children.Add(button);
        return WorkspaceUi.Card(form, new Thickness(0), Brushes.White);
    }
    /// <summary>
    /// Adds export and print buttons that read list.Records at click time; the export file is named
    /// after the module key, for example "rooms.csv", and the print title is the module's Arabic
    /// title.
    /// </summary>
    private static void AddExportAndPrint(Window owner, ModuleDefinition module, RecordListPanel list)
    {
        list.AddAction("⇩ تصدير", "#FF4A72A8", (_, _) => WorkspaceUi.ExportRecords(owner, module.Key + ".csv", module, list.Records), 120);
        list.AddAction("▣ طباعة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, module.TitleAr, module, list.Records), 120);
    }
    /// <summary>
    /// Builds a fixed-width summary card and also returns its number TextBlock so callers can
    /// update the figure later without rebuilding the card.
    /// </summary>
    private static (Border, TextBlock) SummaryCard(string title, string value, string color)
    {
        var number = WorkspaceUi.Label(value, 29, FontWeights.Bold, WorkspaceUi.BrushOf(color));
        var stack = new StackPanel { Width = 210 }; stack.Children.Add(WorkspaceUi.Label(title, 13, null, WorkspaceUi.BrushOf("#FF65727A"))); stack.Children.Add(number);
        return (WorkspaceUi.Card(stack, new Thickness(6)), number);
    }
}
