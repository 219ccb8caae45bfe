/*
 * Builds the reception workspace: a right-to-left WPF panel with a student search bar, a
 * five-entry side menu and a content host whose child is rebuilt from scratch on every student or
 * menu selection. Student, session, attendance, payment and late-payment records are read from and
 * written back to the DataStore by key, with per-module keys formed as a prefix plus one of four
 * learning-module names, for example "sessions:rotations" or "attendance:formations". The Build*
 * helpers are queries that mutate nothing, while the private panel builders wire buttons to
 * workflows that change the store, call the audit callback, often log a reception visit, and then
 * call a refresh callback that rebuilds the current panel. Day-based filtering and stamped dates
 * go through ReferenceDate, while generated codes and times of day come from the clock.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraveVio;

/// <summary>
/// Stateless static class: every panel is rebuilt from the store on each call, so the only state
/// between actions is held in the DataStore and in the closures captured by Create.
/// </summary>
internal static class ReceptionWorkspaces
{
    /// <summary>
    /// Accent colour for the parts that do not receive a module: the empty-student prompt, the
    /// exit-permit sub-module and the student-state print button. Other panels take module.Color
    /// instead.
    /// </summary>
    private const string Color = "#FF087F8C";

    /// <summary>
    /// The four learning-module names used to form storage keys. Their order sets the concatenation
    /// order of pending sessions, metrics and candidate lists. "extra-sessions" takes part in
    /// metrics, attendance and timelines, but it is left out of the registration and
    /// payment-transfer choices.
    /// </summary>
    private static readonly string[] LearningModules = { "rotations", "monthly-groups", "formations", "extra-sessions" };
    /// <summary>
    /// Derived session storage keys, one per module, in the same order, for example "rotations"
    /// becomes "sessions:rotations".
    /// </summary>
    private static readonly string[] SessionKeys = LearningModules.Select(key => "sessions:" + key).ToArray();

    /// <summary>
    /// Entry point. audit receives an action title and a detail text, navigate receives a module
    /// key such as "students" or "waiting-list", and currentUser is stamped on visits,
    /// registrations and journal rows when no collector is recorded.
    /// </summary>
    internal static UIElement Create(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit,
        Action<string> navigate, string currentUser)
    {
        // Row 0 has a fixed 82-unit height for the search card and row 1 takes the rest for the
        // menu and content host. RightToLeft set here is inherited by the panels placed inside.
        Grid root = new() { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(82) });
        root.RowDefinitions.Add(new RowDefinition());
        // Declared with null! so the lambdas and local functions below can capture them before
        // they are assigned. All three are assigned before SelectedIndex = 0 first triggers
        // refreshSelection.
        ComboBox selector = null!;
        ListBox menu = null!;
        Border host = null!;
        // Captured list, sorted by display text, that backs the selector. reloadStudents replaces
        // it with a freshly read and sorted list after any change.
        List<DataRecord> students = store.GetRecords("students").OrderBy(WorkspaceUi.Display).ToList();

        // DisplayMemberPath "[name]" binds through the DataRecord indexer. Editable text search
        // lets the user type part of a name, and the selection then drives refreshSelection
        // through SelectionChanged.
        selector = new ComboBox
        {
            Width = 390,
            Height = 42,
            Margin = new Thickness(8, 0, 8, 0),
            ItemsSource = students,
            DisplayMemberPath = "[name]",
            IsEditable = true,
            IsTextSearchEnabled = true,
            StaysOpenOnEdit = true,
            ToolTip = "ابحث بالاسم أو اختر التلميذ"
        };
        TextBlock registrationState = WorkspaceUi.Label("اختر تلميذاً", 12, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF65727A"));
        StackPanel selectorPanel = new() { Margin = new Thickness(4) };
        selectorPanel.Children.Add(selector);
        selectorPanel.Children.Add(registrationState);
        WrapPanel searchBar = new()
        {
            FlowDirection = FlowDirection.RightToLeft,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4)
        };
        searchBar.Children.Add(selectorPanel);
        // Edit-file button. With no student selected it does not open an empty dialog; it
        // navigates to the students module instead.
        searchBar.Children.Add(WorkspaceUi.ActionButton("▣ فتح/تعديل الملف", "#FF59636F", (_, _) =>
        {
            if (selector.SelectedItem is not DataRecord student)
            {
                navigate("students");
                return;
            }
            // The dialog edits a clone, so cancelling it leaves the stored record and the selector
            // item untouched.
            RecordDialog dialog = new(owner, ModuleCatalog.Find("students"), student.Clone(), false, store);
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            // The students collection is read again and the record is found by Id, because the
            // selected item may be stale. If the record was removed in the meantime, nothing is
            // written or audited.
            ObservableCollection<DataRecord> rows = store.GetRecords("students");
            DataRecord? target = rows.FirstOrDefault(item => item.Id == student.Id);
            if (target is null)
            {
                return;
            }
            // The edited values replace the stored ones as a new case-insensitive dictionary, and
            // SetRecords then persists the whole collection.
            target.Values = new Dictionary<string, string>(dialog.Record.Values, StringComparer.OrdinalIgnoreCase);
            store.SetRecords("students", rows);
            audit("تعديل ملف من الاستقبال", WorkspaceUi.Display(target));
            // Reloading re-sorts by the possibly changed display name and selects the same student
            // again by Id.
            reloadStudents(target.Id);
        }, 165));
        // Registration from the search bar. When a student comes back (new or existing), the list
        // is reloaded with that student selected, so the panels show the new registration state.
        searchBar.Children.Add(WorkspaceUi.ActionButton("＋ تسجيل/تلميذ جديد", module.Color, (_, _) =>
        {
            DataRecord? record = RegisterStudent(owner, store, module, audit, currentUser);
            if (record is not null)
            {
                reloadStudents(record.Id);
            }
        }, 180));
        searchBar.Children.Add(WorkspaceUi.ActionButton("⌛ قائمة الانتظار", "#FF8C6A3F", (_, _) => navigate("waiting-list"), 150));
        root.Children.Add(WorkspaceUi.Card(searchBar, new Thickness(0, 0, 0, 8)));

        Grid main = new();
        // Fixed 245-unit menu column; the content host fills the second column.
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(245) });
        main.ColumnDefinitions.Add(new ColumnDefinition());
        menu = new ListBox
        {
            Background = WorkspaceUi.BrushOf("#FFF1F4F5"),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Recomputes the registration label and replaces host.Child with a new panel for the
        // current menu entry. With no student the label asks for a choice. A student without any
        // "student-registration" relation to registrations gets the warning text in red. Otherwise
        // the label shows file and status in grey. The relation lookup runs twice, once for the
        // text and once for the colour.
        void refreshSelection()
        {
            DataRecord? student = selector.SelectedItem as DataRecord;
            registrationState.Text = student is null
                ? "اختر تلميذاً لمتابعة ملفه وإجراءاته"
                : store.GetRelated(student.Id, "student-registration", "registrations").Count == 0
                    ? "⚠ غير مسجل — يمكن إتمام التسجيل من زر التسجيل"
                    : "مسجل • الملف " + student["file"] + " • " + student["status"];
            registrationState.Foreground = student is not null && store.GetRelated(student.Id, "student-registration", "registrations").Count == 0
                ? WorkspaceUi.BrushOf("#FFD9534F")
                : WorkspaceUi.BrushOf("#FF65727A");
            // Math.Max maps SelectedIndex -1 (no menu selection) to 0, so the dashboard appears.
            // Indexes 0 to 3 follow the entries array order, and 4 or any higher index falls to
            // NextUnpaid. Sessions and NextUnpaid ignore the selected student.
            host.Child = Math.Max(0, menu.SelectedIndex) switch
            {
                0 => Dashboard(owner, store, student, module, audit, navigate, currentUser,
                    () => reloadStudents((selector.SelectedItem as DataRecord)?.Id ?? 0)),
                1 => Payments(owner, store, student, module, audit, refreshSelection),
                2 => Sessions(owner, store, module, audit, refreshSelection),
                3 => StudentTimeline(owner, store, student, module),
                _ => NextUnpaid(owner, store, module, audit, refreshSelection)
            };
        }
        // Builds a new list so the ComboBox picks up a new ItemsSource, then selects by Id. A
        // missing Id or 0 leaves the selection empty. Setting SelectedItem can raise
        // SelectionChanged, which already rebuilds the panel. The explicit refreshSelection call
        // covers the case where the selection stays empty and no event fires, so the panel may be
        // rebuilt twice.
        void reloadStudents(long selectedId = 0)
        {
            students = store.GetRecords("students").OrderBy(WorkspaceUi.Display).ToList();
            selector.ItemsSource = students;
            selector.SelectedItem = students.FirstOrDefault(item => item.Id == selectedId);
            refreshSelection();
        }
        // Menu labels. Their order must match the switch indexes in refreshSelection: dashboard,
        // payments, session validation, student state, next unpaid rounds.
        string[] entries =
        {
            "▥  لوحة المتابعة والتحليلات",
            "$  دفع التلميذ",
            "✓  تصديق الحصص",
            "≡  حالة التلميذ",
            "⇄  الجولات التالية غير المدفوعة"
        };
        foreach (string entry in entries)
        {
            menu.Items.Add(new ListBoxItem { Content = entry, Height = 54, Padding = new Thickness(14, 12, 14, 10) });
        }
        main.Children.Add(menu);
        // host is assigned before SelectedIndex = 0 below, because that assignment runs
        // refreshSelection, which writes host.Child.
        host = new Border { Background = Brushes.White, BorderBrush = WorkspaceUi.BrushOf("#FFE1E4E7"), BorderThickness = new Thickness(1) };
        Grid.SetColumn(host, 1);
        main.Children.Add(host);
        Grid.SetRow(main, 1);
        root.Children.Add(main);

        // Handlers are attached before the initial menu selection so that setting SelectedIndex
        // builds the first dashboard.
        selector.SelectionChanged += (_, _) => refreshSelection();
        menu.SelectionChanged += (_, _) => refreshSelection();
        menu.SelectedIndex = 0;

        // Same registration flow as the search-bar button, packaged as a WorkspaceHeaderCommand
        // and attached to the returned element through its Tag.
        WorkspaceHeaderCommand command = new("＋ تسجيل/تلميذ جديد", module.Color, () =>
        {
            DataRecord? record = RegisterStudent(owner, store, module, audit, currentUser);
            if (record is not null)
            {
                reloadStudents(record.Id);
            }
        });
        root.Tag = command;
        return root;
    }

    /// <summary>
    /// Working date for all reception logic. The demoScenarioDate setting is parsed with the
    /// invariant culture, and only its date part is kept, so a stored value with a time of day
    /// still compares as a whole day. A missing or unparsable setting falls back to DateTime.Today.
    /// </summary>
    internal static DateTime ReferenceDate(DataStore store) =>
        store.Data.Settings.TryGetValue("demoScenarioDate", out string? scenario) &&
        DateTime.TryParse(scenario, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
            ? value.Date
            : DateTime.Today;

    /// <summary>
    /// Dashboard counters, computed in one pass over the store each time the dashboard is built.
    /// Percentages are exposed through ReceptionMetrics from the counts passed here.
    /// </summary>
    internal static ReceptionMetrics BuildMetrics(DataStore store)
    {
        DateTime reference = ReferenceDate(store);
        // Sessions from all four modules dated on or before the reference day. Date turns
        // unparsable text into DateTime.MinValue, so such sessions are always included.
        List<DataRecord> sessions = SessionKeys.SelectMany(store.GetRecords)
            .Where(item => Date(item["date"]) <= reference)
            .ToList();
        // Validated means a locked status, and pending means neither locked nor cancelled.
        // Cancelled sessions appear only in the total, so with 10 sessions, 6 locked and 1
        // cancelled, the card reads 6 validated and 3 pending.
        int validated = sessions.Count(IsLocked);
        int pending = sessions.Count(item => !IsLocked(item) && !IsCancelled(item));
        // Session Ids as invariant strings, because attendance rows store sessionId as text.
        HashSet<string> sessionIds = sessions.Select(item => item.Id.ToString(CultureInfo.InvariantCulture)).ToHashSet();
        // An attendance row counts if it belongs to a counted session or if its own date is on or
        // before the reference. A row with an unparsable date therefore also counts.
        List<DataRecord> attendance = LearningModules.SelectMany(key => store.GetRecords("attendance:" + key))
            .Where(item => sessionIds.Contains(item["sessionId"]) || Date(item["date"]) <= reference)
            .ToList();
        // Presence is matched by substring. A value that matches neither word is left for the
        // unspecified count, which is clamped at zero in case one value matches both.
        int present = attendance.Count(item => item["presence"].Contains("حاضر", StringComparison.OrdinalIgnoreCase));
        int absent = attendance.Count(item => item["presence"].Contains("غائب", StringComparison.OrdinalIgnoreCase));
        // Active students are those whose status contains neither the struck-off nor the blocked
        // marker. StudentDashboard uses the same two markers to flag a suspended student.
        int activeStudents = store.GetRecords("students")
            .Count(item => !item["status"].Contains("مشطوب", StringComparison.OrdinalIgnoreCase) &&
                !item["status"].Contains("محظور", StringComparison.OrdinalIgnoreCase));
        // Late rows with a positive amount from all four modules, grouped by studentId text. Rows
        // with a blank studentId form one group that the two counts below skip.
        var lateGroups = LearningModules.SelectMany(key => store.GetRecords("late:" + key))
            .Where(item => FinancialWorkflow.Number(item["amount"]) > 0)
            .GroupBy(item => item["studentId"])
            .ToList();
        int lateStudents = lateGroups.Count(group => !string.IsNullOrWhiteSpace(group.Key));
        // Multiple-late counts students with more than one positive row across modules. For
        // example, one rotation row and one monthly row for the same student count that student
        // once as late and once as multiple.
        int multipleLate = lateGroups.Count(group => !string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1);
        // Regular students = active minus late, clamped at zero, because late rows can belong to
        // students who are not active. With 40 active and 6 late this gives 34.
        return new ReceptionMetrics(reference, sessions.Count, pending, validated,
            attendance.Count, present, absent, Math.Max(0, attendance.Count - present - absent),
            activeStudents, lateStudents, multipleLate, Math.Max(0, activeStudents - lateStudents));
    }

    /// <summary>
    /// Unvalidated, uncancelled sessions from all four modules. Each row is a clone tagged with
    /// sourceKey, learningModule and kind. The tags let AttendanceKey, ResolveParent and
    /// PersistSession find the stored collections later. Because these are clones, edits to them
    /// reach the store only through PersistSession or an explicit SetRecords.
    /// </summary>
    internal static IReadOnlyList<DataRecord> BuildPendingSessions(DataStore store)
    {
        List<DataRecord> rows = new();
        foreach (string key in LearningModules)
        {
            string source = "sessions:" + key;
            foreach (DataRecord item in store.GetRecords(source).Where(item => !IsLocked(item) && !IsCancelled(item)))
            {
                DataRecord row = item.Clone();
                row["sourceKey"] = source;
                row["learningModule"] = key;
                row["kind"] = LearningLabel(key);
                rows.Add(row);
            }
        }
        // Oldest first, so any overdue past sessions come before today's. Within a day the time
        // field is compared as text, and rows with unparsable dates sort at the very start.
        return rows.OrderBy(item => Date(item["date"])).ThenBy(item => item["time"]).ToList();
    }

    /// <summary>
    /// General list drawn only from the rotations late store, keeping rows with a positive
    /// remaining amount. roundNumber is compared as text, so "10" sorts before "2".
    /// </summary>
    internal static IReadOnlyList<DataRecord> BuildNextUnpaid(DataStore store) =>
        store.GetRecords("late:rotations")
            .Where(item => FinancialWorkflow.Number(item["amount"]) > 0)
            .OrderBy(item => item["student"]).ThenBy(item => item["roundNumber"]).ToList();

    /// <summary>
    /// Merges one student's records from several stores into uniform rows with date, type,
    /// reference, status, amount, note and sourceModule. A null student yields an empty list rather
    /// than an exception.
    /// </summary>
    internal static IReadOnlyList<DataRecord> BuildStudentTimeline(DataStore store, DataRecord? student)
    {
        if (student is null)
        {
            return Array.Empty<DataRecord>();
        }
        List<DataRecord> rows = new();
        // A record matches on the studentId text or, when it lacks one, on a case-insensitive
        // comparison of its student name with the student's display text.
        bool matches(DataRecord item) => item["studentId"] == student.Id.ToString(CultureInfo.InvariantCulture) ||
            item["student"].Equals(WorkspaceUi.Display(student), StringComparison.OrdinalIgnoreCase);
        // Projects each matching record into a new row with the same Id. The named keys let stores
        // that use different field names (presence instead of status, type or reason instead of
        // group) feed the same columns. A blank reference value falls back to the record's code.
        void append(string storage, string type, Func<DataRecord, bool> predicate,
            string statusKey = "status", string referenceKey = "group", string amountKey = "amount", string noteKey = "note")
        {
            foreach (DataRecord item in store.GetRecords(storage).Where(predicate))
            {
                DataRecord row = new() { Id = item.Id };
                row["date"] = item["date"];
                row["type"] = type;
                row["reference"] = string.IsNullOrWhiteSpace(item[referenceKey]) ? item["code"] : item[referenceKey];
                row["status"] = item[statusKey];
                row["amount"] = item[amountKey];
                row["note"] = item[noteKey];
                row["sourceModule"] = storage;
                rows.Add(row);
            }
        }

        append("registrations", "تسجيل", matches, referenceKey: "group");
        append("student-payments", "دفع", matches, referenceKey: "group", noteKey: "note");
        // Attendance from every learning module appears with the presence value in the status
        // column.
        foreach (string key in LearningModules)
        {
            append("attendance:" + key, "حضور", matches, "presence", "group", noteKey: "note");
        }
        append("student-insurance", "تأمين", matches, "status", "type", noteKey: "note");
        append("student-archive", "أرشيف", matches, "status", "type", noteKey: "note");
        append("student-journal", "يومية", matches, "status", "type", noteKey: "note");
        append("student-exits", "خروج", matches, "status", "reason", noteKey: "note");
        append("reception", "استقبال", matches, "status", "group", noteKey: "note");
        // Newest first. Rows on the same day are ordered by descending Id, and rows with
        // unparsable dates sink to the end.
        return rows.OrderByDescending(item => Date(item["date"])).ThenByDescending(item => item.Id).ToList();
    }

    /// <summary>
    /// Dashboard tab: metric and gauge cards on top, then the global actions beside the selected
    /// student's panel. Metrics are computed once per build, so they change only when refresh
    /// rebuilds the tab.
    /// </summary>
    private static UIElement Dashboard(Window owner, DataStore store, DataRecord? student, ModuleDefinition module,
        Action<string, string> audit, Action<string> navigate, string currentUser, Action refresh)
    {
        ReceptionMetrics metrics = BuildMetrics(store);
        Grid root = new() { Margin = new Thickness(8) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        WrapPanel cards = new() { FlowDirection = FlowDirection.RightToLeft };
        cards.Children.Add(MetricCard("حصص إلى تاريخ المتابعة", metrics.Sessions.ToString(),
            $"{metrics.ValidatedSessions} مصدّقة • {metrics.PendingSessions} معلقة", module.Color));
        cards.Children.Add(MetricCard("الحضور", metrics.Attendance.ToString(),
            $"{metrics.Present} حاضر • {metrics.Absent} غائب • {metrics.Unspecified} غير محدد", "#FF4D9D78"));
        cards.Children.Add(MetricCard("التلاميذ النشطون", metrics.ActiveStudents.ToString(),
            $"{metrics.RegularStudents} منتظم", "#FF4A72A8"));
        cards.Children.Add(MetricCard("متأخرو الدفع", metrics.LateStudents.ToString(),
            $"{metrics.MultipleLateStudents} عليهم أكثر من استحقاق", "#FFD9534F"));
        cards.Children.Add(GaugeCard("تصديق الحصص", metrics.ValidationPercent, module.Color));
        cards.Children.Add(GaugeCard("نسبة الحضور", metrics.PresencePercent, "#FF4D9D78"));
        cards.Children.Add(GaugeCard("نسبة المتأخرين", metrics.LatePercent, "#FFB07345"));
        cards.Children.Add(GaugeCard("تأخر متعدد", metrics.MultipleLatePercent, "#FFD9534F"));
        // The cards scroll horizontally rather than wrapping, because vertical scrolling is
        // disabled and the row height is Auto.
        ScrollViewer cardScroller = new() { Content = cards, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(cardScroller);

        Grid body = new() { Margin = new Thickness(0, 8, 0, 0) };
        // A 42:58 star split between the global actions and the student panel.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58, GridUnitType.Star) });
        UIElement actions = GlobalReceptionActions(owner, store, module, audit, navigate, currentUser, refresh);
        body.Children.Add(actions);
        UIElement studentPanel = StudentDashboard(owner, store, student, module, audit, refresh);
        Grid.SetColumn(studentPanel, 1);
        body.Children.Add(studentPanel);
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        return root;
    }

    /// <summary>
    /// Actions that need no selected student, plus a short list of the nearest pending sessions.
    /// Most buttons call refresh even when their dialog was cancelled.
    /// </summary>
    private static UIElement GlobalReceptionActions(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit,
        Action<string> navigate, string currentUser, Action refresh)
    {
        StackPanel panel = new() { Margin = new Thickness(3) };
        panel.Children.Add(WorkspaceUi.Label("إجراءات الاستقبال العامة", 18, FontWeights.SemiBold));
        panel.Children.Add(WorkspaceUi.Label($"تاريخ المتابعة: {ReferenceDate(store):yyyy-MM-dd}", 12, foreground: WorkspaceUi.BrushOf("#FF65727A")));
        WrapPanel buttons = new() { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 10, 0, 0) };
        // The registration result is discarded here. refresh reloads the students and keeps the
        // previous selection, so a new student is not selected automatically from this button.
        buttons.Children.Add(WorkspaceUi.ActionButton("＋ تسجيل جديد", module.Color, (_, _) =>
        {
            RegisterStudent(owner, store, module, audit, currentUser);
            refresh();
        }, 145));
        // A general payment lets the user pick any student from the full list, including
        // struck-off ones, instead of using the current selection.
        buttons.Children.Add(WorkspaceUi.ActionButton("$ دفع عام", "#FF4D9D78", (_, _) =>
        {
            DataRecord? student = WorkspaceUi.ChooseRecord(owner, "اختيار التلميذ للدفع",
                store.GetRecords("students").Select(item => ("تلميذ", item)));
            if (student is not null)
            {
                ShowPayment(owner, store, student, module, audit, "دفع عام من الاستقبال");
            }
            refresh();
        }, 135));
        buttons.Children.Add(WorkspaceUi.ActionButton("▣ اليومية المالية", "#FF4A72A8", (_, _) =>
            PrintDailyJournal(owner, store, module, currentUser), 155));
        // Prints every late row from all four modules with no amount filter, unlike the dashboard
        // counts, which keep only positive amounts.
        buttons.Children.Add(WorkspaceUi.ActionButton("▣ قائمة المتأخرين", "#FFB07345", (_, _) =>
            WorkspaceUi.PrintRecords(owner, "قائمة التلاميذ المتأخرين في الدفع", LateModule(module.Color),
                LearningModules.SelectMany(key => store.GetRecords("late:" + key))), 165));
        buttons.Children.Add(WorkspaceUi.ActionButton("🛒 عملية بيع", "#FF4D9D78", (_, _) => navigate("sales"), 135));
        buttons.Children.Add(WorkspaceUi.ActionButton("⌛ قائمة الانتظار", "#FF8C6A3F", (_, _) => navigate("waiting-list"), 150));
        // Absence journal for the reference day. Dates are compared as exact "yyyy-MM-dd" text, so
        // rows stored in another format are not printed.
        buttons.Children.Add(WorkspaceUi.ActionButton("▣ يومية الغياب", "#FF7A609E", (_, _) =>
        {
            string date = ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var rows = LearningModules.SelectMany(key => store.GetRecords("attendance:" + key))
                .Where(item => item["date"] == date && item["presence"].Contains("غائب", StringComparison.OrdinalIgnoreCase));
            WorkspaceUi.PrintRecords(owner, "يومية الغياب — " + date, AttendanceModule(module.Color), rows);
        }, 150));
        panel.Children.Add(buttons);
        // First seven pending sessions in BuildPendingSessions order, which means the oldest
        // unresolved ones, not necessarily today's.
        List<DataRecord> pending = BuildPendingSessions(store).Take(7).ToList();
        panel.Children.Add(WorkspaceUi.Label($"الحصص المعلقة الأقرب ({pending.Count} ظاهرة)", 15, FontWeights.SemiBold, WorkspaceUi.BrushOf(module.Color)));
        DataGrid grid = WorkspaceUi.DataGridFor(SessionModule(module.Color), pending);
        grid.MaxHeight = 245;
        panel.Children.Add(grid);
        return WorkspaceUi.Card(panel, new Thickness(4));
    }

    /// <summary>
    /// Per-student summary. Returns the empty prompt when no student is selected, which is also
    /// what the Payments and timeline tabs do.
    /// </summary>
    private static UIElement StudentDashboard(Window owner, DataStore store, DataRecord? student, ModuleDefinition module,
        Action<string, string> audit, Action refresh)
    {
        if (student is null)
        {
            return EmptyStudent();
        }
        // Linked groups as "label: display" strings from the "student-group" relations in each
        // module. These strings also serve as the match keys for today's sessions below.
        List<string> linked = LearningModules.SelectMany(key => store.GetRelated(student.Id, "student-group", key)
            .Select(item => LearningLabel(key) + ": " + WorkspaceUi.Display(item))).ToList();
        // The student's attendance across modules, matched only by studentId. It feeds the last
        // absence and the printed absence log.
        List<DataRecord> attendance = LearningModules.SelectMany(key => store.GetRecords("attendance:" + key))
            .Where(item => item["studentId"] == student.Id.ToString(CultureInfo.InvariantCulture)).ToList();
        DataRecord? lastAbsence = attendance.Where(item => item["presence"].Contains("غائب", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => Date(item["date"])).FirstOrDefault();
        // Only this student's late rows with a positive amount. The count appears in the summary
        // and the rows fill the grid below.
        List<DataRecord> late = LearningModules.SelectMany(key => store.GetRecords("late:" + key))
            .Where(item => item["studentId"] == student.Id.ToString(CultureInfo.InvariantCulture) && FinancialWorkflow.Number(item["amount"]) > 0)
            .ToList();
        DateTime reference = ReferenceDate(store);
        string referenceText = reference.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Counts sessions on the reference day whose group text ends one of the linked labels. For
        // example, "monthly-group label: Group A" matches a session whose group is "Group A". A
        // session with an empty group matches whenever the student has any link.
        int todaySessions = SessionKeys.SelectMany(store.GetRecords)
            .Count(session => session["date"] == referenceText && linked.Any(value => value.EndsWith(session["group"], StringComparison.OrdinalIgnoreCase)));
        StackPanel panel = new() { Margin = new Thickness(8) };
        // A struck-off or blocked student gets a warning sign and red name colour, but every
        // action stays available.
        bool suspended = student["status"].Contains("محظور", StringComparison.OrdinalIgnoreCase) ||
            student["status"].Contains("مشطوب", StringComparison.OrdinalIgnoreCase);
        panel.Children.Add(WorkspaceUi.Label(suspended ? "⚠ " + WorkspaceUi.Display(student) : WorkspaceUi.Display(student), 23, FontWeights.Bold,
            suspended ? WorkspaceUi.BrushOf("#FFD9534F") : WorkspaceUi.BrushOf(module.Color)));
        panel.Children.Add(WorkspaceUi.Label(
            $"الملف: {student["file"]}  •  المستوى: {student["level"]}  •  الهاتف: {student["phone"]}\n" +
            $"العنوان: {student["address"]}\n" +
            $"أفواج/دورات: {(linked.Count == 0 ? "لا يوجد" : string.Join("، ", linked))}\n" +
            $"حصص اليوم: {todaySessions}  •  متأخرات الدفع: {late.Count}\n" +
            $"آخر غياب: {(lastAbsence is null ? "لا يوجد" : lastAbsence["date"] + " — " + lastAbsence["group"])}\n" +
            $"ملاحظة الملف: {student["note"]}", 13));
        DataGrid lateGrid = WorkspaceUi.DataGridFor(LateModule(module.Color), late);
        lateGrid.MaxHeight = 175;
        panel.Children.Add(lateGrid);
        // Action rail. Each action that writes to the store is followed by refresh, even when its
        // dialog was cancelled, so the dashboard and metrics are rebuilt. Print actions skip
        // refresh.
        return WorkspaceUi.Card(WorkspaceUi.WithActionRail(panel, (
        [
            ("$ دفع التلميذ", "#FF4D9D78", (_, _) => { ShowPayment(owner, store, student, module, audit, "دفع من لوحة الاستقبال"); refresh(); }),
            ("✓ حاضر اليوم", module.Color, (_, _) => { MarkPresentToday(owner, store, student, audit, makeup: false); refresh(); }),
            ("＋ حصة تعويضية", "#FF4A72A8", (_, _) => { AddMakeupAttendance(owner, store, student, audit); refresh(); }),
            ("↗ إذن خروج", "#FFB07345", (_, _) => { CreateStudentExit(owner, store, student, audit); refresh(); }),
            ("▣ طباعة التوقيت", "#FF7A609E", (_, _) => PrintStudentSchedule(owner, store, student, module)),
            ("▣ إعادة طباعة وصل", "#FF59636F", (_, _) => ReprintPayment(owner, store, student, module)),
            ("▣ حالة التلميذ", Color, (_, _) => WorkspaceUi.PrintRecords(owner, "حالة التلميذ — " + WorkspaceUi.Display(student),
                TimelineModule(module.Color), BuildStudentTimeline(store, student))),
            ("▣ سجل الغياب", "#FFD9534F", (_, _) => WorkspaceUi.PrintRecords(owner, "سجل غياب — " + WorkspaceUi.Display(student),
                AttendanceModule(module.Color), attendance.Where(item => item["presence"].Contains("غائب", StringComparison.OrdinalIgnoreCase))))
        ])), new Thickness(4));
    }

    /// <summary>
    /// Receipts for the selected student, with a header total and actions to add, print, transfer
    /// or cancel a payment.
    /// </summary>
    private static UIElement Payments(Window owner, DataStore store, DataRecord? student, ModuleDefinition module,
        Action<string, string> audit, Action refresh)
    {
        if (student is null)
        {
            return EmptyStudent();
        }
        Grid root = new() { Margin = new Thickness(8) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
        root.RowDefinitions.Add(new RowDefinition());
        IReadOnlyList<DataRecord> rows = StudentPayments(store, student);
        // The total skips any receipt whose status contains the cancelled marker. For example,
        // receipts of 1000, 500 (cancelled) and 250 show 1250.00.
        decimal total = rows.Where(item => !item["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase))
            .Sum(item => FinancialWorkflow.Number(item["amount"]));
        root.Children.Add(WorkspaceUi.Card(WorkspaceUi.Label($"{WorkspaceUi.Display(student)}  •  {rows.Count} وصل  •  إجمالي غير ملغى: {total:N2} دج",
            17, FontWeights.SemiBold, WorkspaceUi.BrushOf(module.Color)), new Thickness(0, 0, 0, 6)));
        DataGrid grid = WorkspaceUi.DataGridFor(PaymentModule(module.Color), rows);
        // Updates only the grid. The header total is recomputed when the refresh that follows
        // rebuilds the whole tab through refreshSelection.
        void reload()
        {
            rows = StudentPayments(store, student);
            grid.ItemsSource = rows;
        }
        Grid detail = WorkspaceUi.WithActionRail(grid, (
        [
            ("＋ دفعة جديدة", module.Color, (_, _) => { ShowPayment(owner, store, student, module, audit, "دفع من الاستقبال"); reload(); refresh(); }),
            ("▣ طباعة الوصل", "#FF4D9D78", (_, _) => { if (grid.SelectedItem is DataRecord item) WorkspaceUi.PrintRecords(owner, "وصل دفع التلميذ", PaymentModule(module.Color), new[] { item }); }),
            ("⇄ تحويل الدفع", "#FF8C5B9E", (_, _) =>
            {
                if (grid.SelectedItem is not DataRecord payment)
                {
                    return;
                }
                // Transfer targets are the student's linked groups in every module except extra
                // sessions, kept as (key, record) pairs so the chosen record's module can be
                // recovered.
                var candidates = LearningModules.Where(key => key != "extra-sessions")
                    .SelectMany(key => store.GetRelated(student.Id, "student-group", key).Select(item => (key, item))).ToList();
                DataRecord? target = WorkspaceUi.ChooseRecord(owner, "تحويل الدفع إلى فوج/دورة",
                    candidates.Select(item => (LearningLabel(item.key), item.item)));
                if (target is null)
                {
                    return;
                }
                // The module key comes from the first candidate with the chosen Id. Ids are
                // compared without regard to module, so when two modules share an Id the earlier
                // module in LearningModules wins.
                string key = candidates.First(item => item.item.Id == target.Id).key;
                // The transfer is audited only when the workflow reports success, but the grid and
                // the tab reload in both cases.
                if (FinancialWorkflow.TransferStudentPayment(store, payment, target, key, "تحويل من الاستقبال"))
                {
                    audit("تحويل دفع من الاستقبال", WorkspaceUi.Display(student) + " ← " + WorkspaceUi.Display(target));
                }
                reload();
                refresh();
            }),
            ("× إلغاء الدفع", "#FFD9534F", (_, _) =>
            {
                // A receipt already marked cancelled is ignored without a message.
                if (grid.SelectedItem is not DataRecord payment || payment["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (OnlineMessageBox.Show(owner, "هل تريد إلغاء الوصل وعكس حركته في الصندوق؟", "إلغاء دفع",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                // The store change and the reversal of the cash movement are left to
                // FinancialWorkflow. The receipt number is kept as the audit detail.
                FinancialWorkflow.CancelStudentPayment(store, payment, "إلغاء من الاستقبال");
                audit("إلغاء دفع من الاستقبال", payment["receipt"]);
                reload();
                refresh();
            })
        ]));
        Grid.SetRow(detail, 1);
        root.Children.Add(detail);
        return root;
    }

    /// <summary>
    /// Session-validation tab: pending sessions above a splitter and the selected session's
    /// attendance below. Any action that calls refresh replaces this whole tab with a new instance
    /// through refreshSelection.
    /// </summary>
    private static UIElement Sessions(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit,
        Action refresh)
    {
        Grid root = new() { Margin = new Thickness(8) };
        // Grid rows: 43 parts sessions, a 7-unit splitter, 57 parts attendance.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(43, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(57, GridUnitType.Star) });
        // Observable collections are cleared and refilled in place, so the grids keep their
        // bindings across reloads.
        ObservableCollection<DataRecord> sessionRows = new(BuildPendingSessions(store));
        DataGrid sessions = WorkspaceUi.DataGridFor(SessionModule(module.Color), sessionRows);
        ObservableCollection<DataRecord> attendanceRows = new();
        DataGrid attendance = WorkspaceUi.DataGridFor(AttendanceModule(module.Color), attendanceRows);
        // Rebuilds the pending list and restores the selection by Id. The default 0 matches no
        // session and clears it, which in turn empties the attendance grid through the
        // SelectionChanged handler.
        void reload(long selectId = 0)
        {
            sessionRows.Clear();
            foreach (DataRecord item in BuildPendingSessions(store))
            {
                sessionRows.Add(item);
            }
            sessions.SelectedItem = sessionRows.FirstOrDefault(item => item.Id == selectId);
        }
        // Shows the stored attendance rows whose sessionId equals the selected session's Id, read
        // from the attendance store of that session's module.
        void loadAttendance()
        {
            attendanceRows.Clear();
            if (sessions.SelectedItem is not DataRecord session)
            {
                return;
            }
            string key = AttendanceKey(session);
            foreach (DataRecord item in store.GetRecords(key)
                         .Where(item => item["sessionId"] == session.Id.ToString(CultureInfo.InvariantCulture)))
            {
                attendanceRows.Add(item);
            }
        }

        // Guard shared by the editing actions. It returns false silently with no selection,
        // returns false with a warning for a locked session, and returns true otherwise. session
        // is also handed back so callers can use it.
        bool allowIfEditable(out DataRecord? session)
        {
            session = sessions.SelectedItem as DataRecord;
            if (session is null)
            {
                return false;
            }
            if (!IsLocked(session))
            {
                return true;
            }
            OnlineMessageBox.Show(owner, "الحصة مصدّقة ومقفلة؛ لا يمكن تعديل الحضور.", "تصديق الحصص",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Writes one attendance row's presence, note and reminder back to the store. The values
        // are copied into the stored record found by Id. If that row no longer exists, nothing is
        // saved, related or audited.
        void saveAttendance(DataRecord row, string presence, string action)
        {
            if (!allowIfEditable(out DataRecord? session) || session is null)
            {
                return;
            }
            row["presence"] = presence;
            string key = AttendanceKey(session);
            ObservableCollection<DataRecord> stored = store.GetRecords(key);
            DataRecord? target = stored.FirstOrDefault(item => item.Id == row.Id);
            if (target is null)
            {
                return;
            }
            target.Values = new Dictionary<string, string>(row.Values, StringComparer.OrdinalIgnoreCase);
            store.SetRecords(key, stored);
            // The student relation is added only when studentId parses as an integer. The session
            // relation is added in every case.
            if (long.TryParse(row["studentId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out long studentId))
            {
                store.AddRelation(studentId, target.Id, "student-attendance", 0, presence, row["note"]);
            }
            store.AddRelation(session.Id, target.Id, "session-attendance", 0, presence, row["note"]);
            audit(action, $"{row["student"]} • {session["group"]} • {session["date"]}");
            // Reloads the attendance grid, then refresh rebuilds the whole tab.
            loadAttendance();
            refresh();
        }

        Grid sessionActions = WorkspaceUi.WithActionRail(sessions,
        [
            ("✓ الجميع حاضر", "#FF4D9D78", (_, _) =>
            {
                if (!allowIfEditable(out DataRecord? session) || session is null)
                {
                    return;
                }
                EnsureAttendanceRows(store, session);
                string key = AttendanceKey(session);
                ObservableCollection<DataRecord> rowsForSession = store.GetRecords(key);
                foreach (DataRecord row in rowsForSession.Where(item => item["sessionId"] == session.Id.ToString(CultureInfo.InvariantCulture)))
                {
                    row["presence"] = "حاضر";
                    // The student relation is skipped when studentId is not an integer; the
                    // session relation and the presence change are kept.
                    if (long.TryParse(row["studentId"], out long studentId))
                    {
                        store.AddRelation(studentId, row.Id, "student-attendance", 0, "حاضر", row["note"]);
                    }
                    store.AddRelation(session.Id, row.Id, "session-attendance", 0, "حاضر", row["note"]);
                }
                store.SetRecords(key, rowsForSession);
                audit("الجميع حاضر", session["group"] + " • " + session["date"]);
                loadAttendance();
                refresh();
            }),
            ("🔒 تصديق/إلغاء", module.Color, (_, _) =>
            {
                if (sessions.SelectedItem is not DataRecord session)
                {
                    return;
                }
                EnsureAttendanceRows(store, session);
                string key = AttendanceKey(session);
                ObservableCollection<DataRecord> rowsForSession = store.GetRecords(key);
                // Open rows are attendance rows of this session with a blank presence.
                var open = rowsForSession.Where(item => item["sessionId"] == session.Id.ToString(CultureInfo.InvariantCulture) && string.IsNullOrWhiteSpace(item["presence"])).ToList();
                if (open.Count > 0 && OnlineMessageBox.Show(owner, $"يوجد {open.Count} حضور غير محدد. هل يعتمدون كغائبين ثم تُقفل الحصة؟", "تصديق الحصة",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Blank rows become absent and are saved before the status question, so choosing
                // Cancel at the next prompt still keeps these absences.
                foreach (DataRecord row in open)
                {
                    row["presence"] = "غائب";
                }
                store.SetRecords(key, rowsForSession);
                MessageBoxResult answer = OnlineMessageBox.Show(owner, "نعم: تصديق وقفل الحصة\nلا: إلغاء الحصة\nإلغاء: رجوع دون تغيير",
                    "حالة الحصة", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                {
                    return;
                }
                // Yes writes the locked status and No writes the cancelled status. In both cases
                // the session drops out of BuildPendingSessions, which is why reload runs without
                // an Id.
                string status = answer == MessageBoxResult.Yes ? "مصدّقة ومقفلة" : "ملغاة";
                PersistSession(store, session, row => row["status"] = status);
                audit(answer == MessageBoxResult.Yes ? "تصديق وقفل حصة" : "إلغاء حصة", session["group"] + " • " + session["date"]);
                reload();
                refresh();
            }),
            ("⌖ تغيير القاعة", "#FF4A72A8", (_, _) =>
            {
                if (!allowIfEditable(out DataRecord? session) || session is null)
                {
                    return;
                }
                DataRecord? room = WorkspaceUi.ChooseRecord(owner, "اختيار القاعة", store.GetRecords("rooms").Select(item => ("قاعة", item)));
                if (room is null)
                {
                    return;
                }
                PersistSession(store, session, row =>
                {
                    row["room"] = WorkspaceUi.Display(room);
                    row["roomId"] = room.Id.ToString(CultureInfo.InvariantCulture);
                });
                audit("تغيير قاعة حصة", session["group"] + " ← " + WorkspaceUi.Display(room));
                reload(session.Id);
                refresh();
            }),
            ("＋ حصة تعويضية", "#FF7A609E", (_, _) =>
            {
                if (!allowIfEditable(out DataRecord? session) || session is null)
                {
                    return;
                }
                HashSet<string> current = store.GetRecords(AttendanceKey(session)).Where(item => item["sessionId"] == session.Id.ToString())
                    .Select(item => item["studentId"]).ToHashSet();
                DataRecord? student = WorkspaceUi.ChooseRecord(owner, "إضافة تلميذ كحصة تعويضية", store.GetRecords("students")
                    .Where(item => !current.Contains(item.Id.ToString())).Select(item => ("تلميذ", item)));
                if (student is null)
                {
                    return;
                }
                AddAttendance(store, session, student, "حاضر", "حصة تعويضية من الاستقبال");
                audit("إضافة حصة تعويضية", WorkspaceUi.Display(student) + " • " + session["group"]);
                loadAttendance();
                refresh();
            }),
            ("× حذف الحصة", "#FFD9534F", (_, _) =>
            {
                if (sessions.SelectedItem is not DataRecord session)
                {
                    return;
                }
                if (IsLocked(session))
                {
                    OnlineMessageBox.Show(owner, "لا يمكن حذف حصة مصدّقة ومقفلة.", "حذف الحصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Reference day minus one is the limit. With reference day D, a session dated D-1
                // or later can be deleted by anyone, while one dated D-2 or earlier needs an
                // administrator. An unparsable date counts as old.
                if (Date(session["date"]) < ReferenceDate(store).AddDays(-1) && !PermissionRuntime.IsAdministrator)
                {
                    OnlineMessageBox.Show(owner, "حذف حصة قديمة متاح للمدير فقط.", "الصلاحيات", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // An extra session counts as paid when any non-cancelled student payment carries a
                // groupId equal to the session's parentId.
                if (session["learningModule"] == "extra-sessions" && store.GetRecords("student-payments")
                        .Any(item => item["groupId"] == session["parentId"] && !item["status"].Contains("ملغ")))
                {
                    OnlineMessageBox.Show(owner, "لا يمكن حذف حصة إضافية مدفوعة.", "حذف الحصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (OnlineMessageBox.Show(owner, "هل تريد حذف الحصة وسجلات حضورها؟", "حذف الحصة",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Removes the session from its source store, then every attendance row that points
                // to it in the module's attendance store.
                store.SetRecords(session["sourceKey"], store.GetRecords(session["sourceKey"]).Where(item => item.Id != session.Id));
                string attendanceKey = AttendanceKey(session);
                store.SetRecords(attendanceKey, store.GetRecords(attendanceKey).Where(item => item["sessionId"] != session.Id.ToString()));
                audit("حذف حصة", session["group"] + " • " + session["date"]);
                reload();
                refresh();
            })
        ]);
        root.Children.Add(WorkspaceUi.Card(sessionActions, new Thickness(0, 0, 0, 4)));
        // Drags the boundary between the session and attendance rows, resizing both neighbouring
        // rows.
        GridSplitter splitter = new()
        {
            Height = 7,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = WorkspaceUi.BrushOf("#FFD4DCE0"),
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        };
        Grid.SetRow(splitter, 1);
        root.Children.Add(splitter);
        Grid attendanceActions = WorkspaceUi.WithActionRail(attendance,
        [
            ("✓ حاضر", "#FF4D9D78", (_, _) => { if (attendance.SelectedItem is DataRecord row) saveAttendance(row, "حاضر", "إثبات حضور"); }),
            ("× غائب", "#FFD9534F", (_, _) => { if (attendance.SelectedItem is DataRecord row) saveAttendance(row, "غائب", "إثبات غياب"); }),
            ("✎ ملاحظة", "#FF4A72A8", (_, _) =>
            {
                if (!allowIfEditable(out DataRecord? session) || session is null || attendance.SelectedItem is not DataRecord row)
                {
                    return;
                }
                ModuleDefinition noteModule = WorkspaceUi.SubModule("reception-attendance-note", "ملاحظة الحضور", module.Color,
                    new FieldDefinition("note", "الملاحظة", "multiline"), new FieldDefinition("reminder", "التذكير"));
                DataRecord clone = row.Clone();
                RecordDialog dialog = new(owner, noteModule, clone, false, store);
                if (!dialog.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                row["note"] = dialog.Record["note"];
                row["reminder"] = dialog.Record["reminder"];
                saveAttendance(row, row["presence"], "ملاحظة حضور");
            }),
            ("⚑ تذكير", "#FFB07345", (_, _) =>
            {
                if (attendance.SelectedItem is not DataRecord row)
                {
                    return;
                }
                row["reminder"] = row["reminder"].Contains("مفعل") ? "" : "مفعل";
                saveAttendance(row, row["presence"], "تذكير حضور");
            }),
            ("× حذف القيد", "#FF777C82", (_, _) =>
            {
                if (!allowIfEditable(out DataRecord? session) || session is null || attendance.SelectedItem is not DataRecord row)
                {
                    return;
                }
                string key = AttendanceKey(session);
                store.SetRecords(key, store.GetRecords(key).Where(item => item.Id != row.Id));
                audit("حذف قيد حضور", row["student"] + " • " + session["group"]);
                loadAttendance();
                refresh();
            }),
            ("▣ طباعة الحضور", "#FF59636F", (_, _) =>
            {
                if (sessions.SelectedItem is DataRecord session)
                {
                    WorkspaceUi.PrintRecords(owner, "قائمة الحضور — " + session["group"] + " — " + session["date"],
                        AttendanceModule(module.Color), attendanceRows);
                }
            })
        ]);
        Grid.SetRow(attendanceActions, 2);
        root.Children.Add(WorkspaceUi.Card(attendanceActions, new Thickness(0, 4, 0, 0)));
        // Attached after the grids are built, so every later session selection reloads the
        // attendance rows.
        sessions.SelectionChanged += (_, _) => loadAttendance();
        return root;
    }

    /// <summary>
    /// Student-state tab: the timeline from BuildStudentTimeline in a grid, with actions to print
    /// all of it or only the selected row.
    /// </summary>
    private static UIElement StudentTimeline(Window owner, DataStore store, DataRecord? student, ModuleDefinition module)
    {
        if (student is null)
        {
            return EmptyStudent();
        }
        IReadOnlyList<DataRecord> rows = BuildStudentTimeline(store, student);
        Grid root = new() { Margin = new Thickness(8) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(WorkspaceUi.Card(WorkspaceUi.Label($"الحالة الزمنية للتلميذ: {WorkspaceUi.Display(student)} • {rows.Count} حركة مرتبطة",
            18, FontWeights.SemiBold, WorkspaceUi.BrushOf(module.Color)), new Thickness(0, 0, 0, 6)));
        DataGrid grid = WorkspaceUi.DataGridFor(TimelineModule(module.Color), rows);
        Grid actions = WorkspaceUi.WithActionRail(grid, (
        [
            ("▣ طباعة الحالة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, "حالة التلميذ — " + WorkspaceUi.Display(student),
                TimelineModule(module.Color), rows)),
            ("▣ طباعة المحدد", "#FF4A72A8", (_, _) =>
            {
                if (grid.SelectedItem is DataRecord row)
                {
                    WorkspaceUi.PrintRecords(owner, "حركة ملف — " + WorkspaceUi.Display(student), TimelineModule(module.Color), new[] { row });
                }
            })
        ]));
        Grid.SetRow(actions, 1);
        root.Children.Add(actions);
        return root;
    }

    /// <summary>
    /// Next-unpaid tab, a general list that does not depend on the selected student.
    /// </summary>
    private static UIElement NextUnpaid(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit,
        Action refresh)
    {
        Grid root = new() { Margin = new Thickness(8) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(66) });
        root.RowDefinitions.Add(new RowDefinition());
        ObservableCollection<DataRecord> rows = new(BuildNextUnpaid(store));
        // Remaining total of the rows at build time. reload does not recompute it; the refresh
        // after a payment rebuilds the tab and therefore the header.
        decimal outstandingTotal = rows.Sum(item => FinancialWorkflow.Number(item["amount"]));
        root.Children.Add(WorkspaceUi.Card(
            WorkspaceUi.Label($"قائمة عامة مستقلة عن التلميذ المحدد • {rows.Count} استحقاق • الباقي {outstandingTotal:N2} دج", 17, FontWeights.SemiBold,
                WorkspaceUi.BrushOf(module.Color)), new Thickness(0, 0, 0, 6)));
        DataGrid grid = WorkspaceUi.DataGridFor(LateModule(module.Color), rows);
        void reload()
        {
            rows.Clear();
            foreach (DataRecord item in BuildNextUnpaid(store))
            {
                rows.Add(item);
            }
        }
        // Pays the selected rotation due. LatePaymentWorkflow prepares a request naming the
        // student, target group, period and outstanding amount, and the payment window opens with
        // those values filled in.
        void payRotation()
        {
            if (grid.SelectedItem is not DataRecord rotationDue)
            {
                return;
            }
            // A false result or a null request shows the workflow's error text and stops before
            // any window opens.
            if (!LatePaymentWorkflow.TryPrepareStandard(store, "rotations", null, rotationDue, out LatePaymentRequest? paymentRequest, out string paymentError) || paymentRequest is null)
            {
                OnlineMessageBox.Show(owner, paymentError, "تسديد الجولة التالية", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            StudentPaymentWindow payment = new(owner, store, paymentRequest.Student, "تسديد من الاستقبال",
                paymentRequest.Target.Id, paymentRequest.PeriodKey, paymentRequest.SourceReference, paymentRequest.Outstanding);
            // Nothing is reconciled unless the dialog was confirmed and it created at least one
            // payment.
            if (!payment.ShowDialog().GetValueOrDefault() || payment.CreatedPayments.Count == 0)
            {
                return;
            }
            // Reconcile applies the created payments to the late row and returns the amount still
            // owed. The audit detail shows it with at most two decimals.
            decimal remaining = LatePaymentWorkflow.Reconcile(store, "late:rotations", rotationDue, paymentRequest, payment.CreatedPayments);
            audit("تسديد جولة من الاستقبال", $"{WorkspaceUi.Display(paymentRequest.Student)} • {paymentRequest.PeriodKey} • الباقي {remaining:0.##}");
            // The receipt is printed when the user asked for it or when the current user has the
            // "mandatory-receipt-print" extra assigned. The same rule is used in ShowPayment.
            if (payment.PrintRequested || PermissionRuntime.HasAssignedExtra("mandatory-receipt-print"))
            {
                WorkspaceUi.PrintRecords(owner, "وصل دفع التلميذ", PaymentModule(module.Color), payment.CreatedPayments);
            }
            LogVisit(store, paymentRequest.Student, paymentRequest.Target, "تم دفع جولة من الاستقبال", paymentRequest.SourceReference);
            reload();
            refresh();
        }
        Grid actions = WorkspaceUi.WithActionRail(grid, (
        [
            ("$ تسديد مباشرة", "#FF4D9D78", (_, _) => payRotation()),
            ("⚑ تسجيل متابعة", "#FFB07345", (_, _) =>
            {
                if (grid.SelectedItem is not DataRecord reminderSource)
                {
                    return;
                }
                ObservableCollection<DataRecord> reminders = store.GetRecords("payment-reminders");
                DataRecord reminder = new();
                // The code is a timestamp to the millisecond, so two reminders created in the same
                // millisecond would share a code.
                reminder["code"] = $"REM-{DateTime.Now:yyyyMMddHHmmssfff}";
                reminder["date"] = ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                reminder["student"] = reminderSource["student"];
                reminder["studentId"] = reminderSource["studentId"];
                reminder["group"] = reminderSource["group"];
                reminder["amount"] = reminderSource["amount"];
                reminder["status"] = "بانتظار المتابعة";
                reminder["note"] = reminderSource["periodLabel"];
                reminders.Insert(0, reminder);
                store.SetRecords("payment-reminders", reminders);
                audit("متابعة تأخر من الاستقبال", reminderSource["student"] + " • " + reminderSource["periodLabel"]);
            }),
            ("▣ طباعة القائمة", "#FF4A72A8", (_, _) => WorkspaceUi.PrintRecords(owner, "الجولات التالية غير المدفوعة", LateModule(module.Color), rows)),
            ("ⓘ شرح القائمة", "#FF59636F", (_, _) => OnlineMessageBox.Show(owner,
                "هذه قائمة عامة كما في بوابة الاستقبال الأصلية، وليست أفواج التلميذ المحدد. كل سطر استحقاق فعلي في جولة، وزر التسديد يفتح الدفع على التلميذ والفوج والجولة دون إدخالها يدوياً.",
                "الجولات التالية غير المدفوعة", MessageBoxButton.OK, MessageBoxImage.Information))
        ]));
        Grid.SetRow(actions, 1);
        root.Children.Add(actions);
        return root;
    }

    /// <summary>
    /// Registration flow: pick or create a student, optionally pick an open group, create the
    /// registration with its fee, then offer printing, a subscription payment and attendance for
    /// today's session. It returns the student whenever one was chosen or created, even if a later
    /// step stopped; it returns null only when the first choice was cancelled.
    /// </summary>
    private static DataRecord? RegisterStudent(Window owner, DataStore store, ModuleDefinition receptionModule,
        Action<string, string> audit, string currentUser)
    {
        // Yes selects an existing file, No creates a new one, and Cancel aborts with null.
        MessageBoxResult exists = OnlineMessageBox.Show(owner,
            "هل التلميذ موجود مسبقاً في قاعدة البيانات؟\nنعم: اختيار ملف موجود\nلا: إنشاء ملف تلميذ جديد",
            "الاستقبال — تسجيل تلميذ", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (exists == MessageBoxResult.Cancel)
        {
            return null;
        }
        DataRecord? student;
        if (exists == MessageBoxResult.Yes)
        {
            // Existing students with the struck-off marker in their status are not offered.
            student = WorkspaceUi.ChooseRecord(owner, "اختيار التلميذ الموجود", store.GetRecords("students")
                .Where(item => !item["status"].Contains("مشطوب", StringComparison.OrdinalIgnoreCase))
                .Select(item => ("تلميذ", item)));
            if (student is null)
            {
                return null;
            }
        }
        else
        {
            // The new file starts with the reference day as registration date and an active
            // status. The dialog's true flag is passed for a new record, while the edit path in
            // Create passes false.
            DataRecord draft = new() { ["registrationDate"] = ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["status"] = "نشط" };
            RecordDialog dialog = new(owner, ModuleCatalog.Find("students"), draft, true, store);
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return null;
            }
            ObservableCollection<DataRecord> students = store.GetRecords("students");
            // The new student goes to the top of the students collection before the whole
            // collection is persisted.
            students.Insert(0, dialog.Record);
            store.SetRecords("students", students);
            student = dialog.Record;
            audit("إنشاء تلميذ من الاستقبال", WorkspaceUi.Display(student));
        }
        // Open groups from rotations, monthly groups and formations only, as (label, record,
        // module) triples so the chosen record's module can be found again.
        List<(string label, DataRecord group, string source)> candidates = new();
        candidates.AddRange(store.GetRecords("rotations").Where(IsOpenLearning).Select(item => ("فوج بالجولات", item, "rotations")));
        candidates.AddRange(store.GetRecords("monthly-groups").Where(IsOpenLearning).Select(item => ("فوج شهري", item, "monthly-groups")));
        candidates.AddRange(store.GetRecords("formations").Where(IsOpenLearning).Select(item => ("دورة تدريبية", item, "formations")));
        DataRecord? target = WorkspaceUi.ChooseRecord(owner, "اختيار الفوج أو الدورة", candidates.Select(item => (item.label, item.group)));
        // Skipping the group choice still logs a reception visit and returns the student without
        // any registration.
        if (target is null)
        {
            LogVisit(store, student, null, "تم إنشاء/اختيار الملف دون فوج", currentUser);
            return student;
        }
        string source = candidates.First(item => item.group.Id == target.Id).source;
        // An existing "student-group" link to the same record stops the flow with a notice, so no
        // second relation or fee is created.
        if (store.GetRelated(student.Id, "student-group", source).Any(item => item.Id == target.Id))
        {
            OnlineMessageBox.Show(owner, "التلميذ منضم بالفعل إلى هذا الفوج/الدورة؛ لم تُنشأ علاقة مكررة.", "التسجيل", MessageBoxButton.OK, MessageBoxImage.Information);
            return student;
        }
        // The fee comes from the local "registrationFee" setting, with the text "500" as fallback,
        // parsed by FinancialWorkflow.Number. The registration is dated on the reference day and
        // credited to currentUser.
        RegistrationWorkflowResult? registration = RegistrationWorkflow.Create(
            store, student, target, source,
            FinancialWorkflow.Number(LocalSettings.Get("registrationFee", "500")), 0,
            ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), currentUser, "بوابة الاستقبال");
        // A null result means no registration was made. The message points to the fee and the
        // local cashbox, and the student is still returned so the selector can show the file.
        if (registration is null)
        {
            OnlineMessageBox.Show(owner, "تعذر إنشاء التسجيل: تحقق من رسوم التسجيل والصندوق المحلي.", "التسجيل", MessageBoxButton.OK, MessageBoxImage.Warning);
            return student;
        }
        DataRecord registrationRow = registration.Registration;
        audit("تسجيل تلميذ ودفع رسوم التسجيل من الاستقبال", $"{WorkspaceUi.Display(student)} ← {WorkspaceUi.Display(target)} • {registration.NetAmount:0.##}");
        LogVisit(store, student, target, "تم التسجيل", currentUser);
        if (OnlineMessageBox.Show(owner, "هل تريد طباعة استمارة التسجيل؟", "التسجيل",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            WorkspaceUi.PrintRecords(owner, "استمارة التسجيل", ModuleCatalog.Find("registrations"), new[] { registrationRow });
        }
        // The optional subscription payment opens with the chosen group as the preferred target.
        if (OnlineMessageBox.Show(owner, "تم دفع رسوم التسجيل. هل تريد فتح نافذة دفع اشتراك الفوج الآن؟", "التسجيل والدفع",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            ShowPayment(owner, store, student, receptionModule, audit, "دفع اشتراك الفوج بعد التسجيل من الاستقبال", target.Id);
        }
        // Looks for a session of the chosen group on the reference day, matching parentId and the
        // date as exact text.
        DataRecord? firstSession = store.GetRecords("sessions:" + source)
            .FirstOrDefault(item => item["parentId"] == target.Id.ToString(CultureInfo.InvariantCulture) &&
                                    item["date"] == ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (firstSession is not null && OnlineMessageBox.Show(owner, "يوجد لهذا الفوج حصة في تاريخ المتابعة. هل التلميذ حاضر؟", "حضور التلميذ الجديد",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // A clone tagged with sourceKey and learningModule, as BuildPendingSessions does, so
            // AddAttendance can derive the attendance store.
            DataRecord session = firstSession.Clone();
            session["sourceKey"] = "sessions:" + source;
            session["learningModule"] = source;
            AddAttendance(store, session, student, "حاضر", "حضور يوم التسجيل");
            audit("حضور يوم التسجيل", WorkspaceUi.Display(student) + " • " + WorkspaceUi.Display(target));
        }
        return student;
    }

    /// <summary>
    /// Opens the payment window and returns the payments it created. An empty array means it was
    /// cancelled or created nothing, and in that case nothing is audited, printed or logged.
    /// </summary>
    private static IReadOnlyList<DataRecord> ShowPayment(Window owner, DataStore store, DataRecord student,
        ModuleDefinition module, Action<string, string> audit, string source, long preferredGroupId = 0)
    {
        StudentPaymentWindow window = new(owner, store, student, source, preferredGroupId);
        if (!window.ShowDialog().GetValueOrDefault() || window.CreatedPayments.Count == 0)
        {
            return Array.Empty<DataRecord>();
        }
        audit("دفع من الاستقبال", $"{WorkspaceUi.Display(student)} • {window.CreatedPayments.Count} وصل");
        if (window.PrintRequested || PermissionRuntime.HasAssignedExtra("mandatory-receipt-print"))
        {
            WorkspaceUi.PrintRecords(owner, "وصل دفع التلميذ", PaymentModule(module.Color), window.CreatedPayments);
        }
        // The visit is linked to the group of the first created payment. ResolvePaymentGroup gives
        // null when that payment's groupId is not an integer or matches no record.
        LogVisit(store, student, ResolvePaymentGroup(store, window.CreatedPayments.First()), "تم الدفع", source);
        return window.CreatedPayments;
    }

    /// <summary>
    /// Marks the student present in a session of one of their linked groups on the reference day.
    /// With no such session it reports this and stops; with exactly one it is used without asking.
    /// </summary>
    private static void MarkPresentToday(Window owner, DataStore store, DataRecord student,
        Action<string, string> audit, bool makeup)
    {
        string reference = ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // (module, group Id) pairs from the student's "student-group" relations in all four
        // modules.
        List<(string key, long groupId)> linked = LearningModules.SelectMany(key => store.GetRelated(student.Id, "student-group", key)
            .Select(group => (key, group.Id))).ToList();
        List<(string label, DataRecord session)> candidates = new();
        foreach ((string key, long groupId) in linked)
        {
            // Sessions are matched by parentId text and exact date text, and each clone is tagged
            // with its source so AttendanceKey and ResolveParent work on it.
            foreach (DataRecord session in store.GetRecords("sessions:" + key)
                         .Where(item => item["parentId"] == groupId.ToString() && item["date"] == reference))
            {
                DataRecord row = session.Clone();
                row["sourceKey"] = "sessions:" + key;
                row["learningModule"] = key;
                candidates.Add((LearningLabel(key), row));
            }
        }
        if (candidates.Count == 0)
        {
            OnlineMessageBox.Show(owner, "لا توجد حصة مرتبطة بالتلميذ في تاريخ المتابعة.", "الحضور", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DataRecord? selected = candidates.Count == 1
            ? candidates[0].session
            : WorkspaceUi.ChooseRecord(owner, "اختيار حصة اليوم", candidates);
        if (selected is null)
        {
            return;
        }
        AddAttendance(store, selected, student, "حاضر", makeup ? "حصة تعويضية" : "إثبات من الاستقبال");
        audit(makeup ? "حضور تعويضي" : "إثبات حضور من الاستقبال", $"{WorkspaceUi.Display(student)} • {selected["group"]} • {selected["date"]}");
        // The visit is linked to the session's parent group; when that cannot be resolved, the
        // group is null.
        LogVisit(store, student, ResolveParent(store, selected), "تم إثبات الحضور", selected["group"]);
    }

    /// <summary>
    /// Make-up attendance from the dashboard: offers every unlocked session on the reference day in
    /// all modules, not only the student's groups.
    /// </summary>
    private static void AddMakeupAttendance(Window owner, DataStore store, DataRecord student, Action<string, string> audit)
    {
        string reference = ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        List<(string label, DataRecord session)> candidates = new();
        foreach (string key in LearningModules)
        {
            foreach (DataRecord session in store.GetRecords("sessions:" + key)
                         .Where(item => item["date"] == reference && !IsLocked(item)))
            {
                DataRecord row = session.Clone();
                row["sourceKey"] = "sessions:" + key;
                row["learningModule"] = key;
                candidates.Add((LearningLabel(key), row));
            }
        }
        DataRecord? selected = WorkspaceUi.ChooseRecord(owner, "اختيار الحصة التعويضية", candidates);
        if (selected is null)
        {
            return;
        }
        AddAttendance(store, selected, student, "حاضر", "حصة تعويضية من الاستقبال");
        audit("إضافة تلميذ لحصة تعويضية", WorkspaceUi.Display(student) + " • " + selected["group"]);
    }

    /// <summary>
    /// Upsert keyed by (sessionId, studentId): an existing row is overwritten, otherwise a new one
    /// is inserted at the top with code "ATT-sessionId-studentId", for example "ATT-12-34". Both
    /// relations are added on every call.
    /// </summary>
    private static void AddAttendance(DataStore store, DataRecord session, DataRecord student, string presence, string note)
    {
        string key = AttendanceKey(session);
        ObservableCollection<DataRecord> rows = store.GetRecords(key);
        DataRecord? row = rows.FirstOrDefault(item => item["sessionId"] == session.Id.ToString(CultureInfo.InvariantCulture) &&
                                                      item["studentId"] == student.Id.ToString(CultureInfo.InvariantCulture));
        if (row is null)
        {
            row = new DataRecord { ["code"] = $"ATT-{session.Id}-{student.Id}" };
            rows.Insert(0, row);
        }
        // parentId is taken from the session, so the session passed in must carry the group's Id
        // there.
        row["parentId"] = session["parentId"];
        row["sessionId"] = session.Id.ToString(CultureInfo.InvariantCulture);
        row["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture);
        row["date"] = session["date"];
        row["student"] = WorkspaceUi.Display(student);
        row["group"] = session["group"];
        row["presence"] = presence;
        row["note"] = note;
        store.SetRecords(key, rows);
        store.AddRelation(student.Id, row.Id, "student-attendance", 0, presence, note);
        store.AddRelation(session.Id, row.Id, "session-attendance", 0, presence, note);
    }

    /// <summary>
    /// Creates a blank attendance row for each student related to the session's parent group who
    /// has none for this session. It does nothing when the parent group cannot be resolved.
    /// </summary>
    private static void EnsureAttendanceRows(DataStore store, DataRecord session)
    {
        DataRecord? parent = ResolveParent(store, session);
        if (parent is null)
        {
            return;
        }
        HashSet<string> existing = store.GetRecords(AttendanceKey(session)).Where(item => item["sessionId"] == session.Id.ToString(CultureInfo.InvariantCulture))
            .Select(item => item["studentId"]).ToHashSet();
        foreach (DataRecord student in store.GetRelated(parent.Id, "student-group", "students", false))
        {
            if (!existing.Contains(student.Id.ToString(CultureInfo.InvariantCulture)))
            {
                AddAttendance(store, session, student, "", "");
            }
        }
    }

    private static void CreateStudentExit(Window owner, DataStore store, DataRecord student, Action<string, string> audit)
    {
        // Dialog layout for the exit permit, built each time with the class accent colour; the
        // same definition is reused for printing below.
        ModuleDefinition module = WorkspaceUi.SubModule("student-exits", "إذن خروج تلميذ", Color,
            new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("time", "الوقت"),
            new FieldDefinition("student", "التلميذ"), new FieldDefinition("recipient", "المستلم"),
            new FieldDefinition("reason", "السبب"), new FieldDefinition("status", "الحالة"), new FieldDefinition("note", "ملاحظات", "multiline"));
        // The draft is prefilled with a timestamp code, the reference day, the current time, the
        // student and an authorised status; the user can edit these in the dialog.
        DataRecord draft = new()
        {
            ["code"] = $"EXIT-{DateTime.Now:yyyyMMddHHmmssfff}",
            ["date"] = ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["time"] = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture),
            ["student"] = WorkspaceUi.Display(student),
            ["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture),
            ["status"] = "مصرح"
        };
        RecordDialog dialog = new(owner, module, draft, true, store);
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }
        // studentId is not one of the dialog fields, so it is set again on the returned record
        // before saving.
        dialog.Record["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture);
        ObservableCollection<DataRecord> rows = store.GetRecords("student-exits");
        rows.Insert(0, dialog.Record);
        store.SetRecords("student-exits", rows);
        // The relation stores the permit's status and reason as its two text values.
        store.AddRelation(student.Id, dialog.Record.Id, "student-exit", 0, dialog.Record["status"], dialog.Record["reason"]);
        audit("إذن خروج من الاستقبال", WorkspaceUi.Display(student));
        LogVisit(store, student, null, "إذن خروج", dialog.Record["reason"]);
        // The permit is printed as soon as it is saved, without asking.
        WorkspaceUi.PrintRecords(owner, "إذن خروج تلميذ", module, new[] { dialog.Record });
    }

    /// <summary>
    /// Collects the programme rows of every group linked to the student across the four modules,
    /// each tagged with its module label, and prints them as a timetable.
    /// </summary>
    private static void PrintStudentSchedule(Window owner, DataStore store, DataRecord student, ModuleDefinition module)
    {
        List<DataRecord> schedule = new();
        foreach (string key in LearningModules)
        {
            foreach (DataRecord group in store.GetRelated(student.Id, "student-group", key))
            {
                foreach (DataRecord item in store.GetRecords("programmes:" + key).Where(item => item["parentId"] == group.Id.ToString()))
                {
                    DataRecord row = item.Clone();
                    row["kind"] = LearningLabel(key);
                    schedule.Add(row);
                }
            }
        }
        ModuleDefinition printModule = WorkspaceUi.SubModule("reception-student-schedule", "توقيت التلميذ", module.Color,
            new FieldDefinition("kind", "النوع"), new FieldDefinition("group", "الفوج/الدورة"), new FieldDefinition("day", "اليوم"),
            new FieldDefinition("time", "الوقت"), new FieldDefinition("duration", "المدة"), new FieldDefinition("teacher", "الأستاذ"),
            new FieldDefinition("room", "القاعة"));
        WorkspaceUi.PrintRecords(owner, "جدول توقيت — " + WorkspaceUi.Display(student), printModule, schedule);
    }

    /// <summary>
    /// Lets the user pick one of the student's receipts (matched by Id or name, newest first) and
    /// prints it again; cancelling the choice prints nothing.
    /// </summary>
    private static void ReprintPayment(Window owner, DataStore store, DataRecord student, ModuleDefinition module)
    {
        DataRecord? payment = WorkspaceUi.ChooseRecord(owner, "اختيار الوصل لإعادة الطباعة",
            StudentPayments(store, student).Select(item => ("وصل دفع", item)));
        if (payment is not null)
        {
            WorkspaceUi.PrintRecords(owner, "إعادة طباعة وصل دفع", PaymentModule(module.Color), new[] { payment });
        }
    }

    /// <summary>
    /// Daily financial journal for the reference day. It refuses to print while any pending session
    /// is dated before that day; pending sessions on the day itself do not block it.
    /// </summary>
    private static void PrintDailyJournal(Window owner, DataStore store, ModuleDefinition module, string currentUser)
    {
        DateTime reference = ReferenceDate(store);
        List<DataRecord> unresolved = BuildPendingSessions(store).Where(item => Date(item["date"]) < reference).ToList();
        if (unresolved.Count > 0)
        {
            OnlineMessageBox.Show(owner, $"لا يمكن إقفال اليومية: توجد {unresolved.Count} حصة أقدم من {reference:yyyy-MM-dd} لم تُصدّق بعد.\nصدّقها أو ألغها من لوحة تصديق الحصص أولاً.",
                "اليومية المالية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string day = reference.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        List<DataRecord> rows = new();
        // Projects each record dated exactly on the day into a journal row. The caller names the
        // fields that supply the person, amount and reference, because the source stores use
        // different field names.
        void append(string storage, string type, string nameKey, string amountKey, string referenceKey)
        {
            foreach (DataRecord item in store.GetRecords(storage).Where(item => item["date"] == day))
            {
                DataRecord row = new() { Id = item.Id };
                row["date"] = day;
                row["type"] = type;
                row["name"] = item[nameKey];
                row["amount"] = item[amountKey];
                row["reference"] = item[referenceKey];
                // The responsible person is the record's collectedBy field, or currentUser when it
                // is blank.
                row["responsible"] = string.IsNullOrWhiteSpace(item["collectedBy"]) ? currentUser : item["collectedBy"];
                row["status"] = item["status"];
                rows.Add(row);
            }
        }
        append("student-payments", "دفع تلميذ", "student", "amount", "receipt");
        append("vouchers", "وصل/لأجل", "beneficiary", "amount", "number");
        append("registrations", "تسجيل", "student", "amount", "number");
        append("student-exits", "خروج", "student", "", "code");
        ModuleDefinition journalModule = WorkspaceUi.SubModule("reception-daily-journal", "اليومية المالية", module.Color,
            new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("type", "العملية"), new FieldDefinition("name", "صاحب العملية"),
            new FieldDefinition("amount", "المبلغ", "number"), new FieldDefinition("reference", "المرجع"), new FieldDefinition("responsible", "المسؤول"),
            new FieldDefinition("status", "الحالة"));
        // The title total sums every row whose status lacks the cancelled marker, so cancelled
        // receipts are listed but not added.
        decimal total = rows.Where(item => !item["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase))
            .Sum(item => FinancialWorkflow.Number(item["amount"]));
        WorkspaceUi.PrintRecords(owner, $"اليومية المالية — {day} — الإجمالي {total:N2} دج", journalModule, rows);
    }

    /// <summary>
    /// Appends a visit record to the "reception" store at the top, stamped with the reference day
    /// and the current time, and relates it to the student. A null group gives an empty groupId.
    /// </summary>
    private static void LogVisit(DataStore store, DataRecord student, DataRecord? group, string status, string note)
    {
        ObservableCollection<DataRecord> rows = store.GetRecords("reception");
        DataRecord row = new()
        {
            ["code"] = $"REC-{DateTime.Now:yyyyMMddHHmmssfff}",
            ["student"] = WorkspaceUi.Display(student),
            ["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture),
            ["group"] = WorkspaceUi.Display(group),
            ["groupId"] = group?.Id.ToString(CultureInfo.InvariantCulture) ?? "",
            ["date"] = ReferenceDate(store).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["time"] = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture),
            ["status"] = status,
            ["note"] = note
        };
        rows.Insert(0, row);
        store.SetRecords("reception", rows);
        store.AddRelation(student.Id, row.Id, "student-reception", 0, status, note);
    }

    /// <summary>
    /// The student's payments, matched by studentId or by a case-insensitive match of the display
    /// name, newest first and by descending Id within a day.
    /// </summary>
    private static IReadOnlyList<DataRecord> StudentPayments(DataStore store, DataRecord student) =>
        store.GetRecords("student-payments")
            .Where(item => item["studentId"] == student.Id.ToString(CultureInfo.InvariantCulture) ||
                           item["student"].Equals(WorkspaceUi.Display(student), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => Date(item["date"])).ThenByDescending(item => item.Id).ToList();

    /// <summary>
    /// Finds a payment's group by searching the four learning-module stores for its groupId. It
    /// returns null when groupId is not an integer or nothing matches, and takes the first match in
    /// module order.
    /// </summary>
    private static DataRecord? ResolvePaymentGroup(DataStore store, DataRecord payment)
    {
        if (!long.TryParse(payment["groupId"], out long id))
        {
            return null;
        }
        return LearningModules.SelectMany(store.GetRecords).FirstOrDefault(item => item.Id == id);
    }

    /// <summary>
    /// Finds the group record of a session: learningModule names the store, or else sourceKey with
    /// its "sessions:" prefix removed, so "sessions:formations" gives "formations". Returns null
    /// when parentId is not an integer.
    /// </summary>
    private static DataRecord? ResolveParent(DataStore store, DataRecord session)
    {
        if (!long.TryParse(session["parentId"], out long id))
        {
            return null;
        }
        string module = string.IsNullOrWhiteSpace(session["learningModule"])
            ? session["sourceKey"].Replace("sessions:", "", StringComparison.OrdinalIgnoreCase)
            : session["learningModule"];
        return store.GetRecords(module).FirstOrDefault(item => item.Id == id);
    }

    /// <summary>
    /// Applies the same change to the stored session and to the grid clone passed in, then persists
    /// the source collection. If the stored row is gone, neither is changed.
    /// </summary>
    private static void PersistSession(DataStore store, DataRecord session, Action<DataRecord> update)
    {
        ObservableCollection<DataRecord> rows = store.GetRecords(session["sourceKey"]);
        DataRecord? row = rows.FirstOrDefault(item => item.Id == session.Id);
        if (row is null)
        {
            return;
        }
        update(row);
        update(session);
        store.SetRecords(session["sourceKey"], rows);
    }

    /// <summary>
    /// Derives the attendance store the same way ResolveParent derives the group store; for
    /// example, sourceKey "sessions:rotations" gives "attendance:rotations".
    /// </summary>
    private static string AttendanceKey(DataRecord session)
    {
        string module = session["learningModule"];
        if (string.IsNullOrWhiteSpace(module))
        {
            module = session["sourceKey"].Replace("sessions:", "", StringComparison.OrdinalIgnoreCase);
        }
        return "attendance:" + module;
    }

    /// <summary>
    /// A group or course is open when its status contains none of the closed, cancelled or stopped
    /// markers; only open ones are offered at registration.
    /// </summary>
    private static bool IsOpenLearning(DataRecord item) =>
        !item["status"].Contains("مغلق", StringComparison.OrdinalIgnoreCase) &&
        !item["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase) &&
        !item["status"].Contains("متوقف", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A session counts as locked when its status contains any of three markers. The validate
    /// action writes a status that contains two of them.
    /// </summary>
    private static bool IsLocked(DataRecord item) =>
        item["status"].Contains("مصد", StringComparison.OrdinalIgnoreCase) ||
        item["status"].Contains("مقفل", StringComparison.OrdinalIgnoreCase) ||
        item["status"].Contains("معتمد", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cancelled by substring, the same marker used to skip cancelled payments and journal rows.
    /// </summary>
    private static bool IsCancelled(DataRecord item) => item["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses invariant dates and keeps the day only. Unparsable or empty text becomes
    /// DateTime.MinValue, which sorts first and passes every "on or before" test.
    /// </summary>
    private static DateTime Date(string text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value) ? value.Date : DateTime.MinValue;

    /// <summary>
    /// Display label of a module key; an unknown key is returned unchanged.
    /// </summary>
    private static string LearningLabel(string key) => key switch
    {
        "rotations" => "فوج بالجولات",
        "monthly-groups" => "فوج شهري",
        "formations" => "دورة تدريبية",
        "extra-sessions" => "حصة إضافية",
        _ => key
    };

    /// <summary>
    /// Fixed-size card (205 by 106) with a title, a large value in the given colour and a small
    /// note line.
    /// </summary>
    private static Border MetricCard(string title, string value, string note, string color)
    {
        StackPanel panel = new() { Width = 205, Height = 106 };
        panel.Children.Add(WorkspaceUi.Label(title, 12, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF65727A")));
        panel.Children.Add(WorkspaceUi.Label(value, 27, FontWeights.Bold, WorkspaceUi.BrushOf(color)));
        panel.Children.Add(WorkspaceUi.Label(note, 11, foreground: WorkspaceUi.BrushOf("#FF65727A")));
        return WorkspaceUi.Card(panel, new Thickness(4));
    }

    /// <summary>
    /// Percentage card: the number as text plus a progress bar on a 0 to 100 scale in the same
    /// colour.
    /// </summary>
    private static Border GaugeCard(string title, int percent, string color)
    {
        StackPanel panel = new() { Width = 170, Height = 106 };
        panel.Children.Add(WorkspaceUi.Label(title, 12, FontWeights.SemiBold));
        panel.Children.Add(WorkspaceUi.Label($"{percent}%", 25, FontWeights.Bold, WorkspaceUi.BrushOf(color)));
        ProgressBar bar = new() { Minimum = 0, Maximum = 100, Value = percent, Height = 10, Margin = new Thickness(0, 8, 0, 0), Foreground = WorkspaceUi.BrushOf(color) };
        panel.Children.Add(bar);
        return WorkspaceUi.Card(panel, new Thickness(4));
    }

    /// <summary>
    /// Placeholder returned by the student-bound tabs when nothing is selected in the search bar.
    /// </summary>
    private static UIElement EmptyStudent()
    {
        StackPanel panel = new() { Margin = new Thickness(35), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(WorkspaceUi.Label("اختر تلميذاً من شريط البحث في الأعلى", 22, FontWeights.SemiBold, WorkspaceUi.BrushOf(Color)));
        panel.Children.Add(WorkspaceUi.Label("ستظهر الدفعات والحالة والإجراءات المرتبطة بملفه تلقائياً.", 14,
            foreground: WorkspaceUi.BrushOf("#FF65727A")));
        return panel;
    }

    /// <summary>
    /// Column layout for payment grids and receipts; it reuses the "student-payments" key with
    /// receipt, cashbox and collector fields.
    /// </summary>
    private static ModuleDefinition PaymentModule(string color) => WorkspaceUi.SubModule("student-payments", "دفعات التلميذ", color,
        new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("student", "التلميذ"), new FieldDefinition("group", "الفوج/الدورة"),
        new FieldDefinition("periodLabel", "الفترة/الجولة"), new FieldDefinition("tariff", "التعريفة", "number"),
        new FieldDefinition("amount", "المدفوع", "number"), new FieldDefinition("remainingAfter", "الباقي", "number"), new FieldDefinition("receipt", "رقم الوصل"),
        new FieldDefinition("cashbox", "الصندوق"), new FieldDefinition("collectorName", "اسم المحصل"), new FieldDefinition("collectorUser", "حساب المحصل"),
        new FieldDefinition("status", "الحالة"));

    /// <summary>
    /// Columns of the pending-session grid; "kind" is the module label added by
    /// BuildPendingSessions.
    /// </summary>
    private static ModuleDefinition SessionModule(string color) => WorkspaceUi.SubModule("reception-sessions", "تصديق الحصص", color,
        new FieldDefinition("kind", "النوع"), new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("time", "الوقت"),
        new FieldDefinition("group", "الفوج/الدورة"), new FieldDefinition("teacher", "الأستاذ"), new FieldDefinition("room", "القاعة"),
        new FieldDefinition("status", "الحالة"));

    /// <summary>
    /// Columns of the attendance grids and of the absence and attendance printouts.
    /// </summary>
    private static ModuleDefinition AttendanceModule(string color) => WorkspaceUi.SubModule("reception-attendance", "حضور الحصة", color,
        new FieldDefinition("student", "التلميذ"), new FieldDefinition("group", "الفوج/الدورة"), new FieldDefinition("date", "التاريخ", "date"),
        new FieldDefinition("presence", "الحضور"), new FieldDefinition("reminder", "التذكير"), new FieldDefinition("note", "الملاحظة"));

    /// <summary>
    /// Columns matching the rows produced by BuildStudentTimeline.
    /// </summary>
    private static ModuleDefinition TimelineModule(string color) => WorkspaceUi.SubModule("reception-student-state", "حالة التلميذ", color,
        new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("type", "العملية"), new FieldDefinition("reference", "المرجع"),
        new FieldDefinition("status", "الحالة"), new FieldDefinition("amount", "المبلغ", "number"), new FieldDefinition("note", "ملاحظات"));

    /// <summary>
    /// Columns for the late-payment rows, shown on the dashboard, in the next-unpaid tab and in the
    /// late-list printout.
    /// </summary>
    private static ModuleDefinition LateModule(string color) => WorkspaceUi.SubModule("reception-next-unpaid", "الجولات التالية غير المدفوعة", color,
        new FieldDefinition("student", "التلميذ"), new FieldDefinition("group", "الفوج"), new FieldDefinition("periodLabel", "الجولة"),
        new FieldDefinition("amount", "الباقي", "number"), new FieldDefinition("status", "الحالة"));
}
