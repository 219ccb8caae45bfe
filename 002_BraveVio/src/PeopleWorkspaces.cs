/*
 * Builds the right-to-left WPF workspaces for students, reception, employees, teachers and badges,
 * each wired to a shared DataStore and an audit callback that takes an action label and a detail
 * text. The student and person hubs share one layout: a master RecordListPanel on top, a row
 * splitter, and a TabControl below. Each tab's content is re-filtered to the selected person by a
 * local RefreshChildren function that runs on selection change and after most actions. Payments,
 * groups, insurance, blacklist, striking-off and archive entries are tied to a student both by a
 * "parentId" field and by store relations. Financial changes are handed to FinancialWorkflow,
 * EmployeePayrollService and TeacherCompensationUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraveVio;

/// <summary>
/// Static factory whose Create methods each return a ready-to-host UIElement; the private helpers
/// build the reception sub-pages and parse amounts or badge colours.
/// </summary>
internal static class PeopleWorkspaces
{
    /// <summary>
    /// Builds the student hub: the student list, a tabbed detail area with a fixed tab order, and
    /// the actions that create or cancel payments, group links, insurance, blacklist, striking-off
    /// and archive records. Many actions jump to a tab by index, so the tab order below must stay
    /// as it is. The returned Grid carries the "add student" header command in its Tag.
    /// </summary>
    internal static UIElement CreateStudents(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        var page = new Grid
        {
            Margin = new Thickness(10),
            FlowDirection = FlowDirection.RightToLeft
        };

        // The 46/54 star heights give the list slightly less than half of the free height; the
        // 7-pixel middle row holds the splitter that lets the user move that boundary.
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46, GridUnitType.Star) });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7) });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54, GridUnitType.Star) });

        // standardActions is false, so the toolbar holds only the actions added further down with
        // AddAction.
        var students = new RecordListPanel(owner, store, module, audit, standardActions: false);
        page.Children.Add(students);

        var vertical = new GridSplitter
        {
            Height = 7,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.BasedOnAlignment,
            Background = WorkspaceUi.BrushOf("#FFD4DCE0")
        };
        Grid.SetRow(vertical, 1);
        page.Children.Add(vertical);

        var tabs = new TabControl
        {
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Thickness(0, 5, 0, 0)
        };
        Grid.SetRow(tabs, 2);
        page.Children.Add(tabs);

        // Column layout for the student's receipts. It is also passed to PrintRecords and
        // ShowStudentPayment, so printed receipts use these same fields.
        var paymentModule = WorkspaceUi.SubModule("student-payments", "دفعة التلميذ", module.Color,
            new FieldDefinition("date", "التاريخ", "date"),
            new FieldDefinition("student", "التلميذ", "text"),
            new FieldDefinition("group", "الفوج/الدورة", "text"),
            new FieldDefinition("periodLabel", "الفترة/الجولة", "text"),
            new FieldDefinition("tariff", "التعريفة", "number"),
            new FieldDefinition("paidBefore", "مدفوع سابقاً", "number"),
            new FieldDefinition("amount", "المبلغ", "number"),
            new FieldDefinition("remainingAfter", "الباقي", "number"),
            new FieldDefinition("kind", "النوع", "text"),
            new FieldDefinition("status", "الحالة", "text"),
            new FieldDefinition("note", "ملاحظات", "text"));
        var payments = WorkspaceUi.DataGridFor(paymentModule);
        var paymentActions = new List<(string Label, string Color, RoutedEventHandler Handler)>
        {
            ("▣ طباعة الوصل", "#FF4D9D78", (_, _) =>
            {
                // Prints only the single selected receipt. With no selection the button does
                // nothing.
                if (payments.SelectedItem is DataRecord receipt)
                    WorkspaceUi.PrintRecords(owner, "وصل دفع التلميذ", paymentModule, [receipt]);
            }),
            ("ⓘ ملاحظة", "#FF777C82", (_, _) =>
            {
                if (payments.SelectedItem is not DataRecord receipt) return;
                // The note is edited on a clone, so cancelling the dialog leaves the receipt
                // untouched. Only the "note" field is then handed to
                // OnlineStudentWorkflow.SetPaymentNote with the current user.
                var editable = receipt.Clone();
                var noteModule = WorkspaceUi.SubModule("student-payment-note", "ملاحظة الوصل", module.Color,
                    new FieldDefinition("note", "الملاحظة", "multiline"));
                if (!new RecordDialog(owner, noteModule, editable, false, store).ShowDialog().GetValueOrDefault()) return;
                OnlineStudentWorkflow.SetPaymentNote(store, receipt, editable["note"], PermissionRuntime.CurrentUser);
                audit("ملاحظة وصل دفع", WorkspaceUi.Display(receipt));
                // Refresh redraws the grid so the changed note shows without reloading the
                // payments list.
                payments.Items.Refresh();
            }),
            ("⇄ تحويل الدفع", "#FF8C5B9E", (_, _) =>
            {
                // A transfer needs both a selected student, used for the audit text and the
                // reload, and a selected receipt.
                if (students.Selected is not DataRecord student || payments.SelectedItem is not DataRecord receipt) return;
                var targets = new List<(string Label, DataRecord Record)>();
                // Candidate targets come from the three group stores, each entry tagged with a
                // type label for the chooser.
                targets.AddRange(store.GetRecords("monthly-groups").Select(record => ("فوج شهري", record)));
                targets.AddRange(store.GetRecords("rotations").Select(record => ("فوج", record)));
                targets.AddRange(store.GetRecords("formations").Select(record => ("دورة", record)));
                // When the receipt's "groupId" parses as a number, the group it already belongs to
                // is removed from the choices. A missing or non-numeric groupId keeps every group
                // in the list.
                if (long.TryParse(receipt["groupId"], out long currentGroupId))
                    targets.RemoveAll(choice => choice.Record.Id == currentGroupId);
                var target = WorkspaceUi.ChooseRecord(owner, "تحويل الدفع إلى فوج/دورة", targets);
                if (target is null) return;
                // The chooser returns only the record, so its store is found again by searching
                // the three keys in order. If two stores held the same Id, the first key in this
                // order would be taken.
                string targetModuleKey = new[] { "monthly-groups", "rotations", "formations" }.First(key =>
                    store.GetRecords(key).Any(record => record.Id == target.Id));
                // When TransferStudentPayment returns false, nothing is audited and the grid is
                // not reloaded.
                if (!FinancialWorkflow.TransferStudentPayment(store, receipt, target, targetModuleKey, "تحويل من ملف التلميذ"))
                    return;
                audit("تحويل دفع تلميذ", $"{WorkspaceUi.Display(student)} ← {WorkspaceUi.Display(target)}");
                // The list is reloaded from the relation rather than refreshed, because the
                // transfer can change which receipts are related.
                payments.ItemsSource = store.GetRelated(student.Id, "student-payment", "student-payments");
            })
        };
        // The cancel-receipt action is added only for administrators or users given the extra
        // "delete-receipt-from-payments" right. It cancels the receipt rather than deleting the
        // record.
        if (PermissionRuntime.IsAdministrator || PermissionRuntime.HasAssignedExtra("delete-receipt-from-payments"))
        {
            paymentActions.Add(("× حذف", "#FFD9534F", (_, _) =>
            {
                if (students.Selected is not DataRecord student || payments.SelectedItem is not DataRecord receipt) return;
                // A receipt whose status already contains "ملغ" is treated as cancelled and is
                // skipped, so a receipt is never cancelled twice.
                if (receipt["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase)) return;
                if (OnlineMessageBox.Show(owner,
                        $"إلغاء وصل الدفع «{WorkspaceUi.Display(receipt)}» وحركته في الصندوق؟",
                        "إلغاء الوصل", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // Cancellation covers both the receipt and its cashbox movement, as the
                // confirmation text says, and is delegated to FinancialWorkflow with a fixed
                // reason.
                FinancialWorkflow.CancelStudentPayment(store, receipt, "إلغاء من ملف التلميذ");
                audit("إلغاء وصل دفع", WorkspaceUi.Display(student));
                payments.ItemsSource = store.GetRelated(student.Id, "student-payment", "student-payments");
            }));
        }
        // WithActionRail places the payment grid next to its buttons; the cancel button is present
        // only when the permission check above passed.
        var paymentsPanel = WorkspaceUi.WithActionRail(payments, paymentActions.ToArray());

        var membershipModule = WorkspaceUi.SubModule("student-memberships", "أفواج التلميذ", module.Color,
            new FieldDefinition("type", "النوع", "text"),
            new FieldDefinition("name", "الفوج/الدورة", "text"),
            new FieldDefinition("teacher", "الأستاذ", "text"),
            new FieldDefinition("duration", "عدد الساعات", "text"),
            new FieldDefinition("status", "الحالة", "text"));
        var memberships = WorkspaceUi.DataGridFor(membershipModule);
        // Courses reuse the membership columns through a record `with` copy that only changes the
        // key and title.
        var courses = WorkspaceUi.DataGridFor(membershipModule with { Key = "student-courses", TitleAr = "دورات التلميذ" });

        var scheduleModule = WorkspaceUi.SubModule("student-schedule", "جدول توقيت التلميذ", module.Color,
            new FieldDefinition("group", "الفوج/الدورة", "text"),
            new FieldDefinition("day", "اليوم", "text"),
            new FieldDefinition("time", "الوقت", "text"),
            new FieldDefinition("duration", "المدة", "text"),
            new FieldDefinition("room", "القاعة", "text"),
            new FieldDefinition("teacher", "الأستاذ", "text"));
        // The schedule keeps one ObservableCollection for its whole life. RefreshChildren clears
        // and refills it, and the print action reads it directly.
        var scheduleRows = new System.Collections.ObjectModel.ObservableCollection<DataRecord>();
        var schedule = WorkspaceUi.DataGridFor(scheduleModule, scheduleRows);

        // The status tab is two labels whose text RefreshChildren rewrites; the placeholder text
        // returns whenever no student is selected.
        var stateTitle = WorkspaceUi.Label("اختر تلميذا لعرض حالته.", 22, FontWeights.SemiBold);
        var stateDetails = WorkspaceUi.Label("");
        var state = new StackPanel { Margin = new Thickness(24) };
        state.Children.Add(stateTitle);
        state.Children.Add(new Separator { Margin = new Thickness(0, 14, 0, 14) });
        state.Children.Add(stateDetails);

        var radiationModule = WorkspaceUi.SubModule("student-radiation", "الشطب", module.Color,
            new FieldDefinition("date", "التاريخ", "date"),
            new FieldDefinition("student", "التلميذ", "text"),
            new FieldDefinition("reason", "السبب", "text"),
            new FieldDefinition("status", "الحالة", "text"));
        var blacklistModule = WorkspaceUi.SubModule("student-blacklist", "القائمة السوداء", module.Color,
            new FieldDefinition("date", "التاريخ", "date"),
            new FieldDefinition("student", "التلميذ", "text"),
            new FieldDefinition("reason", "السبب", "text"),
            new FieldDefinition("status", "الحالة", "text"));
        var insuranceModule = WorkspaceUi.SubModule("student-insurance", "التأمين", module.Color,
            new FieldDefinition("date", "تاريخ التأمين", "date"),
            new FieldDefinition("student", "التلميذ", "text"),
            new FieldDefinition("expiry", "تاريخ الانتهاء", "date"),
            new FieldDefinition("note", "ملاحظات", "text"));
        var archiveModule = WorkspaceUi.SubModule("student-archive", "أرشيف التلميذ", module.Color,
            new FieldDefinition("date", "التاريخ", "date"),
            new FieldDefinition("student", "التلميذ", "text"),
            new FieldDefinition("type", "النوع", "text"),
            new FieldDefinition("details", "التفاصيل", "text"));

        // The four side lists are full RecordListPanels with their own storage. Their grids are
        // narrowed to the selected student by filtering "parentId" in RefreshChildren.
        var radiation = new RecordListPanel(owner, store, radiationModule, audit, standardActions: false);
        var blacklist = new RecordListPanel(owner, store, blacklistModule, audit, standardActions: false);
        var insurance = new RecordListPanel(owner, store, insuranceModule, audit, standardActions: false);
        var archive = new RecordListPanel(owner, store, archiveModule, audit, standardActions: false);

        // Wraps the membership or course grid with a remove-link button and a print button.
        // "title" is used only as the print heading.
        UIElement Relation(DataGrid grid, string title) => WorkspaceUi.WithActionRail(grid,
            ("× حذف الارتباط", "#FFD9534F", (_, _) =>
            {
                if (students.Selected is not DataRecord student || grid.SelectedItem is not DataRecord group) return;
                if (OnlineMessageBox.Show(owner,
                        $"حذف ارتباط التلميذ بـ«{WorkspaceUi.Display(group)}»؟",
                        "الأفواج والدورات", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // Only the "student-group" relation is removed; the group record itself stays in
                // its store.
                store.RemoveRelation(student.Id, group.Id, "student-group");
                audit("حذف تلميذ من فوج/دورة", $"{WorkspaceUi.Display(student)} ← {WorkspaceUi.Display(group)}");
                RefreshChildren();
            }),
            ("▣ طباعة", "#FF4D9D78", (_, _) =>
                WorkspaceUi.PrintRecords(owner, title, membershipModule,
                    grid.ItemsSource?.Cast<DataRecord>() ?? Array.Empty<DataRecord>())));

        // Tab indexes used by the actions below: 0 payments, 1 groups, 2 courses, 3 status, 4
        // striking-off, 5 blacklist, 6 insurance, 7 archive, 8 schedule.
        tabs.Items.Add(new TabItem { Header = "الدفعات", Content = paymentsPanel });
        tabs.Items.Add(new TabItem { Header = "الأفواج", Content = Relation(memberships, "أفواج التلميذ") });
        tabs.Items.Add(new TabItem { Header = "الدورات", Content = Relation(courses, "دورات التلميذ") });
        tabs.Items.Add(new TabItem
        {
            Header = "حالة التلميذ",
            Content = WorkspaceUi.WithActionRail(WorkspaceUi.Card(state), ("▣ طباعة الملف", "#FF4D9D78", (_, _) =>
            {
                if (students.Selected is DataRecord student)
                    WorkspaceUi.PrintRecords(owner, "حالة التلميذ", module, [student]);
            }))
        });
        tabs.Items.Add(new TabItem { Header = "الشطب", Content = radiation });
        tabs.Items.Add(new TabItem { Header = "القائمة السوداء", Content = blacklist });
        tabs.Items.Add(new TabItem { Header = "التأمين", Content = insurance });
        tabs.Items.Add(new TabItem { Header = "الأرشيف", Content = archive });
        tabs.Items.Add(new TabItem
        {
            Header = "جدول التوقيت",
            Content = WorkspaceUi.WithActionRail(schedule, ("▣ طباعة الجدول", "#FF4D9D78", (_, _) =>
                WorkspaceUi.PrintRecords(owner, "جدول توقيت التلميذ", scheduleModule, scheduleRows)))
        });
        // Adds a child record for the selected student through the given panel: it fills parentId,
        // the student's display name and, when empty, today's date as yyyy-MM-dd, then links the
        // saved record by the given relation. It returns the saved record, or null when no student
        // is selected or panel.Add returns null.
        DataRecord? Child(RecordListPanel panel, string relation, DataRecord? initial = null)
        {
            if (students.Selected is not DataRecord student) return null;
            initial ??= new DataRecord();
            initial["parentId"] = student.Id.ToString();
            initial["student"] = WorkspaceUi.Display(student);
            // A date already present in "initial" is kept; only a blank one is replaced with
            // today.
            if (string.IsNullOrWhiteSpace(initial["date"]))
                initial["date"] = DateTime.Today.ToString("yyyy-MM-dd");
            var saved = panel.Add(initial);
            // The relation is added only after a successful save, so a cancelled dialog leaves no
            // dangling link.
            if (saved is not null)
                store.AddRelation(student.Id, saved.Id, relation);
            return saved;
        }
        blacklist.AddPortalAction("＋ إضافة للقائمة", "#FFB54848", (_, _) => Child(blacklist, "student-blacklist"), 155);
        blacklist.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => blacklist.Edit());
        blacklist.AddAction("× إزالة", "#FF4D9D78", (_, _) => blacklist.Delete());
        insurance.AddPortalAction("＋ تأمين", "#FF7A609E", (_, _) => Child(insurance, "student-insurance"), 132);
        insurance.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => insurance.Edit());
        insurance.AddAction("× حذف التأمين", "#FFD9534F", (_, _) => insurance.Delete(), 145);
        // Swaps the insurance grid to rows built on the fly for every student whose "insurance"
        // field is blank. These rows are not added to insurance.Records, and the next
        // RefreshChildren replaces them.
        insurance.AddAction("⚠ بدون تأمين", "#FFF0A23A", (_, _) =>
            insurance.Grid.ItemsSource = store.GetRecords("students")
                .Where(item => string.IsNullOrWhiteSpace(item["insurance"]))
                .Select(student => new DataRecord
                {
                    ["student"] = WorkspaceUi.Display(student), ["status"] = student["status"],
                    ["note"] = "لا يوجد تأمين مسجل", ["parentId"] = student.Id.ToString()
                })
                .ToList(), 140);
        archive.AddPortalAction("＋ وثيقة/ملاحظة", module.Color, (_, _) => Child(archive, "student-archive"), 160);

        archive.AddAction("▣ طباعة", "#FF4D9D78", (_, _) =>
            WorkspaceUi.PrintRecords(owner, "أرشيف التلميذ", archiveModule,
                students.Selected is null ? [] : archive.Records.Where(record => record["parentId"] == students.Selected.Id.ToString())));

        // Re-filters every tab to the selected student. It is called on selection change and after
        // each action that changes the student or its links, so the tabs never show another
        // student's data.
        void RefreshChildren()
        {
            // With no selection every grid is emptied and the status text reset; scheduleRows is
            // cleared rather than replaced, because the schedule grid is bound to that collection.
            if (students.Selected is not DataRecord student)
            {
                payments.ItemsSource = Array.Empty<DataRecord>();
                memberships.ItemsSource = Array.Empty<DataRecord>();
                courses.ItemsSource = Array.Empty<DataRecord>();
                stateTitle.Text = "اختر تلميذا لعرض حالته.";
                stateDetails.Text = "";
                radiation.Grid.ItemsSource = Array.Empty<DataRecord>();
                blacklist.Grid.ItemsSource = Array.Empty<DataRecord>();
                insurance.Grid.ItemsSource = Array.Empty<DataRecord>();
                archive.Grid.ItemsSource = Array.Empty<DataRecord>();
                scheduleRows.Clear();
                return;
            }

            payments.ItemsSource = store.GetRelated(student.Id, "student-payment", "student-payments");
            var membershipRows = new System.Collections.ObjectModel.ObservableCollection<DataRecord>();
            // Monthly groups and rotation groups both feed the groups tab; formations go to the
            // courses tab below.
            foreach (var (key, label) in new (string Key, string Label)[]
            {
                ("monthly-groups", "فوج شهري"),
                ("rotations", "فوج بنظام الجولات")
            })
            {
                foreach (var group in store.GetRelated(student.Id, "student-group", key))
                {
                    // "type" and "name" are written onto each returned group record so the shared
                    // membership columns have values to show.
                    group["type"] = label;
                    group["name"] = WorkspaceUi.Display(group);
                    membershipRows.Add(group);
                }
            }
            memberships.ItemsSource = membershipRows;
            var courseRows = new System.Collections.ObjectModel.ObservableCollection<DataRecord>();
            foreach (var group in store.GetRelated(student.Id, "student-group", "formations"))
            {
                group["type"] = "دورة تدريبية";
                group["name"] = WorkspaceUi.Display(group);
                courseRows.Add(group);
            }
            courses.ItemsSource = courseRows;
            // parentId is compared as text, so a student with Id 42 matches records whose parentId
            // is exactly "42".
            radiation.Grid.ItemsSource = radiation.Records.Where(record => record["parentId"] == student.Id.ToString()).ToList();
            blacklist.Grid.ItemsSource = blacklist.Records.Where(record => record["parentId"] == student.Id.ToString()).ToList();
            insurance.Grid.ItemsSource = insurance.Records.Where(record => record["parentId"] == student.Id.ToString()).ToList();
            archive.Grid.ItemsSource = archive.Records.Where(record => record["parentId"] == student.Id.ToString()).ToList();
            scheduleRows.Clear();
            // For each linked group, programme rows are read from "programmes:" plus the group's
            // store key and kept when their parentId equals the group Id. Each row is cloned
            // before "group" is set, so the stored programme stays unchanged.
            foreach (var relation in new[] { "monthly-groups", "rotations", "formations" })
                foreach (var group in store.GetRelated(student.Id, "student-group", relation))
                    foreach (var programme in store.GetRecords("programmes:" + relation).Where(record => record["parentId"] == group.Id.ToString()))
                    {
                        var row = programme.Clone();
                        row["group"] = WorkspaceUi.Display(group);
                        scheduleRows.Add(row);
                    }
            stateTitle.Text = WorkspaceUi.Display(student);
            // Builds the status tab text from the student's fields; a missing field shows as
            // whatever the record returns for that key.
            stateDetails.Text =
                $"الرمز: {student["code"]}\nالملف: {student["file"]}\nالهاتف: {student["phone"]}\nهاتف الولي: {student["parentPhone"]}\nالمدرسة: {student["school"]}\nالحالة: {student["status"]}\nالتأمين: {student["insurance"]}\nتاريخ الشطب: {student["radiationDate"]}";
        }

        students.SelectionChanged += (_, _) => RefreshChildren();
        // Edit and Delete return a bool, and the tabs refresh only when it is true.
        students.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => { if (students.Edit()) RefreshChildren(); });
        students.AddAction("× حذف", "#FFD9534F", (_, _) => { if (students.Delete()) RefreshChildren(); });
        students.AddAction("▣ بطاقة", "#FF59636F", (_, _) =>
        {
            if (students.Selected is not DataRecord student) return;
            WorkspaceUi.PrintRecords(owner, "بطاقة التلميذ", module, [student]);
        });
        // Refreshes first so the schedule rows belong to the current student, then switches to tab
        // 8, the schedule.
        students.AddAction("▦ التوقيت", "#FF4A72A8", (_, _) =>
        {
            if (students.Selected is null) return;
            RefreshChildren();
            tabs.SelectedIndex = 8;
        });
        students.AddAction("$ دفع", "#FF4D9D78", (_, _) =>
        {
            if (students.Selected is not DataRecord student) return;
            // The payment window is opened with "واجهة التلاميذ" as its source label; the receipt
            // list is then reloaded and the payments tab, index 0, is shown.
            ShowStudentPayment(owner, store, student, paymentModule, "واجهة التلاميذ", audit);
            RefreshChildren();
            tabs.SelectedIndex = 0;
        });
        students.AddAction("＋ فوج", "#FF8C5B9E", (_, _) =>
        {
            if (students.Selected is not DataRecord student) return;
            var targets = new List<(string Label, DataRecord Record)>();
            targets.AddRange(store.GetRecords("monthly-groups").Select(record => ("فوج شهري", record)));
            // The same three stores as the transfer chooser, but this list keeps every group,
            // including ones the student is already linked to.
            targets.AddRange(store.GetRecords("rotations").Select(record => ("فوج بنظام الجولات", record)));
            targets.AddRange(store.GetRecords("formations").Select(record => ("دورة", record)));
            var target = WorkspaceUi.ChooseRecord(owner, "إضافة التلميذ إلى فوج/دورة", targets);
            if (target is null) return;
            store.AddRelation(student.Id, target.Id, "student-group");
            audit("ربط تلميذ", $"{WorkspaceUi.Display(student)} ← {WorkspaceUi.Display(target)}");
            RefreshChildren();
            // A target found among formations opens the courses tab (2); any other target opens
            // the groups tab (1).
            tabs.SelectedIndex = store.GetRecords("formations").Any(record => record.Id == target.Id) ? 2 : 1;
        });
        students.AddAction("☂ تأمين", "#FF7A609E", (_, _) =>
        {
            if (students.Selected is not DataRecord student) return;
            // The draft carries the student name and today's date. parentId is set only after the
            // save, and the panel is persisted again so the new value is stored.
            var draft = new DataRecord { ["student"] = WorkspaceUi.Display(student), ["date"] = DateTime.Today.ToString("yyyy-MM-dd") };
            if (insurance.Add(draft) is not DataRecord saved) return;
            saved["parentId"] = student.Id.ToString();
            insurance.Persist("تأمين", WorkspaceUi.Display(student));
            store.AddRelation(student.Id, saved.Id, "student-insurance");
            // The expiry date from the saved insurance record is copied into the student's
            // "insurance" field. That field is what the status tab shows and what the "without
            // insurance" filter tests.
            student["insurance"] = saved["expiry"];
            students.Persist("تأمين", WorkspaceUi.Display(student));
            tabs.SelectedIndex = 6;
        });
        students.AddAction("⚠ قائمة سوداء", "#FF76505A", (_, _) =>
        {
            if (students.Selected == null) return;
            // Child returns null when nothing is added, but the tabs are refreshed and tab 5
            // (blacklist) is shown either way.
            Child(blacklist, "student-blacklist");
            RefreshChildren();
            tabs.SelectedIndex = 5;
        });
        students.AddAction("⊗ شطب", "#FFB54848", (_, _) =>
        {
            if (students.Selected is not DataRecord student) return;
            // The striking-off record is prefilled with status "مشطوب" and the student's parentId
            // before the dialog opens.
            var record = new DataRecord
            {
                ["student"] = WorkspaceUi.Display(student),
                ["date"] = DateTime.Today.ToString("yyyy-MM-dd"),
                ["status"] = "مشطوب",
                ["parentId"] = student.Id.ToString()
            };
            var dialog = new RecordDialog(owner, radiationModule, record, true);
            if (!dialog.ShowDialog().GetValueOrDefault()) return;
            // The record is inserted at the head of the panel's list and persisted, then linked.
            // The student is then marked "مشطوب" with the date taken from the record, which the
            // user may have changed in the dialog.
            radiation.Records.Insert(0, record);
            radiation.Persist("شطب", WorkspaceUi.Display(student));
            store.AddRelation(student.Id, record.Id, "student-radiation");
            student["status"] = "مشطوب";
            student["radiationDate"] = record["date"];
            students.Persist("شطب تلميذ", WorkspaceUi.Display(student));
            RefreshChildren();
            tabs.SelectedIndex = 4;
        });
        students.AddAction("⊘ حظر/تفعيل", "#FF777C82", (_, _) =>
        {
            if (students.Selected is not DataRecord student) return;
            // Toggle rule: a status containing "محظور" or "محجوب" becomes "نشط"; any other status,
            // including an empty one, becomes "محظور". The audit label follows the direction
            // taken.
            var block = !student["status"].Contains("محظور", StringComparison.OrdinalIgnoreCase)
                     && !student["status"].Contains("محجوب", StringComparison.OrdinalIgnoreCase);
            student["status"] = block ? "محظور" : "نشط";
            students.Persist(block ? "حظر تلميذ" : "تفعيل تلميذ", WorkspaceUi.Display(student));
            RefreshChildren();
        });
        // Restoring acts on the selected student, not on the selected striking-off row. It resets
        // status to "نشط", clears radiationDate, and records the restoration as a new archive
        // entry linked to the student.
        radiation.AddAction("↻ استرجاع", "#FF4D9D78", (_, _) =>
        {
            if (students.Selected is not DataRecord student) return;
            student["status"] = "نشط";
            student["radiationDate"] = string.Empty;
            students.Persist("استرجاع تلميذ", WorkspaceUi.Display(student));
            var document = new DataRecord { ["parentId"] = student.Id.ToString(), ["student"] = WorkspaceUi.Display(student), ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["type"] = "استرجاع بعد الشطب" };
            archive.Records.Insert(0, document);
            archive.Persist("توثيق الاسترجاع", WorkspaceUi.Display(student));
            store.AddRelation(student.Id, document.Id, "student-archive");
            RefreshChildren();
        }, 135);
        radiation.AddAction("✎ السبب", "#FF4C7A7D", (_, _) =>
        {
            // The reason is edited on a clone, and only "reason" is copied back after the dialog
            // is accepted.
            if (radiation.Selected is not DataRecord record) return;
            var editable = record.Clone();
            var reasonModule = WorkspaceUi.SubModule("student-radiation-reason", "سبب الشطب", module.Color,
                new FieldDefinition("reason", "السبب", "multiline"));
            if (!new RecordDialog(owner, reasonModule, editable, false, store).ShowDialog().GetValueOrDefault()) return;
            record["reason"] = editable["reason"];
            radiation.Persist("تعديل سبب الشطب", WorkspaceUi.Display(record));
        });
        // The host reads Tag to show the "add student" button in its header; it calls students.Add
        // directly.
        page.Tag = new WorkspaceHeaderCommand("＋ إضافة تلميذ", module.Color, () => students.Add());
        return page;
    }

    /// <summary>
    /// Builds the reception page: a student combo box, two navigation buttons, and a left menu
    /// whose selected index picks which sub-page fills the right-hand host. "navigate" receives a
    /// module key, here "students" or "registrations".
    /// </summary>
    internal static UIElement CreateReception(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit, Action<string> navigate)
    {
        var page = new Grid { Margin = new Thickness(12), FlowDirection = FlowDirection.RightToLeft };
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(76) });
        page.RowDefinitions.Add(new RowDefinition());
        // The combo box is bound to the student list read once here. DisplayMemberPath "[name]"
        // binds through the record's indexer to its "name" field.
        var students = store.GetRecords("students");
        var selector = new ComboBox
        {
            Width = 380, Height = 42, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right,
            ItemsSource = students, DisplayMemberPath = "[name]", IsEditable = true,
            ToolTip = "اختر التلميذ"
        };
        var header = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.RightToLeft };
        header.Children.Add(selector);
        header.Children.Add(WorkspaceUi.ActionButton("فتح ملف التلميذ", "#FF59636F", (_, _) => navigate("students"), 150));
        header.Children.Add(WorkspaceUi.ActionButton("تسجيل غير مسجل", module.Color, (_, _) => navigate("registrations"), 155));
        page.Children.Add(WorkspaceUi.Card(header, new Thickness(0, 0, 0, 8)));

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        var menu = new ListBox { Background = WorkspaceUi.BrushOf("#FFF1F4F5"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 8, 0) };
        // Menu entries come from the module blueprint's Tabs. Render maps them by position, not by
        // text.
        foreach (var entry in ModuleBlueprints.For(module.Key).Tabs)
            menu.Items.Add(new ListBoxItem { Content = entry, Height = 48, Padding = new Thickness(14, 10, 14, 10) });
        body.Children.Add(menu);
        var host = new Border { Background = Brushes.White, BorderBrush = WorkspaceUi.BrushOf("#FFE1E4E7"), BorderThickness = new Thickness(1) };
        Grid.SetColumn(host, 1);
        body.Children.Add(host);
        Grid.SetRow(body, 1);
        page.Children.Add(body);

        // Rebuilds the host content from scratch on every change of student or menu item.
        // Positions 0 to 3 map to fixed sub-pages, and position 4 or higher shows the next-groups
        // list.
        void Render()
        {
            var student = selector.SelectedItem as DataRecord;
            // Math.Max turns the -1 of an empty menu selection into 0, so the dashboard shows.
            int index = Math.Max(0, menu.SelectedIndex);
            host.Child = index switch
            {
                0 => ReceptionDashboard(store, student, module.Color),
                1 => ReceptionPayments(owner, store, student, module.Color, audit),
                2 => ReceptionSessions(owner, store, student, module.Color, audit),
                3 => StudentStatus(student),
                _ => ReceptionNextGroups(store, student)
            };
        }
        selector.SelectionChanged += (_, _) => Render();
        menu.SelectionChanged += (_, _) => Render();
        // Setting the index raises SelectionChanged, which performs the first Render.
        menu.SelectedIndex = 0;
        return page;
    }

    /// <summary>
    /// Employees and teachers share one hub builder; the teacher flag switches tab rules and extra
    /// actions.
    /// </summary>
    internal static UIElement CreateEmployees(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
        => CreatePersonHub(owner, store, module, audit, teacher: false);

    internal static UIElement CreateTeachers(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
        => CreatePersonHub(owner, store, module, audit, teacher: true);

    /// <summary>
    /// Builds the badge page: a record list and a preview card that shows the school name, the
    /// selected holder, the badge code and, if enabled, the school year. Actions print, save, print
    /// a barcode, or attach a fingerprint file.
    /// </summary>
    internal static UIElement CreateBadges(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        var root = new Grid { Margin = new Thickness(12) };
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        var list = new RecordListPanel(owner, store, module, audit, standardActions: false);
        list.AddPortalAction("＋ إضافة F1", module.Color, (_, _) => list.Add(), 145);
        root.Children.Add(list);
        var previewTitle = WorkspaceUi.Label("لم تُحدّد بطاقة", 22, FontWeights.SemiBold, Brushes.White);
        var previewCode = WorkspaceUi.Label("|||| ||| ||||", 34, FontWeights.Bold, Brushes.White);
        // The year label uses the "financialYear" setting, falling back to the current calendar
        // year, and is hidden when "showYearOnBadge" is false.
        var yearLine = "السنة الدراسية " + LocalSettings.Get("financialYear", DateTime.Today.Year.ToString());
        var year = WorkspaceUi.Label(yearLine, 12, color: Brushes.White);
        year.Visibility = LocalSettings.Bool("showYearOnBadge", true) ? Visibility.Visible : Visibility.Collapsed;
        // The code line runs left to right so the barcode-like text is not mirrored inside the
        // right-to-left page.
        previewCode.FlowDirection = FlowDirection.LeftToRight;
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(WorkspaceUi.Label(LocalSettings.Get("schoolName", "أكاديمية الأمل"), 18, FontWeights.Bold, Brushes.White));
        stack.Children.Add(previewTitle);
        stack.Children.Add(new Separator { Margin = new Thickness(10) });
        stack.Children.Add(previewCode);
        stack.Children.Add(year);
        var card = WorkspaceUi.Card(stack, new Thickness(14, 0, 0, 0), BadgeBrush("badgeStudentColor", "#FF087F8C"));
        Grid.SetColumn(card, 1);
        root.Children.Add(card);
        list.SelectionChanged += (_, _) =>
        {
            previewTitle.Text = WorkspaceUi.Display(list.Selected);
            // An empty badge shows the placeholder bars; the card colour comes from
            // "badgeStudentColor" when "type" contains "تلميذ" and from "badgeEmployeeColor"
            // otherwise.
            previewCode.Text = string.IsNullOrWhiteSpace(list.Selected?["badge"]) ? "|||| ||| ||||" : list.Selected["badge"];
            bool student = list.Selected?["type"].Contains("تلميذ", StringComparison.OrdinalIgnoreCase) == true;
            card.Background = BadgeBrush(student ? "badgeStudentColor" : "badgeEmployeeColor", student ? "#FF087F8C" : "#FFB33771");
        };
        list.AddAction("طباعة F3", "#FF4D9D78", (_, _) => { if (list.Selected != null) WorkspaceUi.PrintRecords(owner, "بطاقة/بصمة", module, [list.Selected]); });
        list.AddAction("× حذف", "#FFD9534F", (_, _) => list.Delete());
        // Persists the list, then clears the selection so the preview resets for the next entry.
        list.AddAction("حفظ وإفراغ F5", "#FF4A72A8", (_, _) => { list.Persist("حفظ"); list.Grid.SelectedItem = null; });
        list.AddAction("باركود", "#FF59636F", (_, _) =>
        {
            if (list.Selected == null) return;
            bool student = list.Selected["type"].Contains("تلميذ", StringComparison.OrdinalIgnoreCase);
            // The barcode encodes "badge", falling back to "code" when badge is blank, and uses
            // the colour setting for the holder's type, falling back to the module colour.
            WorkspaceUi.PrintBarcode(owner, WorkspaceUi.Display(list.Selected),
                string.IsNullOrWhiteSpace(list.Selected["badge"]) ? list.Selected["code"] : list.Selected["badge"],
                LocalSettings.Get(student ? "badgeStudentColor" : "badgeEmployeeColor", module.Color));
        });
        list.AddAction("▣ ملف بصمة", "#FF7A609E", (_, _) =>
        {
            if (list.Selected == null) return;
            // The filter offers common image types and .wsq, plus all files.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Fingerprint/Image|*.png;*.jpg;*.jpeg;*.bmp;*.wsq|All files|*.*" };
            if (dialog.ShowDialog(owner) != true) return;
            var directory = System.IO.Path.Combine(store.DataDirectory, "Fingerprints");
            System.IO.Directory.CreateDirectory(directory);
            // The file is copied into a "Fingerprints" folder under the store's data directory as
            // "<Id>-<original name>". Copy overwrites an existing file of that name, and the
            // record stores the copied path, not the source path.
            var target = System.IO.Path.Combine(directory, $"{list.Selected.Id}-{System.IO.Path.GetFileName(dialog.FileName)}");
            System.IO.File.Copy(dialog.FileName, target, true);
            list.Selected["fingerprint"] = target;
            list.Persist("ربط ملف بصمة", WorkspaceUi.Display(list.Selected));
        }, 135);
        return root;
    }

    /// <summary>
    /// Shared hub for employees and teachers, laid out like the student hub. Each blueprint tab
    /// after the first becomes a child RecordListPanel stored under "&lt;module key&gt;:&lt;tab
    /// title&gt;". The per-tab edit, delete, print and attendance actions are chosen from the tab
    /// title and the teacher flag.
    /// </summary>
    private static UIElement CreatePersonHub(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit, bool teacher)
    {
        var page = new Grid
        {
            Margin = new Thickness(10),
            FlowDirection = FlowDirection.RightToLeft
        };
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46, GridUnitType.Star) });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7) });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54, GridUnitType.Star) });
        var people = new RecordListPanel(owner, store, module, audit, standardActions: false);
        page.Children.Add(people);
        var vertical = new GridSplitter
        {
            Height = 7, HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center, ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.BasedOnAlignment, Background = WorkspaceUi.BrushOf("#FFD4DCE0")
        };
        Grid.SetRow(vertical, 1);
        page.Children.Add(vertical);
        var tabs = new TabControl { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 5, 0, 0) };
        Grid.SetRow(tabs, 2);
        page.Children.Add(tabs);

        var blueprint = ModuleBlueprints.For(module.Key);
        var childLists = new List<(string Key, string Title, RecordListPanel Panel)>();
        // The first blueprint tab is skipped; the person list above takes its place.
        foreach (var title in blueprint.Tabs.Skip(1))
        {
            // The storage key combines the module key and the tab title, so renaming a tab title
            // points that panel at a different store.
            string key = module.Key + ":" + title;
            var subModule = WorkspaceUi.SubModule(key, title, module.Color,
                new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("person", "الاسم", "text"),
                new FieldDefinition("type", "النوع", "text"), new FieldDefinition("amount", "المبلغ", "number"),
                new FieldDefinition("status", "الحالة", "text"), new FieldDefinition("note", "ملاحظات", "multiline"));
            var panel = new RecordListPanel(owner, store, subModule, audit, key, standardActions: false);
            // Only the employee "الحضور" tab gets an add-attendance action. It prefills parentId,
            // name and today's date, and links the saved row with its parsed amount and status.
            if (!teacher && title == "الحضور")
                panel.AddPortalAction("＋ تسجيل حضور", module.Color, (_, _) =>
                {
                    if (people.Selected is not DataRecord person) return;
                    var draft = new DataRecord { ["parentId"] = person.Id.ToString(), ["person"] = WorkspaceUi.Display(person), ["date"] = DateTime.Today.ToString("yyyy-MM-dd") };
                    if (panel.Add(draft) is DataRecord saved)
                        store.AddRelation(person.Id, saved.Id, module.Key + "-detail", ParseAmount(saved["amount"]), saved["status"]);
                }, 145);
            // summaryOnly tabs get neither edit nor delete. lockedPayment tabs keep delete but
            // lose edit. Each `is` pattern with `or` binds tighter than `&&`, so each line reads
            // as flag && (title is one of the listed names).
            bool summaryOnly = teacher && title == "حالة الأستاذ"
                || !teacher && title is "الحضور اليومي" or "الحضور الشهري";
            bool lockedPayment = teacher && title is "دفعات الأساتذة" or "الدفعات الشهرية" or "دفعات إضافية" or "المصاريف"
                || !teacher && title == "الدفعات";
            if (!summaryOnly && !lockedPayment)
                panel.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => panel.Edit());
            if (!summaryOnly)
                panel.AddAction("× حذف", "#FFD9534F", (_, _) => panel.Delete());
            // Printing is limited to these tabs and outputs only rows whose parentId matches the
            // selected person, or nothing when no one is selected.
            if (teacher && title is "دفعات الأساتذة" or "الدفعات الشهرية" or "دفعات إضافية"
                || !teacher && title is "الحضور اليومي" or "الحضور الشهري")
                panel.AddAction("▣ طباعة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, title, subModule,
                    people.Selected is DataRecord selected
                        ? panel.Records.Where(record => record["parentId"] == selected.Id.ToString())
                        : Array.Empty<DataRecord>()));
            if (!teacher && title == "الحضور")
                panel.AddAction("ⓘ ملاحظة", "#FF777C82", (_, _) =>
                {
                    if (panel.Selected is not DataRecord attendance) return;
                    var editable = attendance.Clone();
                    var noteModule = WorkspaceUi.SubModule(module.Key + "-attendance-note", "ملاحظة الحضور", module.Color,
                        new FieldDefinition("note", "الملاحظة", "multiline"));
                    if (!new RecordDialog(owner, noteModule, editable, false, store).ShowDialog().GetValueOrDefault()) return;
                    attendance["note"] = editable["note"];
                    panel.Persist("ملاحظة حضور موظف", WorkspaceUi.Display(attendance));
                });
            // Each child grid starts empty until a person is selected.
            panel.Grid.ItemsSource = Array.Empty<DataRecord>();
            childLists.Add((key, title, panel));
            tabs.Items.Add(new TabItem { Header = title, Content = panel });
        }

        // Looks a child panel up by tab title. An unknown title yields the default tuple, whose
        // Panel is null.
        RecordListPanel? Child(string title) => childLists.FirstOrDefault(item => item.Title == title).Panel;
        // Opens a modal list of student payments linked to the selected teacher. It does nothing
        // for employees or with no selection.
        void ShowTeacherStudentPayments()
        {
            if (!teacher || people.Selected is not DataRecord selectedTeacher) return;
            string teacherName = WorkspaceUi.Display(selectedTeacher);
            // Groups are matched to the teacher by comparing the group's "teacher" text with the
            // teacher's display name, ignoring case; their Ids are collected as strings.
            var groupIds = new[] { "rotations", "monthly-groups", "formations" }
                .SelectMany(key => store.GetRecords(key)
                    .Where(group => group["teacher"].Equals(teacherName, StringComparison.OrdinalIgnoreCase)))
                .Select(group => group.Id.ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A payment is kept when its groupId is one of those groups or its own "teacher" field
            // matches the name, so a payment meeting both tests still appears once.
            var rows = store.GetRecords("student-payments")
                .Where(payment => groupIds.Contains(payment["groupId"]) ||
                                  payment["teacher"].Equals(teacherName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var detailModule = WorkspaceUi.SubModule("teacher-student-payment-details", "تفاصيل دفعات التلاميذ",
                module.Color,
                new FieldDefinition("date", "التاريخ", "date"),
                new FieldDefinition("student", "التلميذ", "text"),
                new FieldDefinition("group", "الفوج/الدورة", "text"),
                new FieldDefinition("amount", "المبلغ", "number"),
                new FieldDefinition("receipt", "رقم الوصل", "text"),
                new FieldDefinition("status", "الحالة", "text"));
            var window = new Window
            {
                Owner = owner, Title = "تفاصيل دفعات التلاميذ — " + teacherName,
                Width = 940, Height = 620, MinWidth = 720, MinHeight = 460,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = FlowDirection.RightToLeft,
                Background = WorkspaceUi.BrushOf("#FFF3F5F6"), Icon = owner.Icon
            };
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
            root.Children.Add(WorkspaceUi.DataGridFor(detailModule, rows));
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            // Printing uses the dialog window as owner and the same rows shown in the grid.
            buttons.Children.Add(WorkspaceUi.ActionButton("▣ طباعة", module.Color,
                (_, _) => WorkspaceUi.PrintRecords(window, "تفاصيل دفعات التلاميذ", detailModule, rows), 135));
            buttons.Children.Add(WorkspaceUi.ActionButton("إغلاق", "#FF777C82", (_, _) => window.Close(), 105));
            Grid.SetRow(buttons, 1);
            root.Children.Add(buttons);
            window.Content = root;
            window.ShowDialog();
        }
        // Adds a prefilled record of the given type and status to the child tab with this title,
        // links it with its parsed amount, re-filters that grid and switches to the tab. It stops
        // when no person is selected or the tab does not exist.
        void AddCompensation(string title, string type, string status)
        {
            if (people.Selected is not DataRecord person || Child(title) is not RecordListPanel panel) return;
            var draft = new DataRecord
            {
                ["parentId"] = person.Id.ToString(), ["person"] = WorkspaceUi.Display(person),
                ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["type"] = type, ["status"] = status
            };
            if (panel.Add(draft) is not DataRecord saved) return;
            store.AddRelation(person.Id, saved.Id, module.Key + "-detail", ParseAmount(saved["amount"]), saved["status"]);
            panel.Grid.ItemsSource = panel.Records.Where(record => record["parentId"] == person.Id.ToString()).ToList();
            // FindIndex matches the tab order because childLists and tabs were filled together;
            // Math.Max keeps a missing title on tab 0.
            tabs.SelectedIndex = Math.Max(0, childLists.FindIndex(item => item.Title == title));
        }
        // Narrows every child grid to rows whose parentId is the selected person's Id, or empties
        // them when there is no selection.
        void RefreshChildren()
        {
            foreach (var item in childLists)
                item.Panel.Grid.ItemsSource = people.Selected is DataRecord selected
                    ? item.Panel.Records.Where(record => record["parentId"] == selected.Id.ToString()).ToList()
                    : Array.Empty<DataRecord>();
        }
        people.SelectionChanged += (_, _) => RefreshChildren();
        people.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => people.Edit());
        people.AddAction("× حذف", "#FFD9534F", (_, _) => people.Delete());
        // Same toggle rule as for students: either blocked word turns the status to "نشط",
        // anything else to "محظور".
        if (teacher) people.AddAction("⊘ حظر/تفعيل", "#FF777C82", (_, _) =>
        {
            if (people.Selected is DataRecord selected)
            {
                bool block = !selected["status"].Contains("محظور", StringComparison.OrdinalIgnoreCase)
                          && !selected["status"].Contains("محجوب", StringComparison.OrdinalIgnoreCase);
                selected["status"] = block ? "محظور" : "نشط";
                people.Persist(block ? "حظر أستاذ" : "تفعيل أستاذ", WorkspaceUi.Display(selected));
            }
        }, 145);
        // Teachers are paid through TeacherCompensationUi. Employees are paid their fixed "salary"
        // only when it is positive and the user confirms, e.g. a salary text of 0 or blank stops
        // with a warning.
        Action paySelected = () =>
        {
            if (teacher)
            {
                if (people.Selected is DataRecord teacherRecord)
                    TeacherCompensationUi.PayForTeacher(owner, store, teacherRecord, audit);
                return;
            }

            if (people.Selected is not DataRecord employee) return;
            decimal amount = FinancialWorkflow.Number(employee["salary"]);
            if (amount <= 0m)
            {
                OnlineMessageBox.Show(owner, "لا يوجد راتب ثابت موجب في ملف العامل.", "رواتب العمال",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (OnlineMessageBox.Show(owner,
                    $"سيُصرف الراتب الثابت المسجل في الملف:\nالعامل: {WorkspaceUi.Display(employee)}\nالمبلغ: {amount:0.##}",
                    "تأكيد راتب العامل", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A null result from PostFixed means the salary was not posted; the user is warned and
            // no audit entry is written.
            if (EmployeePayrollService.PostFixed(store, employee, PermissionRuntime.CurrentUser) == null)
            {
                OnlineMessageBox.Show(owner, "تعذر ترحيل راتب العامل إلى صندوق الرواتب.", "رواتب العمال",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            audit("صرف راتب عامل ثابت", $"{WorkspaceUi.Display(employee)} • {amount:0.##}");
        };
        people.AddAction("$ دفع", "#FF4D9D78", (_, _) => paySelected());
        // Collects every programme row whose "teacher" matches the name, ignoring case, across the
        // three programme stores. Each row is cloned and its "type" set to the source key, then
        // printed; nothing is saved.
        if (teacher) people.AddAction("▦ التوقيت", "#FF4A72A8", (_, _) =>
        {
            if (people.Selected is not DataRecord teacherRecord) return;
            string teacherName = WorkspaceUi.Display(teacherRecord);
            var schedule = new List<DataRecord>();
            foreach (var key in new[] { "rotations", "monthly-groups", "formations" })
                foreach (var programme in store.GetRecords("programmes:" + key)
                    .Where(item => item["teacher"].Equals(teacherName, StringComparison.OrdinalIgnoreCase)))
                {
                    var row = programme.Clone(); row["type"] = key; schedule.Add(row);
                }
            var scheduleModuleForTeacher = WorkspaceUi.SubModule("teacher-schedule", "جدول توقيت الأستاذ", module.Color,
                new FieldDefinition("day", "اليوم", "text"), new FieldDefinition("time", "الوقت", "text"),
                new FieldDefinition("duration", "المدة", "text"), new FieldDefinition("room", "القاعة", "text"),
                new FieldDefinition("group", "الفوج/الدورة", "text"), new FieldDefinition("type", "النوع", "text"));
            WorkspaceUi.PrintRecords(owner, "جدول توقيت الأستاذ", scheduleModuleForTeacher, schedule);
        });
        // The "?." skips the extra button when the blueprint has no tab with that title.
        if (teacher) Child("دفعات الأساتذة")?.AddAction("▤ تفاصيل دفعات التلاميذ", "#FF59636F", (_, _) => ShowTeacherStudentPayments(), 175);
        if (teacher) Child("الدفعات الشهرية")?.AddAction("▤ تفاصيل دفعات التلاميذ", "#FF59636F", (_, _) => ShowTeacherStudentPayments(), 175);
        // Adds an expense through AddCompensation with type "مصروف أستاذ" and status "معتمد"; it
        // only works if an "المصاريف" tab exists.
        if (teacher) people.AddAction("− مصروف", "#FFB07345", (_, _) => AddCompensation("المصاريف", "مصروف أستاذ", "معتمد"));
        page.Tag = new WorkspaceHeaderCommand(teacher ? "＋ إضافة أستاذ" : "＋ إضافة موظف", module.Color, () => people.Add());
        return page;
    }

    /// <summary>
    /// Shows four summary cards for the reception student: name, count of linked groups across the
    /// three stores, payment count, and status. Counts are "0" and status "—" with no student.
    /// </summary>
    private static UIElement ReceptionDashboard(DataStore store, DataRecord? student, string color)
    {
        var panel = new WrapPanel { Margin = new Thickness(18), FlowDirection = FlowDirection.RightToLeft };
        var values = new[]
        {
            ("التلميذ", WorkspaceUi.Display(student)),
            ("الأفواج المرتبطة", student is null ? "0" : new[] { "monthly-groups", "rotations", "formations" }
                .Sum(key => store.GetRelated(student.Id, "student-group", key).Count).ToString()),
            ("الدفعات", student is null ? "0" : store.GetRelated(student.Id, "student-payment", "student-payments").Count.ToString()),
            ("الحالة", student?["status"] ?? "—")
        };
        foreach (var (label, value) in values)
        {
            var stack = new StackPanel { Width = 220, Height = 115 };
            stack.Children.Add(WorkspaceUi.Label(label, 14, color: WorkspaceUi.BrushOf("#FF65727A")));
            stack.Children.Add(WorkspaceUi.Label(value, 24, FontWeights.SemiBold, WorkspaceUi.BrushOf(color)));
            panel.Children.Add(WorkspaceUi.Card(stack));
        }
        return new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// Reception payments tab: the student's related receipts plus a button that opens the payment
    /// window with source label "واجهة الاستقبال" and then reloads the grid. With no student it
    /// shows the select-a-student prompt.
    /// </summary>
    private static UIElement ReceptionPayments(Window owner, DataStore store, DataRecord? student, string color, Action<string, string> audit)
    {
        if (student is null) return StudentStatus(null);
        var module = WorkspaceUi.SubModule("student-payments", "دفع التلميذ", color,
            new FieldDefinition("date", "التاريخ", "date"),
            new FieldDefinition("student", "التلميذ", "text"),
            new FieldDefinition("group", "الفوج/الدورة", "text"),
            new FieldDefinition("periodLabel", "الفترة/الجولة", "text"),
            new FieldDefinition("amount", "المبلغ", "number"),
            new FieldDefinition("remainingAfter", "الباقي", "number"),
            new FieldDefinition("cashbox", "الصندوق", "text"),
            new FieldDefinition("collectorName", "اسم المحصل", "text"),
            new FieldDefinition("collectorUser", "حساب المحصل", "text"),
            new FieldDefinition("status", "الحالة", "text"),
            new FieldDefinition("note", "ملاحظات", "text"));
        var root = new Grid();
        // The 60-pixel top row holds the add button, and the grid fills the second row.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
        root.RowDefinitions.Add(new RowDefinition());
        var rows = store.GetRelated(student.Id, "student-payment", "student-payments");
        var grid = WorkspaceUi.DataGridFor(module, rows);
        Grid.SetRow(grid, 1);
        root.Children.Add(grid);
        var add = WorkspaceUi.ActionButton("＋ دفعة جديدة", color, (_, _) =>
        {
            ShowStudentPayment(owner, store, student, module, "واجهة الاستقبال", audit);
            grid.ItemsSource = store.GetRelated(student.Id, "student-payment", "student-payments");
        }, 160);
        root.Children.Add(add);
        return root;
    }

    /// <summary>
    /// Opens the payment window and returns the receipts it created, or an empty list when it was
    /// cancelled or created none. One audit entry covers all of them.
    /// </summary>
    private static IReadOnlyList<DataRecord> ShowStudentPayment(Window owner, DataStore store, DataRecord student,
        ModuleDefinition paymentModule, string sourceLabel, Action<string, string> audit, long preferredGroupId = 0)
    {
        var dialog = new StudentPaymentWindow(owner, store, student, sourceLabel, preferredGroupId);
        if (!dialog.ShowDialog().GetValueOrDefault() || dialog.CreatedPayments.Count == 0)
            return Array.Empty<DataRecord>();
        // The audit label depends on whether the call came from reception; the detail gives the
        // receipt count, e.g. three receipts give "… • 3 وصل".
        audit(sourceLabel == "واجهة الاستقبال" ? "دفع من الاستقبال" : "دفع تلميذ",
            $"{WorkspaceUi.Display(student)} • {dialog.CreatedPayments.Count} وصل");
        // Receipts print when the user asked or when the "mandatory-receipt-print" extra is
        // assigned.
        if (dialog.PrintRequested || PermissionRuntime.HasAssignedExtra("mandatory-receipt-print"))
            WorkspaceUi.PrintRecords(owner, "وصل دفع التلميذ", paymentModule, dialog.CreatedPayments);
        return dialog.CreatedPayments;
    }

    /// <summary>
    /// Lists sessions from the four session stores, whichever student is chosen. Each row is tagged
    /// with "sourceKey" so confirmation can write back to the right store.
    /// </summary>
    private static UIElement ReceptionSessions(Window owner, DataStore store, DataRecord? student, string color, Action<string, string> audit)
    {
        var module = WorkspaceUi.SubModule("reception-sessions", "تصديق الحصص", color,
            new FieldDefinition("date", "التاريخ", "date"),
            new FieldDefinition("group", "الفوج", "text"),
            new FieldDefinition("teacher", "الأستاذ", "text"),
            new FieldDefinition("room", "القاعة", "text"),
            new FieldDefinition("status", "الحالة", "text"));
        var rows = new System.Collections.ObjectModel.ObservableCollection<DataRecord>();
        foreach (var key in new[] { "sessions:monthly-groups", "sessions:rotations", "sessions:formations", "sessions:extra-sessions" })
            foreach (var record in store.GetRecords(key))
            {
                record["sourceKey"] = key;
                rows.Add(record);
            }
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
        root.RowDefinitions.Add(new RowDefinition());
        var grid = WorkspaceUi.DataGridFor(module, rows);
        Grid.SetRow(grid, 1);
        root.Children.Add(grid);
        var confirm = WorkspaceUi.ActionButton("✓ تصديق وقفل", color, (_, _) =>
        {
            if (grid.SelectedItem is not DataRecord record) return;
            record["status"] = "مصدّقة ومقفلة";
            // Confirmation reloads the source store, updates the matching record's status by Id,
            // and writes the whole list back with SetRecords. The grid row's own status is set
            // first so Refresh shows it.
            var records = store.GetRecords(record["sourceKey"]);
            var target = records.FirstOrDefault(item => item.Id == record.Id);
            if (target is not null) target["status"] = record["status"];
            store.SetRecords(record["sourceKey"], records);
            grid.Items.Refresh();
            audit("تصديق حصة", WorkspaceUi.Display(record));
        }, 155);
        root.Children.Add(confirm);
        return root;
    }

    /// <summary>
    /// Shared placeholder and summary: with no student it asks the user to choose one above;
    /// otherwise it shows file, phone, status, insurance and note.
    /// </summary>
    private static UIElement StudentStatus(DataRecord? student)
    {
        var stack = new StackPanel { Margin = new Thickness(30) };
        stack.Children.Add(WorkspaceUi.Label(student is null ? "اختر تلميذا من الأعلى" : WorkspaceUi.Display(student), 26, FontWeights.SemiBold));
        if (student is not null)
            stack.Children.Add(WorkspaceUi.Label(
                $"الملف: {student["file"]}\nالهاتف: {student["phone"]}\nالحالة: {student["status"]}\nالتأمين: {student["insurance"]}\nملاحظات: {student["note"]}", 16));
        return stack;
    }

    /// <summary>
    /// Lists every group the student is linked to across the three stores, under the next-groups
    /// columns.
    /// </summary>
    private static UIElement ReceptionNextGroups(DataStore store, DataRecord? student)
    {
        if (student is null) return StudentStatus(null);
        var module = WorkspaceUi.SubModule("next-groups", "الجولات التالية غير المدفوعة", "#FF087F8C",
            new FieldDefinition("name", "الفوج/الدورة", "text"),
            new FieldDefinition("start", "البداية", "date"),
            new FieldDefinition("fee", "المبلغ", "number"),
            new FieldDefinition("status", "الحالة", "text"));
        var rows = new System.Collections.ObjectModel.ObservableCollection<DataRecord>();
        foreach (var key in new[] { "monthly-groups", "rotations", "formations" })
            foreach (var group in store.GetRelated(student.Id, "student-group", key))
                rows.Add(group);
        return WorkspaceUi.DataGridFor(module, rows);
    }

    /// <summary>
    /// Lenient amount parser: commas become dots and parsing uses the invariant culture, so "1,5"
    /// gives 1.5. Text that still fails to parse gives 0.
    /// </summary>
    private static decimal ParseAmount(string text)
    {
        return decimal.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount : 0;
    }

    /// <summary>
    /// Reads a badge colour from settings. If the stored value cannot be turned into a brush, the
    /// fallback colour is used instead.
    /// </summary>
    private static Brush BadgeBrush(string key, string fallback)
    {
        try { return WorkspaceUi.BrushOf(LocalSettings.Get(key, fallback)); }
        catch { return WorkspaceUi.BrushOf(fallback); }
    }
}
