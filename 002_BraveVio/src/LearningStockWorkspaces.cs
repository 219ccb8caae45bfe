/*
 * Builds the screen content for each Learning and Stock module, choosing the builder from the
 * module key. Most screens are master and detail. A RecordListPanel of main records sits above a
 * splitter, with tabs of child lists below. Each child list reloads from the DataStore and is
 * filtered to the rows of the selected main record. Every command reads the current selection and
 * either calls the service that owns the change or writes a stored list itself. It then reports
 * through the audit callback and reloads the panels it touched, selecting the same record again by
 * id. State is shared only through the DataStore and the local closures each builder creates, so
 * the panels of one screen never hold each other's rows.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace BraveVio;

/// <summary>
/// The Learning screens (rotations, monthly groups, formations, extra sessions, waiting list) and
/// the Stock screens (articles, purchases, sales, invoices, losses): the module's list with the
/// tabs and actions of its blueprint. Every action that changes sessions, payments, groups or stock
/// goes through the service that owns the rule, so the screen stores nothing those services would
/// refuse; a refusal (an exception of the service) shows as the program's warning message.
/// </summary>
internal static partial class LearningStockWorkspaces
{
    /// <summary>
    /// Ids, dates and amounts are formatted and parsed with the invariant culture. Ids compared as
    /// text, such as parentId or sessionId, then match what is stored whatever the machine's
    /// regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Any key not listed here falls to Groups, which is where rotations, monthly groups and
    /// formations go. Example: "sales" goes to Documents, and "monthly-groups" goes to Groups.
    /// </summary>
    internal static UIElement Create(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit) => module.Key switch
    {
        "extra-sessions" => ExtraSessions(owner, store, module, audit),
        "waiting-list" => WaitingList(owner, store, module, audit),
        "articles" => Articles(owner, store, module, audit),
        "losses" => Losses(owner, store, module, audit),
        "purchases" or "sales" or "invoices" => Documents(owner, store, module, audit),
        _ => Groups(owner, store, module, audit)
    };

    /// <summary>
    /// Rotations, monthly groups and formations: the groups above, one tab per blueprint tab after
    /// the first below, each showing the rows of the selected group. Session commands act on the
    /// selected row of the sessions tab, late payments on the selected row of their tab.
    /// </summary>
    private static UIElement Groups(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        // The module key also tells the command code apart: only "rotations" gets the round column
        // and the round and balance tabs.
        var key = module.Key;
        var title = module.TitleAr;
        var color = module.Color;
        // The group list is the master panel, and its selection drives every tab below it.
        var groups = new RecordListPanel(owner, store, module, audit, null, false);
        // Tab contents are kept by tab title. Only titles that also appear in the blueprint's tab
        // list are shown at the end, so a panel built here under a title the blueprint lacks never
        // appears.
        var content = new Dictionary<string, UIElement>();
        // These are the refresh actions of all tabs. RefreshTabs runs them together on a group
        // change and after commands that touch several lists.
        var refreshers = new List<Action>();
        // With no group selected, no row belongs, so every child tab shows empty.
        bool Belongs(DataRecord row) => groups.Selected is DataRecord group && BelongsToGroup(row, group);
        void RefreshTabs() { foreach (var refresh in refreshers) refresh(); }
        // Builds one child list, registers its filtered reload with the refreshers and files it
        // under its tab title.
        RecordListPanel Tab(string tab, string storageKey, params FieldDefinition[] fields)
        {
            // The panel starts with an empty grid until the first Scope fills it.
            var panel = Child(owner, store, audit, storageKey, tab, color, fields);
            refreshers.Add(() => Scope(panel, Belongs));
            content[tab] = panel;
            return panel;
        }

        // Each entry is a key, an Arabic label and a field kind; kinds other than text are "date"
        // and "number".
        var sessionFields = new List<FieldDefinition> { F("date", "التاريخ", "date"), F("time", "الوقت"), F("group", "الفوج/الدورة"), F("teacher", "الأستاذ"), F("room", "القاعة") };
        // Only rotations carry a round number, and it sits just before the status column.
        if (key == "rotations") sessionFields.Add(F("roundNumber", "الجولة", "number"));
        sessionFields.Add(F("status", "الحالة"));
        // Storage keys include the module key, for example "sessions:rotations" or
        // "sessions:formations", so each group module keeps its own sessions, attendance and
        // payments.
        var sessions = Tab("الحصص", "sessions:" + key, sessionFields.ToArray());
        var attendance = Tab("الحضور", "attendance:" + key, F("date", "التاريخ", "date"), F("student", "التلميذ"), F("group", "الفوج/الدورة"), F("presence", "الحضور"), F("note", "ملاحظات"));
        var payments = Tab("دفعات التلاميذ", "group-payments:" + key, F("date", "التاريخ", "date"), F("student", "التلميذ"), F("amount", "المبلغ", "number"), F("receipt", "رقم الوصل"), F("status", "الحالة"));
        var late = Tab("تأخر الدفع", "late:" + key, F("student", "التلميذ"), F("group", "الفوج/الدورة"), F("periodLabel", "الفترة"), F("amount", "المبلغ", "number"), F("status", "الحالة"));
        // This key is built differently from the others: the module key, a colon, then the Arabic
        // tab title. Settle reuses it for the supplemental payment path.
        var extraLateKey = key + ":تأخر الحصص الإضافية";
        // The columns show the tariff, the amount already paid and the amount still owed for each
        // extra session.
        var extraLate = Tab("تأخر دفع الحصص الإضافية", extraLateKey, F("date", "التاريخ", "date"), F("student", "التلميذ"), F("session", "الحصة"), F("tariff", "التعريفة", "number"), F("paid", "المدفوع", "number"), F("amount", "الباقي", "number"), F("status", "الحالة"));
        var programme = Tab("البرنامج", "programmes:" + key, F("day", "اليوم"), F("time", "الوقت"), F("duration", "المدة", "number"), F("room", "القاعة"), F("teacher", "الأستاذ"), F("note", "ملاحظات"));
        // The reminders and exemptions tabs exist only when the module's blueprint lists them.
        // Both share one column set and store under the module key plus the tab title.
        foreach (var listed in new[] { "تذكير الدفعات", "الإعفاءات" }.Where(tab => ModuleBlueprints.For(key).Tabs.Contains(tab)))
            Tab(listed, key + ":" + listed, F("date", "التاريخ", "date"), F("student", "التلميذ"), F("group", "الفوج/الدورة"), F("amount", "المبلغ", "number"), F("status", "الحالة"), F("note", "ملاحظات"));

        // Session commands: each acts on the selected session, then shows its rows again.
        void OnSession(Action<DataRecord> action)
        {
            // With no session selected the command does nothing.
            if (sessions.Selected is not DataRecord session) return;
            action(session);
            // The sessions tab is filtered again with the acted-on session kept selected by id.
            // Attendance is reloaded too, because marking, locking and make-up commands change
            // attendance rows.
            Scope(sessions, Belongs, session.Id);
            Scope(attendance, Belongs);
        }
        sessions.AddAction("✓ الجميع حاضر", "#FF4D9D78", (_, _) => OnSession(session =>
        {
            // The returned count is both logged and shown to the user.
            var marked = SessionGenerationService.MarkEveryonePresent(store, key, session);
            audit("الجميع حاضر", $"{session["group"]} • {session["date"]} • {marked}");
            // The count is shown to the user in the confirmation message.
            Tell(owner, $"سُجّل حضور {marked} تلميذاً.", title);
        }), 140);
        // Lock and unlock pass the module's own sessions and attendance keys, so SetSessionState
        // writes the lists of this module only.
        sessions.AddAction("🔒 تصديق وقفل", color, (_, _) => OnSession(session => SetSessionState(owner, store, "sessions:" + key, "attendance:" + key, session, "مصدّقة ومقفلة", audit)), 140);
        sessions.AddAction("🔓 إلغاء القفل", "#FF777C82", (_, _) => OnSession(session => SetSessionState(owner, store, "sessions:" + key, "attendance:" + key, session, "مفتوحة", audit)), 140);
        sessions.AddAction("⌖ تغيير القاعة", "#FF4A72A8", (_, _) => OnSession(session =>
        {
            // A locked session is refused before the room list is even offered.
            if (IsLocked(session)) { Tell(owner, "ألغِ قفل الحصة قبل تغيير القاعة.", title, MessageBoxImage.Warning); return; }
            // Cancelling the room choice returns null and leaves the session as it was.
            var room = WorkspaceUi.ChooseRecord(owner, "اختيار القاعة", store.GetRecords("rooms").Select(item => ("قاعة", item)));
            if (room is null) return;
            // A false result from the service is shown as a warning, and nothing is audited.
            if (!SessionGenerationService.ChangeRoom(store, key, session, room))
            {
                Tell(owner, "الحصة لا ترتبط بفوجها الحالي (تغيّر اسمه أو أستاذه)، فلا تتغير قاعتها.", title, MessageBoxImage.Warning);
                return;
            }
            // The audit line records the group name and the display of the chosen room.
            audit("تغيير قاعة حصة", session["group"] + " ← " + WorkspaceUi.Display(room));
        }), 140);
        sessions.AddAction("＋ تعويض", "#FF7A609E", (_, _) => OnSession(session =>
        {
            // Make-up additions, like room changes, are refused on a locked session.
            if (IsLocked(session)) { Tell(owner, "ألغِ قفل الحصة أولاً.", title, MessageBoxImage.Warning); return; }
            // The service supplies the students that may join this session as a make-up.
            var student = WorkspaceUi.ChooseRecord(owner, "تلميذ الحصة التعويضية",
                SessionGenerationService.MakeupCandidates(store, key, session).Select(item => ("تلميذ", item)));
            if (student is null) return;
            // When the service refuses the student, a warning is shown and nothing is audited.
            if (!SessionGenerationService.AddMakeupStudent(store, key, session, student))
            {
                Tell(owner, "تعذرت إضافة التلميذ إلى الحصة التعويضية.", title, MessageBoxImage.Warning);
                return;
            }
            audit("تعويض حصة", WorkspaceUi.Display(student) + " • " + session["group"]);
        }), 120);

        // The new programme row is prefilled with the group id in both parentId and groupId, the
        // group's display text and its teacher, so the filter matches it straight away. When Add
        // returns a saved record, the tab is filtered again with that row selected.
        programme.AddPortalAction("＋ البرنامج", color, (_, _) =>
        {
            // Adding programme rows needs a selected group, since each row is tied to one.
            if (groups.Selected is not DataRecord group) return;
            var id = group.Id.ToString(Inv);
            // The saved record is only used when Add returns one; a cancelled form leaves the tab
            // as it was.
            if (programme.Add(new DataRecord { ["parentId"] = id, ["groupId"] = id, ["group"] = WorkspaceUi.Display(group), ["teacher"] = group["teacher"] }) is DataRecord saved)
                Scope(programme, Belongs, saved.Id);
        }, 130);
        programme.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => programme.Edit());

        // A late row is settled in the payment window on its own student, group and period; the
        // payments it created are then set against the late row.
        void Settle(RecordListPanel panel, string storageKey, bool supplemental)
        {
            // Settling needs both a selected group and a selected late row.
            if (groups.Selected is not DataRecord group || panel.Selected is not DataRecord due) return;
            LatePaymentRequest? request;
            string error;
            // The supplemental path works on the extra-session late list under its own storage
            // key. The standard path works from the module key. Both fill the request or an error
            // text.
            var ready = supplemental
                ? LatePaymentWorkflow.TryPrepareSupplemental(store, storageKey, group, due, out request, out error)
                : LatePaymentWorkflow.TryPrepareStandard(store, key, group, due, out request, out error);
            // Any refusal shows the error the Try method gave, and no payment window opens.
            if (!ready || request is null) { Tell(owner, error, title, MessageBoxImage.Warning); return; }
            // The payment window opens on the request's student and target, with the period key,
            // source reference and outstanding amount passed in, so the payments it creates are
            // booked against this debt.
            var window = new StudentPaymentWindow(owner, store, request.Student, "بوابة " + title,
                request.Target.Id, request.PeriodKey, request.SourceReference, request.Outstanding);
            // If the window is closed without confirming, or creates no payment, the late row is
            // left untouched.
            if (window.ShowDialog() != true || window.CreatedPayments.Count == 0) return;
            // Reconcile sets the created payments against the late row and returns the amount
            // still owed. It is logged with "0.##", so 1500.50 prints as 1500.5 and 2000.00 as
            // 2000.
            var remaining = LatePaymentWorkflow.Reconcile(store, storageKey, due, request, window.CreatedPayments);
            audit("تسديد تأخر الدفع", $"{WorkspaceUi.Display(request.Student)} • {request.PeriodKey} • الباقي {remaining:0.##}");
            // Both the late tab and the payments tab have changed, so both are filtered again.
            Scope(panel, Belongs);
            Scope(payments, Belongs);
        }
        late.AddAction("$ دفع المتأخر", "#FF4D9D78", (_, _) => Settle(late, "late:" + key, false), 140);
        extraLate.AddAction("$ دفع الحصة الإضافية", "#FF4D9D78", (_, _) => Settle(extraLate, extraLateKey, true), 170);
        // The same follow-up the reception writes for a late payer, kept in the group's own
        // reminders tab where the module has one.
        var remindersKey = ModuleBlueprints.For(key).Tabs.Contains("تذكير الدفعات") ? key + ":تذكير الدفعات" : "payment-reminders";
        late.AddAction("⏰ تذكير", "#FFB07345", (_, _) =>
        {
            if (late.Selected is not DataRecord due) return;
            // The whole list is read, the new reminder goes in at index 0 so it shows first, and
            // the list is written back as one.
            var reminders = store.GetRecords(remindersKey);
            reminders.Insert(0, new DataRecord
            {
                ["code"] = $"REM-{DateTime.Now:yyyyMMddHHmmssfff}", ["date"] = Today(), ["student"] = due["student"], ["studentId"] = due["studentId"],
                ["group"] = due["group"], ["amount"] = due["amount"], ["status"] = "بانتظار المتابعة", ["note"] = due["periodLabel"]
            });
            store.SetRecords(remindersKey, reminders);
            // Refreshing all tabs shows the new reminder when the reminders tab belongs to this
            // module.
            RefreshTabs();
            audit("تذكير بالدفع", due["student"] + " • " + due["periodLabel"]);
            Tell(owner, "أُضيف التذكير إلى تذكيرات الدفع.", title);
        }, 120);

        // The students of the group, through their student-group links.
        var studentGrid = WorkspaceUi.DataGridFor(ModuleCatalog.Find("students"));
        studentGrid.SelectionMode = DataGridSelectionMode.Extended;
        // Students come through the group's "student-group" relations. A null source clears the
        // grid when no group is selected.
        void RefreshStudents() => studentGrid.ItemsSource = groups.Selected is DataRecord group
            ? store.GetRelated(group.Id, "student-group", "students", false) : null;
        refreshers.Add(RefreshStudents);
        content["التلاميذ"] = WorkspaceUi.WithActionRail(studentGrid,
            ("＋ إضافة تلميذ", color, (_, _) =>
            {
                if (groups.Selected is not DataRecord group) return;
                var student = WorkspaceUi.ChooseRecord(owner, "اختيار تلميذ", store.GetRecords("students").Select(item => ("تلميذ", item)));
                if (student is null) return;
                // Linking a student only adds the relation; the student record itself is not
                // edited.
                store.AddRelation(student.Id, group.Id, "student-group", 0, "نشط", "إضافة من " + title);
                audit("إضافة تلميذ للفوج", WorkspaceUi.Display(student) + " ← " + WorkspaceUi.Display(group));
                RefreshStudents();
            }),
            ("⇄ نقل تلاميذ", "#FF4A72A8", (_, _) =>
            {
                // The selected students are collected first, and both a group and at least one
                // selected student are needed.
                var moving = studentGrid.SelectedItems.OfType<DataRecord>().ToList();
                if (groups.Selected is not DataRecord group || moving.Count == 0) return;
                // Targets are the other groups of the same module list; the current group is left
                // out.
                var target = WorkspaceUi.ChooseRecord(owner, "الفوج الجديد", groups.Records.Where(item => item.Id != group.Id).Select(item => (title, item)));
                if (target is null) return;
                // Each selected student is unlinked from the current group and then linked to the
                // target.
                foreach (var student in moving)
                {
                    store.RemoveRelation(student.Id, group.Id, "student-group");
                    store.AddRelation(student.Id, target.Id, "student-group");
                }
                // The audit line records how many students moved, from which group and to which.
                audit("نقل تلاميذ", $"{moving.Count} • {WorkspaceUi.Display(group)} ← {WorkspaceUi.Display(target)}");
                RefreshStudents();
            }));

        // Only rotations get the round state and balance tabs.
        if (key == "rotations")
        {
            // Rounds of the rotation: a manual "complete" or "cancelled" overrides the computed
            // state until it is cleared.
            var roundGrid = WorkspaceUi.DataGridFor(WorkspaceUi.SubModule("rotation-round-view", "حالة الفوج", color,
                F("globalSession", "ترتيب الحصة"), F("round", "الجولة"), F("sessionInRound", "الحصة في الجولة"), F("date", "التاريخ", "date"),
                F("time", "الوقت"), F("room", "القاعة"), F("sessionStatus", "حالة الحصة"), F("roundStatus", "حالة الجولة"), F("note", "ملاحظات")));
            // RotationRoundService.Build gives one row per session of the rotation, with its round
            // and round status. It is rebuilt on each refresh.
            void RefreshRounds() => roundGrid.ItemsSource = groups.Selected is DataRecord group ? RotationRoundService.Build(store, group) : null;
            refreshers.Add(RefreshRounds);
            // A round command needs a group, a selected round row and a whole-number round.
            // Afterwards the rounds and the sessions tab are both rebuilt, because round changes
            // show in both.
            void OnRound(Action<DataRecord, DataRecord, int> action)
            {
                if (groups.Selected is not DataRecord group || roundGrid.SelectedItem is not DataRecord row
                    || !int.TryParse(row["roundNumber"], NumberStyles.Integer, Inv, out var round)) return;
                action(group, row, round);
                RefreshRounds();
                Scope(sessions, Belongs);
            }
            void MarkRound(DataRecord group, int round, string status)
            {
                // A note is asked for in a one-field form; cancelling leaves the round status
                // unchanged.
                var draft = Ask(owner, store, $"الجولة {round}: {status}", color, new DataRecord(), F("note", "ملاحظة", "multiline"));
                if (draft is null) return;
                // The manual status and its note are stored through the service.
                RotationRoundService.SetRoundStatus(store, group, round, status, draft["note"]);
                audit("حالة جولة", $"{WorkspaceUi.Display(group)} • الجولة {round} • {status}");
            }
            content["حالة الفوج"] = WorkspaceUi.WithActionRail(roundGrid,
                ("✓ جولة مكتملة", color, (_, _) => OnRound((group, _, round) => MarkRound(group, round, "مكتملة"))),
                ("⊘ جولة ملغاة", "#FFD9534F", (_, _) => OnRound((group, _, round) => MarkRound(group, round, "ملغاة"))),
                ("↺ الحالة المحسوبة", "#FF777C82", (_, _) => OnRound((group, _, round) =>
                {
                    // Clearing drops the manual status, so the round shows its computed state
                    // again.
                    RotationRoundService.ClearRoundStatus(store, group, round);
                    audit("حالة جولة محسوبة", $"{WorkspaceUi.Display(group)} • الجولة {round}");
                })),
                ("# تغيير رقم الجولة", "#FF4A72A8", (_, _) => OnRound((group, row, _) =>
                {
                    // The round row points to its session through sessionId, compared as text with
                    // the session's id. If no session matches, nothing happens.
                    var session = store.GetRecords("sessions:rotations").FirstOrDefault(item => item.Id.ToString(Inv) == row["sessionId"]);
                    if (session is null) return;
                    // The form is prefilled with the row's current round number.
                    var draft = Ask(owner, store, "رقم الجولة", color, new DataRecord { ["roundNumber"] = row["roundNumber"] }, F("roundNumber", "رقم الجولة", "number"));
                    // A cancelled form or a non-integer answer leaves the round number as it was.
                    if (draft is null || !int.TryParse(draft["roundNumber"], NumberStyles.Integer, Inv, out var number)) return;
                    // The service refuses numbers below 1 and sessions no longer linked to their
                    // current group, as the warning tells the user.
                    if (!SessionGenerationService.ChangeRoundNumber(store, session, number))
                    {
                        Tell(owner, "رقم الجولة يبدأ من 1، والحصة يجب أن ترتبط بفوجها الحالي.", title, MessageBoxImage.Warning);
                        return;
                    }
                    audit("تغيير رقم الجولة", $"{WorkspaceUi.Display(group)} • {session["date"]} • الجولة {number}");
                })));
            // The balance tab is a read-only grid of four computed rows, with no stored list
            // behind it.
            var balanceGrid = WorkspaceUi.DataGridFor(WorkspaceUi.SubModule("rotation-balance-view", "الرصيد", color,
                F("metric", "البيان"), F("amount", "المبلغ", "number"), F("status", "الحالة")));
            // The balance is recomputed from the store on every refresh.
            refreshers.Add(() => balanceGrid.ItemsSource = groups.Selected is DataRecord group ? RotationBalance(store, group) : null);
            content["الرصيد"] = balanceGrid;
        }

        // Adding, editing and printing use the panel's own form and the module's columns.
        groups.AddPortalAction("＋ إضافة", color, (_, _) => groups.Add(), 120);
        groups.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => groups.Edit(), 120);
        // Printing covers the whole group list, not only the selected group.
        groups.AddAction("▣ طباعة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, title, module, groups.Records), 120);
        // Pausing toggles the selected group and saves it at once.
        groups.AddAction("⏸ إيقاف مؤقت", "#FF777C82", (_, _) => TogglePause(groups), 140);
        // With no group selected, the date is generated for every group whose programme has it.
        groups.AddAction("⟳ توليد تاريخ", color, (_, _) =>
        {
            // The date form defaults to today.
            var draft = Ask(owner, store, "توليد تاريخ", color, new DataRecord { ["date"] = Today() }, F("date", "التاريخ", "date"));
            // The entered text is parsed with the invariant culture, so the yyyy-MM-dd form that
            // Today writes is read back. A cancelled form or unreadable date stops the command.
            if (draft is null || !DateTime.TryParse(draft["date"], Inv, DateTimeStyles.None, out var date)) return;
            // The selected group's id limits generation to that group, and 0 is passed when none
            // is selected. The result's Created, AttendanceCreated and Skipped counts feed the
            // message.
            var result = SessionGenerationService.GenerateDate(store, key, date, groups.Selected?.Id ?? 0);
            audit("توليد تاريخ", $"{draft["date"]} • {result.Created} حصة");
            Tell(owner, $"أُنشئت {result.Created} حصة و{result.AttendanceCreated} سطر حضور، وتُرك {result.Skipped} موعد من البرنامج.", title);
            RefreshTabs();
        }, 140);
        groups.AddAction("＋ توليد حصة", color, (_, _) =>
        {
            if (groups.Selected is not DataRecord group) return;
            // The time is prefilled from the group's own time field.
            var draft = Ask(owner, store, "توليد حصة", color, new DataRecord { ["date"] = Today(), ["time"] = group["time"] },
                F("date", "التاريخ", "date"), F("time", "الوقت (سا:د)"));
            if (draft is null || !DateTime.TryParse(draft["date"], Inv, DateTimeStyles.None, out var date)) return;
            // TimeSpan parsing takes "17:00" as seventeen hours; text such as "5pm" fails and
            // shows the format hint.
            if (!TimeSpan.TryParse(draft["time"], Inv, out var time)) { Tell(owner, "اكتب وقت الحصة بصيغة 17:00.", title, MessageBoxImage.Warning); return; }
            // Cancelling the room choice leaves room as null, and the session is still generated,
            // without a room.
            var room = WorkspaceUi.ChooseRecord(owner, "قاعة الحصة (إلغاء: دون قاعة)", store.GetRecords("rooms").Select(item => ("قاعة", item)));
            // A null session means the service refused. Its error text is then shown and nothing
            // is audited.
            var (session, attendanceCount, error) = SessionGenerationService.GenerateSession(store, key, group, date, time, room);
            if (session is null) { Tell(owner, error, title, MessageBoxImage.Warning); return; }
            audit("توليد حصة", $"{WorkspaceUi.Display(group)} • {session["date"]} {session["time"]} • {attendanceCount} حضور");
            RefreshTabs();
        }, 140);
        groups.AddAction("$ دفع", "#FF4D9D78", (_, _) =>
        {
            if (groups.Selected is not DataRecord group) return;
            // Only students linked to this group can be chosen.
            var student = WorkspaceUi.ChooseRecord(owner, "اختيار التلميذ", store.GetRelated(group.Id, "student-group", "students", false).Select(item => ("تلميذ", item)));
            if (student is null) return;
            // The amount is prefilled with the group's fee and can be changed before confirming.
            var draft = Ask(owner, store, "دفع التلميذ: " + WorkspaceUi.Display(student), color, new DataRecord { ["date"] = Today(), ["amount"] = group["fee"] },
                F("date", "التاريخ", "date"), F("amount", "المبلغ", "number"), F("note", "ملاحظات"));
            if (draft is null) return;
            // The module key and a source label naming this screen go with the payment.
            var paid = FinancialWorkflow.PostGroupPayment(store, group, student, draft, key, "بوابة " + title);
            audit("دفع فوج", $"{WorkspaceUi.Display(student)} ← {WorkspaceUi.Display(group)} • {draft["amount"]}");
            // The group payment stays booked when no cash box takes the deposit.
            if (paid is null) Tell(owner, "سُجّلت دفعة الفوج، لكن لم يقبل أي صندوق الإيداع. تحقق من صناديق الاستلام وصلاحياتها.", title, MessageBoxImage.Warning);
            // The tabs are refreshed in both cases, because the group payment itself was recorded.
            RefreshTabs();
        }, 120);
        groups.AddAction("$ دفع الأستاذ", "#FFB07345", (_, _) =>
        {
            // Teacher pay is handed to TeacherCompensationUi for the selected group, with null
            // passed as its fifth argument.
            if (groups.Selected is DataRecord group) TeacherCompensationUi.PayForGroup(owner, store, key, group, null, audit);
        }, 140);
        // Every tab follows the group selection through the shared refreshers.
        groups.SelectionChanged += (_, _) => RefreshTabs();

        var tabs = new TabControl { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 5, 0, 0) };
        // The blueprint's first tab is the group list itself, so it is skipped. Blueprint tabs
        // with no built content are left out.
        foreach (var tab in ModuleBlueprints.For(key).Tabs.Skip(1))
            if (content.TryGetValue(tab, out var element)) tabs.Items.Add(new TabItem { Header = tab, Content = element });
        // The groups sit above and the tabs below in the shared splitter layout.
        return MasterDetail(groups, tabs);
    }

    /// <summary>
    /// Extra sessions: the session is the main record, its attendance and its student payments are
    /// its tabs. An extra session is its own group: its students are linked to it, and its
    /// attendance rows carry its id.
    /// </summary>
    private static UIElement ExtraSessions(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        // The module colour tints the child panels and the command buttons.
        var color = module.Color;
        // The extra-session list is the master panel, and its selection drives both tabs.
        var sessions = new RecordListPanel(owner, store, module, audit, null, false);
        // Rows belong to the selected session the same way group rows belong to a group, with the
        // session in place of the group.
        bool Belongs(DataRecord row) => sessions.Selected is DataRecord session && BelongsToGroup(row, session);
        var attendance = Child(owner, store, audit, "attendance:extra-sessions", "الحضور", color,
            F("date", "التاريخ", "date"), F("student", "التلميذ"), F("group", "الحصة"), F("presence", "الحضور"), F("note", "ملاحظات"));
        var payments = Child(owner, store, audit, "group-payments:extra-sessions", "دفعات التلاميذ", color,
            F("date", "التاريخ", "date"), F("student", "التلميذ"), F("amount", "المبلغ", "number"), F("receipt", "رقم الوصل"), F("status", "الحالة"));
        // Both tabs are filtered again whenever the session selection changes.
        void Refresh() { Scope(attendance, Belongs); Scope(payments, Belongs); }
        sessions.SelectionChanged += (_, _) => Refresh();
        // The session list is not filtered, so after a command it is only reloaded with the same
        // session selected.
        void OnSession(Action<DataRecord> action)
        {
            if (sessions.Selected is not DataRecord session) return;
            action(session);
            Reselect(sessions, session.Id);
        }
        sessions.AddPortalAction("＋ إضافة", color, (_, _) => sessions.Add(), 120);
        sessions.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => sessions.Edit(), 120);
        sessions.AddAction("＋ إضافة تلميذ", color, (_, _) => OnSession(session =>
        {
            var student = WorkspaceUi.ChooseRecord(owner, "اختيار تلميذ", store.GetRecords("students").Select(item => ("تلميذ", item)));
            if (student is null) return;
            // The student is linked straight to the session with a "حاضر" status and a note naming
            // extra sessions.
            store.AddRelation(student.Id, session.Id, "student-group", 0, "حاضر", "حصة إضافية");
            audit("إضافة تلميذ لحصة إضافية", WorkspaceUi.Display(student) + " ← " + WorkspaceUi.Display(session));
        }), 140);
        sessions.AddAction("✓ الجميع حاضر", "#FF4D9D78", (_, _) => OnSession(session =>
        {
            // The service finds a session's group through its parentId; here that is the session.
            var own = session.Clone();
            own["parentId"] = session.Id.ToString(Inv);
            var marked = SessionGenerationService.MarkEveryonePresent(store, "extra-sessions", own);
            audit("الجميع حاضر", $"{WorkspaceUi.Display(session)} • {marked}");
            Tell(owner, $"سُجّل حضور {marked} تلميذاً.", module.TitleAr);
        }), 140);
        // For extra sessions the sessions list is the module's own "extra-sessions" list, not a
        // "sessions:" list.
        sessions.AddAction("🔒 تصديق وقفل", color, (_, _) => OnSession(session => SetSessionState(owner, store, "extra-sessions", "attendance:extra-sessions", session, "مصدّقة ومقفلة", audit)), 140);
        sessions.AddAction("🔓 إلغاء القفل", "#FF777C82", (_, _) => OnSession(session => SetSessionState(owner, store, "extra-sessions", "attendance:extra-sessions", session, "مفتوحة", audit)), 140);
        sessions.AddAction("$ دفع الأستاذ", "#FFB07345", (_, _) => OnSession(session =>
        {
            // The amount defaults to the session's teacherFee.
            var draft = Ask(owner, store, "أجر الأستاذ: " + WorkspaceUi.Display(session), color, new DataRecord { ["date"] = Today(), ["amount"] = session["teacherFee"] },
                F("date", "التاريخ", "date"), F("amount", "المبلغ", "number"), F("note", "ملاحظات"));
            if (draft is null) return;
            // The amount text is turned into a number by FinancialWorkflow.Number, and the current
            // user is passed along. The returned payment's person and amount are logged and shown.
            var payment = AndroidBusinessOnlineWorkflow.PostExtraTeacherPayroll(store, session, FinancialWorkflow.Number(draft["amount"]), draft["date"], draft["note"], PermissionRuntime.CurrentUser);
            audit("دفع أجر حصة إضافية", $"{payment["person"]} • {payment["amount"]}");
            Tell(owner, $"صُرف {payment["amount"]} من صندوق الرواتب.", module.TitleAr);
        }), 140);
        // Deleting goes through the panel's own delete.
        sessions.AddAction("× حذف", "#FFD9534F", (_, _) => sessions.Delete(), 120);
        var tabs = new TabControl { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 5, 0, 0) };
        tabs.Items.Add(new TabItem { Header = "الحضور", Content = attendance });
        tabs.Items.Add(new TabItem { Header = "دفعات التلاميذ", Content = payments });
        return MasterDetail(sessions, tabs);
    }

    /// <summary>
    /// The waiting list: waiting groups, each launched once into a real group, and the courses
    /// waiting to open.
    /// </summary>
    private static UIElement WaitingList(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        // The waiting list has two independent lists in top-level tabs, with no master and detail
        // link between them.
        var color = module.Color;
        var root = new TabControl { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };
        // The waiting groups are built with the panel's shorter constructor, unlike the master
        // panels elsewhere here.
        var waiting = new RecordListPanel(owner, store, module, audit);
        waiting.AddAction("＋ إضافة تلميذ", color, (_, _) =>
        {
            // Adding a student needs a selected waiting group.
            if (waiting.Selected is not DataRecord entry) return;
            var student = WorkspaceUi.ChooseRecord(owner, "اختيار تلميذ", store.GetRecords("students").Select(item => ("تلميذ", item)));
            if (student is null) return;
            // The student is linked to the waiting entry with the same "student-group" relation
            // used by real groups. Launching later carries these links to the new group.
            store.AddRelation(student.Id, entry.Id, "student-group");
            audit("إضافة تلميذ لقائمة الانتظار", WorkspaceUi.Display(student) + " ← " + WorkspaceUi.Display(entry));
        }, 140);
        waiting.AddAction("🚀 إطلاق الفوج", color, (_, _) =>
        {
            if (waiting.Selected is not DataRecord entry) return;
            // The group type is picked from three in-memory records, one per target module. Each
            // shows the catalog title, or the raw key when the catalog has no such module.
            var kind = WorkspaceUi.ChooseRecord(owner, "نوع الفوج", new[] { "rotations", "monthly-groups", "formations" }
                .Select(target => ("نوع الفوج", new DataRecord { ["name"] = ModuleCatalog.Find(target)?.TitleAr ?? target, ["module"] = target })));
            if (kind is null) return;
            // Launching stops if no teacher is chosen.
            var teacher = WorkspaceUi.ChooseRecord(owner, "الأستاذ", store.GetRecords("teachers").Select(item => ("أستاذ", item)));
            if (teacher is null) return;
            var draft = Ask(owner, store, "إطلاق الفوج", color,
                new DataRecord { ["title"] = string.IsNullOrWhiteSpace(entry["requested"]) ? entry["name"] : entry["requested"], ["start"] = Today(), ["fee"] = entry["fee"] },
                F("title", "اسم الفوج / الدورة"), F("start", "تاريخ البداية", "date"), F("fee", "تعريفة التلميذ", "number"));
            if (draft is null) return;
            // The service creates the group in the chosen module and links the waiting students,
            // as the message reports. It returns the new group, whose display is logged.
            var group = SecondaryWorkflowService.LaunchWaitingGroup(store, entry, kind["module"], draft["title"], teacher, draft["start"], FinancialWorkflow.Number(draft["fee"]));
            audit("إطلاق فوج الانتظار", WorkspaceUi.Display(entry) + " ← " + WorkspaceUi.Display(group));
            Tell(owner, $"أُنشئ «{WorkspaceUi.Display(group)}» في {kind["name"]} ورُبط به تلاميذ الانتظار.", module.TitleAr);
            // The entry is reselected after the launch so its updated state shows.
            Reselect(waiting, entry.Id);
        }, 140);
        waiting.AddAction("⏸ إيقاف مؤقت", "#FF777C82", (_, _) => TogglePause(waiting), 140);
        waiting.AddAction("▣ طباعة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, module.TitleAr, module, waiting.Records), 120);
        // This storage key serves as both the submodule key and the panel's list key for the
        // courses tab.
        const string coursesKey = "waiting-list:الدورات المنتظرة";
        var coursesModule = WorkspaceUi.SubModule(coursesKey, "الدورات المنتظرة", color,
            F("date", "التاريخ", "date"), F("group", "الدورة"), F("amount", "التعريفة", "number"), F("status", "الحالة"), F("note", "ملاحظات"));
        // The courses tab stores its own list under that key and has only a print command added
        // here.
        var courses = new RecordListPanel(owner, store, coursesModule, audit, coursesKey);
        courses.AddAction("▣ طباعة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, "الدورات المنتظرة", coursesModule, courses.Records), 120);
        root.Items.Add(new TabItem { Header = "أفواج الانتظار", Content = waiting });
        root.Items.Add(new TabItem { Header = "الدورات المنتظرة", Content = courses });
        return root;
    }

    /// <summary>
    /// Articles with their stock movements (purchase and sale lines, losses) and the articles at or
    /// under their minimum.
    /// </summary>
    private static UIElement Articles(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        // The articles, their movements and the low-stock list are three top-level tabs.
        var root = new TabControl { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };
        var articles = new RecordListPanel(owner, store, module, audit);
        // The blueprint's status commands, as the Android client runs them: block toggles the
        // blocked status, stop disables the article.
        void SetStatus(string action, Func<DataRecord, string> status)
        {
            if (articles.Selected is not DataRecord article) return;
            // The new status is worked out from the current one. Block toggles: a status
            // containing "محظور" becomes "نشط", and any other becomes "محظور". Stop always sets
            // "معطل".
            article["status"] = status(article);
            // The changed article is written back through the panel, with the action name in the
            // audit text.
            articles.Write(article, false, action + ": " + module.TitleAr);
        }
        articles.AddAction("⊘ حظر", "#FF777C82", (_, _) => SetStatus("حظر", article => article["status"].Contains("محظور") ? "نشط" : "محظور"), 120);
        articles.AddAction("■ إيقاف", "#FF777C82", (_, _) => SetStatus("إيقاف", _ => "معطل"), 120);
        // The stock count exports the current article list as a CSV file named for the stock
        // count.
        articles.AddAction("⇩ جرد", "#FF4A72A8", (_, _) => WorkspaceUi.ExportRecords(owner, "جرد المخزون.csv", module, articles.Records), 120);
        articles.AddAction("▣ طباعة", "#FF4D9D78", (_, _) => WorkspaceUi.PrintRecords(owner, module.TitleAr, module, articles.Records), 120);
        var movements = WorkspaceUi.DataGridFor(WorkspaceUi.SubModule("article-movements", "حركة المخزون", module.Color,
            F("date", "التاريخ", "date"), F("type", "العملية"), F("article", "الصنف"), F("quantity", "الكمية", "number"), F("price", "السعر", "number"), F("total", "المجموع", "number")));
        // The low-stock grid reuses the articles module's own columns.
        var below = WorkspaceUi.DataGridFor(module);
        void Refresh()
        {
            // Movements are rebuilt for the selected article; with none selected the grid is
            // cleared.
            movements.ItemsSource = articles.Selected is DataRecord article ? StockMovements(store, article) : null;
            // An article is listed when its quantity is at or under its minimum. Quantity 3 with
            // minimum 5 is listed, 5 with 5 is listed, and 6 with 5 is not.
            below.ItemsSource = articles.Records.Where(row => FinancialWorkflow.Number(row["quantity"]) <= FinancialWorkflow.Number(row["minimum"])).ToList();
        }
        articles.SelectionChanged += (_, _) => Refresh();
        // Grids inside the tabs raise SelectionChanged through the tab control as well.
        root.SelectionChanged += (_, args) => { if (ReferenceEquals(args.OriginalSource, root)) Refresh(); };
        root.Items.Add(new TabItem { Header = "الأصناف", Content = articles });
        root.Items.Add(new TabItem { Header = "حركة المخزون", Content = movements });
        root.Items.Add(new TabItem { Header = "تحت الحد الأدنى", Content = below });
        return root;
    }

    /// <summary>
    /// Purchases, sales and invoices: the documents above, their lines and payments below. Headers
    /// are saved through SaveDocumentHeader (total, paid and status are the services' own), lines
    /// through AddStockLine or a copy of a sale, payments through the cash box.
    /// </summary>
    private static UIElement Documents(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        // The module key picks the behaviour: invoices get no payments tab and no cancel or
        // payment commands, and only purchases get the note command.
        var key = module.Key;
        var color = module.Color;
        // Tab titles are read at indexes 1 and 2, so the blueprint must list at least two tabs,
        // and a third for purchases and sales.
        var tabTitles = ModuleBlueprints.For(key).Tabs;
        // The current user is read once, when the screen is built, and every command here passes
        // that value.
        var user = PermissionRuntime.CurrentUser;
        var documents = new RecordListPanel(owner, store, module, audit, null, false);
        // The header fields SaveDocumentHeader takes, in the order of the module's form.
        var headerFields = new[] { "number", "date", "customer", "supplier", "discount", "tax", "stamp", "note" };
        // The header form keeps only those fields present in the module, in the module's field
        // order.
        var headerModule = WorkspaceUi.SubModule(key, module.TitleAr, color, module.Fields.Where(field => headerFields.Contains(field.Key)).ToArray());
        // Lines are stored per module under "lines:" plus the key and tied to their document by
        // parentId.
        var lines = Child(owner, store, audit, "lines:" + key, tabTitles[1], color,
            F("article", "الصنف"), F("quantity", "الكمية", "number"), F("price", "السعر", "number"), F("total", "المجموع", "number"), F("note", "ملاحظة"), F("status", "الحالة"));
        // Invoices have no payments tab, so payments stays null and every payment command below is
        // skipped.
        var payments = key == "invoices" ? null : Child(owner, store, audit, "document-payments:" + key, tabTitles[2], color,
            F("date", "التاريخ", "date"), F("amount", "المبلغ", "number"), F("cashbox", "الصندوق"), F("status", "الحالة"), F("note", "ملاحظات"));
        var balance = WorkspaceUi.Label("", 13, FontWeights.SemiBold);
        // A line or payment belongs to the selected document when its parentId equals the
        // document's id as invariant text.
        bool Belongs(DataRecord row) => documents.Selected is DataRecord document && row["parentId"] == document.Id.ToString(Inv);
        void Refresh()
        {
            Scope(lines, Belongs);
            if (payments is not null) Scope(payments, Belongs);
            // Totals come from the service each time, not from stored fields. Total 1000, paid 400
            // and remaining 600 show as "المجموع: 1000 دج • المدفوع: 400 دج • الباقي: 600 دج".
            var shown = documents.Selected is DataRecord document ? SecondaryWorkflowService.BalanceForDocument(store, key, document) : null;
            // The label is emptied when no document is selected.
            balance.Text = shown is null ? "" : $"المجموع: {shown.Total:0.##} دج • المدفوع: {shown.Paid:0.##} دج • الباقي: {shown.Remaining:0.##} دج";
        }
        documents.SelectionChanged += (_, _) => Refresh();
        void Save(DataRecord draft, bool isNew)
        {
            // The draft is edited in the header form; cancelling saves nothing.
            if (new RecordDialog(owner, headerModule, draft, isNew, store).ShowDialog() != true) return;
            // The service stores the header and returns the saved record, which is reselected by
            // its id.
            var saved = AndroidBusinessOnlineWorkflow.SaveDocumentHeader(store, key, draft);
            audit((isNew ? "إضافة: " : "تعديل: ") + module.TitleAr, WorkspaceUi.Display(saved));
            Reselect(documents, saved.Id);
        }
        // A new document starts with today's date and the current user.
        documents.AddPortalAction("＋ إضافة", color, (_, _) => Save(new DataRecord { ["date"] = Today(), ["user"] = user }, true), 120);
        // Editing passes document.Clone() as the draft, so the form fills from the selected
        // document's values.
        documents.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => { if (documents.Selected is DataRecord document) Save(document.Clone(), false); }, 120);
        if (key != "invoices")
        {
            // Cancelling a document gives back its stock, cancels its payments with their cash and
            // keeps it in the list as cancelled.
            documents.AddAction("× حذف", "#FFD9534F", (_, _) =>
            {
                // A cancelled reason form yields null and stops the command.
                if (documents.Selected is not DataRecord document || Reason(owner, store, color) is not string reason) return;
                // The service does the cancelling and receives the user and the reason.
                SecondaryWorkflowService.CancelDocument(store, key, document, user, reason);
                audit("إلغاء: " + module.TitleAr, WorkspaceUi.Display(document) + " • " + reason);
                Reselect(documents, document.Id);
            }, 120);
            documents.AddAction("$ إضافة دفعة", "#FF4D9D78", (_, _) =>
            {
                if (documents.Selected is not DataRecord document) return;
                // The payment defaults to the document's remaining balance, written with "0.##":
                // 600.00 becomes "600" and 12.5 stays "12.5".
                var remaining = SecondaryWorkflowService.BalanceForDocument(store, key, document).Remaining;
                var draft = Ask(owner, store, "دفعة: " + WorkspaceUi.Display(document), color,
                    new DataRecord { ["date"] = Today(), ["amount"] = remaining.ToString("0.##", Inv) },
                    F("date", "التاريخ", "date"), F("amount", "المبلغ", "number"), F("note", "ملاحظات"));
                if (draft is null) return;
                // The cash box is chosen with a flag that is true only for purchases. Closing the
                // choice stops the payment.
                var box = OnlineDesktopRuntime.ChooseCashbox(owner, store, key == "purchases", key);
                if (box is null) return;
                // The payment is posted with the chosen box's code and the amount as a number.
                SecondaryWorkflowService.PostDocumentPayment(store, key, document, FinancialWorkflow.Number(draft["amount"]), draft["date"], draft["note"], box["code"], user);
                audit("دفعة: " + module.TitleAr, $"{WorkspaceUi.Display(document)} • {draft["amount"]}");
                Reselect(documents, document.Id);
            }, 140);
        }
        if (key == "purchases")
            documents.AddAction("ⓘ ملاحظة", "#FF777C82", (_, _) =>
            {
                if (documents.Selected is not DataRecord document) return;
                // The draft is a clone of the whole document with only the note field shown.
                // SaveDocumentHeader therefore receives every other header value as it was.
                var draft = Ask(owner, store, "ملاحظة: " + WorkspaceUi.Display(document), color, document.Clone(), F("note", "ملاحظات", "multiline"));
                if (draft is null) return;
                AndroidBusinessOnlineWorkflow.SaveDocumentHeader(store, key, draft);
                audit("ملاحظة: " + module.TitleAr, WorkspaceUi.Display(document));
                Reselect(documents, document.Id);
            }, 120);
        // The print button label depends on the module; invoices get an Arabic and a French print.
        var print = key switch { "purchases" => "▣ طباعة الوصل", "sales" => "▣ طباعة", _ => "▣ طباعة بالعربية" };
        // The invoice also prints with French labels.
        void Print(bool french)
        {
            if (documents.Selected is not DataRecord document) return;
            // Purchases name their supplier; sales and invoices name their customer.
            var party = key == "purchases" ? document["supplier"] : document["customer"];
            // The French print uses a French title line and French column labels. Both versions
            // print only the lines whose parentId is the selected document.
            WorkspaceUi.PrintRecords(owner, french ? $"Facture N° {document["number"]} • Client : {party} • Total : {document["total"]} DA" : $"{module.TitleAr} {document["number"]} • {party} • المجموع {document["total"]} دج",
                french ? WorkspaceUi.SubModule("lines:" + key, "Détails", color, F("article", "Désignation"), F("quantity", "Quantité", "number"), F("price", "Prix unitaire", "number"), F("total", "Montant", "number"))
                    : WorkspaceUi.SubModule("lines:" + key, tabTitles[1], color, F("article", "الصنف"), F("quantity", "الكمية", "number"), F("price", "السعر", "number"), F("total", "المجموع", "number")),
                store.GetRecords("lines:" + key).Where(Belongs));
        }
        documents.AddAction(print, "#FF4D9D78", (_, _) => Print(false), 150);
        // The French print is added only for invoices.
        if (key == "invoices") documents.AddAction("▣ طباعة بالفرنسية", "#FF4D9D78", (_, _) => Print(true), 160);

        // Invoices take their lines by copying a chosen sale; purchases and sales add one article
        // line at a time.
        if (key == "invoices")
            lines.AddAction("＋ إضافة من بيع", color, (_, _) =>
            {
                if (documents.Selected is not DataRecord invoice) return;
                // Any sale can be chosen for copying, not only sales of the invoice's customer.
                var sale = WorkspaceUi.ChooseRecord(owner, "اختيار بيع لنسخ بنوده", store.GetRecords("sales").Select(item => ("بيع", item)));
                if (sale is null) return;
                // The service copies the sale's lines into the invoice.
                AndroidBusinessOnlineWorkflow.CopyInvoiceFromSale(store, invoice, sale);
                audit("نسخ بنود بيع إلى فاتورة", WorkspaceUi.Display(sale) + " ← " + WorkspaceUi.Display(invoice));
                Reselect(documents, invoice.Id);
            }, 150);
        else
            lines.AddAction("＋ إضافة بند", color, (_, _) =>
            {
                if (documents.Selected is not DataRecord document) return;
                var article = WorkspaceUi.ChooseRecord(owner, "اختيار الصنف", store.GetRecords("articles").Select(item => ("صنف", item)));
                if (article is null) return;
                // Quantity and unit price are always asked. A cost field is added for sales only,
                // and a note field comes last.
                var fields = new List<FieldDefinition> { F("quantity", "الكمية", "number"), F("price", "سعر الوحدة", "number") };
                // A sale records the purchase cost of what it sells; a purchase's cost is its price.
                if (key == "sales") fields.Add(F("costPrice", "تكلفة شراء الوحدة", "number"));
                fields.Add(F("note", "ملاحظة"));
                var draft = Ask(owner, store, "بند: " + WorkspaceUi.Display(article), color,
                    new DataRecord { ["quantity"] = "1", ["price"] = article[key == "purchases" ? "buyPrice" : "salePrice"], ["costPrice"] = article["buyPrice"] }, fields.ToArray());
                if (draft is null) return;
                var price = FinancialWorkflow.Number(draft["price"]);
                // The price is sent twice for purchases, as price and as cost, so a purchase's
                // cost equals its price.
                AndroidBusinessOnlineWorkflow.AddStockLine(store, key, document, article, FinancialWorkflow.Number(draft["quantity"]), price,
                    key == "sales" ? FinancialWorkflow.Number(draft["costPrice"]) : price, draft["note"]);
                audit("إضافة بند مخزون", $"{WorkspaceUi.Display(article)} × {draft["quantity"]}");
                Reselect(documents, document.Id);
            }, 130);
        // This command exists only where there is a payments tab, so never for invoices.
        payments?.AddAction("× حذف الدفعة", "#FFD9534F", (_, _) =>
        {
            // It needs a selected document, a selected payment and a given reason.
            if (documents.Selected is not DataRecord document || payments.Selected is not DataRecord payment || Reason(owner, store, color) is not string reason) return;
            SecondaryWorkflowService.CancelDocumentPayment(store, key, payment, user, reason);
            audit("إلغاء دفعة: " + module.TitleAr, $"{WorkspaceUi.Display(document)} • {payment["amount"]} • {reason}");
            Reselect(documents, document.Id);
        }, 140);

        var tabs = new TabControl { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 5, 0, 0) };
        tabs.Items.Add(new TabItem { Header = tabTitles[1], Content = lines });
        if (payments is not null) tabs.Items.Add(new TabItem { Header = tabTitles[2], Content = payments });
        // The balance line is docked at the top, and the tabs, added last, fill the rest of the
        // detail area.
        var detail = new DockPanel();
        DockPanel.SetDock(balance, Dock.Top);
        detail.Children.Add(balance);
        detail.Children.Add(tabs);
        return MasterDetail(documents, detail);
    }

    /// <summary>
    /// Losses: each takes its quantity off the article through PostLoss; deleting one cancels it
    /// and gives the quantity back.
    /// </summary>
    private static UIElement Losses(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        // The losses list is a single panel with no tabs.
        var color = module.Color;
        var losses = new RecordListPanel(owner, store, module, audit, null, false) { Margin = new Thickness(10) };
        // The article is chosen from the list and the value is the service's.
        var form = WorkspaceUi.SubModule("losses", module.TitleAr, color, module.Fields.Where(field => field.Key is not ("article" or "value")).ToArray());
        void Post(DataRecord article, DataRecord draft, bool isNew)
        {
            if (new RecordDialog(owner, form, draft, isNew, store).ShowDialog() != true) return;
            // PostLoss stores the loss against the article and returns the saved loss, whose
            // article and quantity are logged.
            var loss = SecondaryWorkflowService.PostLoss(store, article, draft);
            audit((isNew ? "إضافة: " : "تعديل: ") + module.TitleAr, $"{loss["article"]} • {loss["quantity"]}");
            // The saved loss is reselected after the list reloads.
            Reselect(losses, loss.Id);
        }
        losses.AddPortalAction("＋ إضافة", color, (_, _) =>
        {
            // A loss is only started once an article is picked.
            var article = WorkspaceUi.ChooseRecord(owner, "اختيار الصنف", store.GetRecords("articles").Select(item => ("صنف", item)));
            if (article is not null) Post(article, new DataRecord { ["date"] = Today() }, true);
        }, 120);
        losses.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) =>
        {
            if (losses.Selected is not DataRecord loss) return;
            // Editing finds the loss's article through articleId as text. If it no longer exists,
            // a warning is shown and the form never opens.
            var article = store.GetRecords("articles").FirstOrDefault(item => item.Id.ToString(Inv) == loss["articleId"]);
            if (article is null) { Tell(owner, "الصنف غير موجود.", module.TitleAr, MessageBoxImage.Warning); return; }
            Post(article, loss.Clone(), false);
        }, 120);
        losses.AddAction("× حذف", "#FFD9534F", (_, _) =>
        {
            if (losses.Selected is not DataRecord loss || Reason(owner, store, color) is not string reason) return;
            // Deleting goes through the service with the current user and the reason.
            SecondaryWorkflowService.DeleteLoss(store, loss, PermissionRuntime.CurrentUser, reason);
            audit("إلغاء: " + module.TitleAr, $"{loss["article"]} • {reason}");
            Reselect(losses, loss.Id);
        }, 120);
        return losses;
    }

    /// <summary>
    /// The rotation's balance: collected student payments, the teacher's due for its completed
    /// rounds (its flat fee per round when no teacher is linked), the students' arrears, and
    /// payments less the teacher's due.
    /// </summary>
    private static List<DataRecord> RotationBalance(DataStore store, DataRecord group)
    {
        // Completed rounds are the round rows whose status starts with "مكتملة", grouped by round
        // number so a round with several sessions counts once. Round 1 with three sessions and
        // round 2 with two, all complete, give a count of 2.
        var completed = RotationRoundService.Build(store, group).Where(row => row["roundStatus"].StartsWith("مكتملة", StringComparison.OrdinalIgnoreCase))
            .GroupBy(row => row["roundNumber"]).ToList();
        // Collected money is the sum of this group's rotation payments whose status does not
        // contain "ملغ".
        var paid = store.GetRecords("group-payments:rotations").Where(row => BelongsToGroup(row, group) && !row["status"].Contains("ملغ"))
            .Sum(row => FinancialWorkflow.Number(row["amount"]));
        // Arrears are the sum of the group's rows in the rotation late list.
        var arrears = store.GetRecords("late:rotations").Where(row => BelongsToGroup(row, group)).Sum(row => FinancialWorkflow.Number(row["amount"]));
        var teacher = TeacherCompensationService.FindTeacherForGroup(store, group);
        // With no teacher found, the due is the group's teacherFee times the completed rounds:
        // 3000 × 2 gives 6000. Otherwise each round's expected amount comes from
        // TeacherCompensationService, given the round key and the first row's "round" value.
        var due = teacher is null
            ? FinancialWorkflow.Number(group["teacherFee"]) * completed.Count
            : completed.Sum(round => TeacherCompensationService.Calculate(store, "rotations", group, teacher, round.Key, round.First()["round"]).Expected);
        // Amounts are written with "0.##" in the invariant culture.
        DataRecord Row(string metric, decimal amount, string status) => new() { ["metric"] = metric, ["amount"] = amount.ToString("0.##", Inv), ["status"] = status };
        // The net row is payments less the teacher's due; arrears are shown but not subtracted.
        // Paid 20000 and due 6000 give 14000.
        return [Row("دفعات التلاميذ المحصلة", paid, "محصل"), Row("مستحق الأستاذ المحتسب", due, $"{completed.Count} جولات مكتملة"),
            Row("متأخرات التلاميذ", arrears, ""), Row("الرصيد الصافي للفوج", paid - due, "")];
    }

    /// <summary>
    /// Lists every stock movement of one article by merging the purchase lines, sale lines and
    /// losses that refer to it.
    /// </summary>
    private static List<DataRecord> StockMovements(DataStore store, DataRecord article)
    {
        // A row matches by articleId or by the article's display text, so rows that only carry the
        // article name are still found.
        var id = article.Id.ToString(Inv);
        var name = WorkspaceUi.Display(article);
        var rows = new List<DataRecord>();
        foreach (var key in new[] { "purchases", "sales" })
        {
            // The documents are read once per list, so each line can look up its parent's date.
            var documents = store.GetRecords(key);
            foreach (var line in store.GetRecords("lines:" + key).Where(row => row["articleId"] == id || row["article"] == name))
            {
                // Each movement is a clone of its line, with the type and date set on the clone.
                var movement = line.Clone();
                movement["type"] = key == "purchases" ? "شراء" : "بيع";
                // Lines carry no date of their own, so it comes from the parent document. A
                // missing parent leaves it empty.
                movement["date"] = documents.FirstOrDefault(document => document.Id.ToString(Inv) == line["parentId"])?["date"] ?? "";
                rows.Add(movement);
            }
        }
        // Losses keep their own date and are marked as the loss type.
        foreach (var loss in store.GetRecords("losses").Where(row => row["articleId"] == id || row["article"] == name))
        {
            var movement = loss.Clone();
            movement["type"] = "خسارة";
            rows.Add(movement);
        }
        // Rows come out as all purchases, then all sales, then losses, without sorting by date.
        return rows;
    }

    /// <summary>
    /// Validation as the reception does it: locking marks every attendance row of the session that
    /// is still blank as absent. Unlocking opens the session again.
    /// </summary>
    private static void SetSessionState(Window owner, DataStore store, string sessionsKey, string attendanceKey, DataRecord session, string state, Action<string, string> audit)
    {
        // Nothing changes unless the user answers Yes to the confirmation.
        if (OnlineMessageBox.Show(owner, $"تغيير حالة الحصة إلى «{state}»؟", "حالة الحصة", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var id = session.Id.ToString(Inv);
        // Only a state containing "مقفل" fills blanks; unlocking leaves attendance alone.
        if (state.Contains("مقفل"))
        {
            var attendance = store.GetRecords(attendanceKey);
            // An attendance row belongs to the session through sessionId or parentId. Only rows
            // whose presence is blank are set to "غائب", so rows already marked stay as they are.
            foreach (var row in attendance.Where(row => (row["sessionId"] == id || row["parentId"] == id) && string.IsNullOrWhiteSpace(row["presence"])))
                row["presence"] = "غائب";
            // The whole attendance list is written back in one call.
            store.SetRecords(attendanceKey, attendance);
        }
        // The sessions list is read again and the session found by id there. If it is no longer
        // stored, the status is not written and nothing is audited.
        var rows = store.GetRecords(sessionsKey);
        if (rows.FirstOrDefault(row => row.Id == session.Id) is not DataRecord stored) return;
        // The status is written to the stored copy found in the reloaded list, which is then
        // written back.
        stored["status"] = state;
        store.SetRecords(sessionsKey, rows);
        // The audit line records the session, its date and the new state.
        audit("حالة حصة", $"{WorkspaceUi.Display(session)} • {session["date"]} • {state}");
    }

    /// <summary>A paused group takes no generated session (SessionGenerationService reads paused).</summary>
    private static void TogglePause(RecordListPanel list)
    {
        // With no record selected the toggle does nothing.
        if (list.Selected is not DataRecord record) return;
        // Only "نعم", compared without case, counts as paused. Any other value, blank included,
        // turns pause on.
        var pause = !record["paused"].Equals("نعم", StringComparison.OrdinalIgnoreCase);
        // The paused flag and the status change together: "نعم" with "متوقف مؤقتاً", or "لا" with
        // "نشط".
        record["paused"] = pause ? "نعم" : "لا";
        record["status"] = pause ? "متوقف مؤقتاً" : "نشط";
        // Persist saves the list and records the action name with the record's display.
        list.Persist(pause ? "إيقاف مؤقت" : "استئناف", WorkspaceUi.Display(record));
    }

    /// <summary>Locked as SessionGenerationService reads it: validated or closed.</summary>
    private static bool IsLocked(DataRecord session) =>
        session["status"].Contains("مصد", StringComparison.OrdinalIgnoreCase) || session["status"].Contains("مقفل", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The master sits in row 0 and the detail in row 2, with a 7-pixel splitter between them.
    /// </summary>
    private static Grid MasterDetail(UIElement master, UIElement detail)
    {
        var page = new Grid { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };
        // The two content rows split the height 46 to 54, and dragging the splitter resizes them.
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46, GridUnitType.Star) });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7) });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54, GridUnitType.Star) });
        // The master is left in row 0, the Grid default, so no row is set for it.
        page.Children.Add(master);
        var splitter = new GridSplitter
        {
            Height = 7, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
            ResizeDirection = GridResizeDirection.Rows, ResizeBehavior = GridResizeBehavior.BasedOnAlignment, Background = WorkspaceUi.BrushOf("#FFD4DCE0")
        };
        Grid.SetRow(splitter, 1);
        page.Children.Add(splitter);
        Grid.SetRow(detail, 2);
        page.Children.Add(detail);
        return page;
    }

    /// <summary>A stored list of the selected main record, empty until one is selected.</summary>
    private static RecordListPanel Child(Window owner, DataStore store, Action<string, string> audit, string key, string title, string color, params FieldDefinition[] fields)
    {
        // The panel stores its rows under the given key, so Reload reads that list.
        var panel = new RecordListPanel(owner, store, WorkspaceUi.SubModule(key, title, color, fields), audit, key, false);
        // The grid starts empty and is filled by Scope once a main record is selected.
        panel.Grid.ItemsSource = Array.Empty<DataRecord>();
        return panel;
    }

    /// <summary>Reads the list again and shows the rows that belong to the selected main record.</summary>
    private static void Scope(RecordListPanel panel, Func<DataRecord, bool> belongs, long keepId = 0)
    {
        // The panel is reloaded first, so rows written by services since the last read show up.
        panel.Reload();
        var rows = panel.Records.Where(belongs).ToList();
        panel.Grid.ItemsSource = rows;
        // The row with keepId is reselected. With the default of 0, the selection is cleared
        // unless a row has id 0.
        panel.Grid.SelectedItem = rows.FirstOrDefault(row => row.Id == keepId);
    }

    /// <summary>Reads the list again after a service changed it and selects the same record.</summary>
    private static void Reselect(RecordListPanel panel, long id)
    {
        // Unlike Scope, no filter is applied; the panel's reloaded records are used as they stand.
        panel.Reload();
        // If the record is no longer in the reloaded list, nothing is selected.
        panel.Grid.SelectedItem = panel.Records.FirstOrDefault(row => row.Id == id);
    }

    /// <summary>The form of one command; the draft holds the values once the user confirms.</summary>
    private static DataRecord? Ask(Window owner, DataStore store, string title, string color, DataRecord draft, params FieldDefinition[] fields) =>
        new RecordDialog(owner, WorkspaceUi.SubModule("learning-stock-form", title, color, fields), draft, true, store).ShowDialog() == true ? draft : null;

    /// <summary>The reason a cancellation asks for; the services refuse an empty one.</summary>
    private static string? Reason(Window owner, DataStore store, string color) =>
        Ask(owner, store, "سبب الإلغاء", color, new DataRecord(), F("reason", "السبب", "multiline"))?["reason"];

    /// <summary>
    /// Information is the default icon; warnings pass MessageBoxImage.Warning.
    /// </summary>
    private static void Tell(Window owner, string message, string title, MessageBoxImage icon = MessageBoxImage.Information) =>
        OnlineMessageBox.Show(owner, message, title, MessageBoxButton.OK, icon);

    /// <summary>
    /// Dates are written as yyyy-MM-dd in the invariant culture, the form the date parsing above
    /// reads back.
    /// </summary>
    private static string Today() => DateTime.Today.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Fields are text unless a kind such as "date", "number" or "multiline" is given.
    /// </summary>
    private static FieldDefinition F(string key, string label, string kind = "text") => new(key, label, kind);
}
