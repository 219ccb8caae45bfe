using System.Globalization;
using Android.Webkit;
using Android.Content.PM;
using Android.Graphics;

namespace BraveVio.AndroidClient;

[Activity(Label = "تسيير المدارس", MainLauncher = true, Exported = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
public partial class MainActivity : Activity
{
    private WebView? _printView;
    private Bitmap? _photo;
    private ImageView? _photoView;
    private Action<Bitmap>? _cameraCallback;
    private string? _capturePath;
    private bool _legacyMode;
    internal DataStore Store = null!;
    internal bool IsAdmin;
    internal LinearLayout Body = null!;
    private LinearLayout _page = null!;
    private Action? _current;
    private (string Title, Action Show, string Module)? _activeScreen;
    private readonly Stack<(string Title, Action Show, string Module)> _history = new();
    private string? _activeAccessModule;
    internal string UserName = "";
    private HashSet<string> _permissions = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _modulePermissions = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Action, string Module, string Details)> _recent = new();
    private readonly Dictionary<string, string> _listSearch = new();
    private readonly Dictionary<string, int> _listPage = new();
    private readonly Dictionary<string, ModuleDefinition> _extraDefinitions = new(StringComparer.OrdinalIgnoreCase);
    private string? _nextAccessModule;
    private Android.OS.Handler? _backupHandler;
    private bool _backupRunning;
    private Action<Android.Net.Uri>? _documentCallback;
    private bool _demoMode;
    private DateTime _pausedAt = DateTime.UtcNow;
    private long _boundTeacherId;
    private long _boundEmployeeId;
    private const string Teal = "#087F8C";
    private bool _onlineOperationRunning;
    private const string OnlineDefaultUrl = "https://api.school.example";

    private void NewRecordFlow(string module)
    {
        if (module == "charges") ShowExpense();
        else if (module == "losses") ShowLoss();
        else if (module == "registrations") PickRecord("students", ShowRegistration);
        else if (module == "cash-movements") PickRecord("cashboxes", ShowCashboxOperation);
        else if (module == "badges") ShowBadgeEditor();
        else if (module == "cashboxes") ShowCashboxSettings();
        else EditRecord(module);
    }

    private void RunAction(string module, DataRecord record, string label)
    {
        var l = label.Trim();
        // Reception actions need both the module permission and the command permission for this
        // exact trimmed label; either one missing stops the action before any screen opens.
        if (module == "reception" && l == "تسجيل/تلميذ جديد")
        {
            if (!Can("module:reception") || !PermissionRuntime.CanCommand("reception", l)) { Alert("لا تملك صلاحية تسجيل تلميذ من الاستقبال."); return; }
            EnterRecordContext("reception");
            EditRecord("students", null, null, student => ShowRegistration(student));
            return;
        }
        if (module == "reception" && l == "فتح/تعديل الملف")
        {
            if (!Can("module:reception") || !PermissionRuntime.CanCommand("reception", l)) { Alert("لا تملك صلاحية فتح الملف من الاستقبال."); return; }
            EnterRecordContext("reception");
            var openingStudent = ResolveStudent(record);
            // The student is resolved through the store, and then it must also appear in the rows
            // this account can see, so a file outside the account's scope is refused rather than
            // opened.
            if (openingStudent != null && !Rows("students").Any(row => row.Id == openingStudent.Id))
            {
                Alert("ملف التلميذ خارج نطاق حسابك.");
                return;
            }
            if (openingStudent == null) PickRecord("students", picked => EditRecord("students", picked));
            else EditRecord("students", openingStudent);
            return;
        }
        // A teacher's payment deletion is caught before the general cancel branch below, which
        // would otherwise look for a student receipt and fail for a teacher record.
        if (l.Contains("حذف الدفعة") && module == "teachers") { ShowCancelTeacherPayroll(record); return; }
        if (l.Contains("إلغاء الدفع") || l.Contains("حذف الدفعة"))
        {
            var paymentRecord = ResolvePayment(record);
            if (paymentRecord == null) { Alert("لم يُعثر على وصل التلميذ المرتبط."); return; }
            WfCancelStudentPayment(paymentRecord);
            return;
        }
        if (l.Contains("تحويل الدفع"))
        {
            var paymentRecord = ResolvePayment(record);
            if (paymentRecord == null) { Alert("لم يُعثر على الوصل المرتبط."); return; }
            WfTransferStudentPayment(paymentRecord);
            return;
        }
        // Payment routing depends on the module: teachers and employees go to payroll, learning
        // modules pick a student from the group, and otherwise a numeric studentId is tried before
        // falling back to a picker.
        if (l.Contains("تسديد") || l is "الدفع" or "دفع" or "دفع التلميذ" or "دفع عام")
        {
            if (module == "teachers") ShowTeacherPayroll(record);
            else if (module == "employees") ShowEmployeePayroll(record);
            else if (module == "students") ShowStudentPayment(record);
            else if (LearningModules.Contains(module)) PickFromRecords("تلميذ الفوج", Store.GetRelated(record.Id, "student-group", "students", false), ShowStudentPayment);
            else if (long.TryParse(record["studentId"], out var id) && Store.GetRecord(id) is { } student) ShowStudentPayment(student);
            else PickRecord("students", ShowStudentPayment);
            return;
        }
        if (l.Contains("دفع الأستاذ"))
        {
            if (module == "extra-sessions") ShowExtraTeacherPayroll(record);
            else if (TeacherCompensationService.FindTeacherForGroup(Store, record) is { } teacher) ShowTeacherPayroll(teacher);
            else Alert("اربط أستاذًا بهذا الفوج أولًا.");
            return;
        }
        if (l.Contains("دفع الموظف")) { ShowEmployeePayroll(record); return; }
        if (l.Contains("إضافة دفعة")) { ShowDocumentPayment(module, record); return; }
        if (l.Contains("منح مبلغ")) { ShowCreditOperation(record, false); return; }
        if (l.Contains("استرجاع مبلغ")) { ShowCreditOperation(record, true); return; }
        if (l.Contains("مصروف") && module == "teachers") { ShowExpense(new DataRecord { Values = new Dictionary<string, string> { ["teacher"] = Display(record), ["teacherId"] = record.Id.ToString() } }); return; }
        // The pattern binds as `module == "cashboxes" && (l is ...)`, so these cashbox labels only
        // match inside the cashboxes module.
        if (module == "cashboxes" && l is "إيداع" or "صرف" or "تحويل" or "اعتماد تحويل" or "إدارة صلاحيات") { ShowCashboxOperation(record); return; }
        if (l.Contains("إعارة")) { ShowLoan(record, false); return; }
        if (l.Contains("إرجاع")) { ShowLoan(record, true); return; }
        if (l.Contains("إطلاق الفوج")) { ShowWaitingLaunch(record); return; }
        if (l.Contains("قراءة ملف")) { ShowAttendanceImport(); return; }
        // For SMS, the template record is cloned with Id set to 0 so that saving creates a new
        // message instead of overwriting the template; the parent phone is preferred, with the
        // student's own phone used when it is empty.
        if (l.Contains("إضافة تلميذ"))
        {
            if (module == "sms")
            {
                PickRecord("students", student =>
                {
                    var value = record.Clone();
                    value.Id = 0;
                    value["studentId"] = student.Id.ToString();
                    value["recipient"] = Display(student);
                    value["phone"] = student["parentPhone"].Length > 0 ? student["parentPhone"] : student["phone"];
                    value["status"] = "في صندوق التصدير المحلي";
                    EditRecord("sms", value);
                });
                return;
            }
            ShowTab(module, record, ModuleBlueprints.For(module).Tabs.ToList().IndexOf("التلاميذ"));
            return;
        }
        if (l.Contains("نقل تلاميذ")) { Screen("نقل تلاميذ الفوج", () => MoveStudentsToAnotherGroup(module, record), true); return; }
        if (l == "تسجيل")
        {
            if (ResolveStudent(record) is { } student) ShowRegistration(student);
            else PickRecord("students", ShowRegistration);
            return;
        }
        if (l.Contains("توليد")) { ShowGenerateSessions(module, record); return; }
        if (l == "البرنامج") { ShowProgram(module, record); return; }
        if (l.Contains("الجميع حاضر")) { MarkAttendance(module, record); return; }
        if (l.Contains("تصديق وقفل")) { SessionState(module, record, "مصدّقة ومقفلة"); return; }
        if (l.Contains("إلغاء القفل")) { SessionState(module, record, "مفتوحة"); return; }
        if (l.Contains("إلغاء حصة")) { SessionState(module, record, "ملغاة"); return; }
        if (l.Contains("تغيير القاعة")) { ChangeRoom(module, record); return; }
        if (l.Contains("تعويض")) { ShowMakeup(module, record); return; }
#if UNJOINED
        if (l.Contains("إثبات حضور") || l.Contains("إثبات الحضور")) { ShowPresence(module, record); return; }
#endif
        if (l.Contains("إذن خروج")) { ShowExit(record); return; }
        if (l.Contains("تذكير")) { AddReminder(module, record); return; }
        if (l.Contains("جدول التوقيت")) { ShowSchedule(module, record); return; }
        if (l.Contains("بطاقة التلميذ") || l.Contains("باركود") || l.Contains("طباعة F3"))
        {
            if (module == "badges") ShowBadgeFile(record);
            else ShowBadge(record);
            return;
        }
        if (l.Contains("الصلاحيات") || l is "صلاحيات" or "نسخ الصلاحيات") { ShowUserPermissions(module, record, l.Contains("نسخ")); return; }
        // Block toggles on the current status: any status containing the blocked word becomes
        // active, and everything else becomes blocked.
        if (l.Contains("القائمة السوداء") || l.Contains("الحظر") || l == "حظر" || l.Contains("حظر/تفعيل")) { ChangeState(module, record, record["status"].Contains("محظور") ? "نشط" : "محظور"); return; }
        // The paused flag flips first, and the new status is chosen from the flipped value, so
        // "true" gives paused and "false" gives active.
        if (l.Contains("إيقاف مؤقت")) { record["paused"] = record["paused"] == "true" ? "false" : "true"; ChangeState(module, record, record["paused"] == "true" ? "متوقف مؤقتًا" : "نشط"); return; }
        if (l.Contains("تعطيل") || l == "إيقاف") { ChangeState(module, record, "معطل"); return; }
        if (l == "الشطب") { ChangeState(module, record, "مشطوب"); return; }
        if (l.Contains("تعليم كمقروء")) { ChangeState(module, record, "مقروء"); return; }
        if (l == "تفعيل") { ChangeState(module, record, "نشط"); return; }
        if (l == "تجاهل") { ChangeState(module, record, "متجاهل"); return; }
        // The password value is left out of the shared text; every other field goes out labelled.
        if (l.Contains("نسخ") && !l.Contains("الصلاحيات")) { ShareText(RowDefinition(module).TitleAr, Display(record) + "\n" + string.Join("\n", record.Values.Where(p => p.Key != "password").Select(p => FieldLabel(p.Key) + ": " + p.Value))); return; }
        if (l.Contains("ملاحظة") || l.Contains("تسجيل متابعة")) { EditNote(module, record); return; }
        // The French print check must come before the generic print check, because its label also
        // contains the word for print.
        if (l.Contains("طباعة بالفرنسية")) { PrintFrenchInvoice(record); return; }
        if (l.Contains("طباعة")) { PrintRecords(l, RowDefinition(module, [record]), [record]); return; }
        if (l.Contains("تصدير") || l.Contains("جرد")) { ExportRecords(l, RowDefinition(module), Rows(module)); return; }
        if (l.Contains("التأمين")) { var tab = ModuleBlueprints.For("students").Tabs.ToList().IndexOf("التأمين"); ShowTab("students", record, tab); return; }
        if (l.Contains("اليومية المالية")) { ShowRows("اليومية المالية", "cashbox-movements", Rows("cashbox-movements").Where(r => r["date"] == DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), false); return; }
        if (l.Contains("قائمة المتأخرين")) { ShowDueStudents(); return; }
        if (module == "access-control" && l == "حضور اليوم")
        {
            ShowManualAccessToday();
            return;
        }
        if (l.Contains("تفاصيل دفعات التلاميذ")) { ShowRows(l, "student-payments", Rows("student-payments").Where(r => r["teacher"] == Display(record)), false); return; }
        if (l.Contains("فتح ملف الأستاذ")) { PickRecord("teachers", teacher => ShowRecord("teachers", teacher)); return; }
        if (l.Contains("فتح الحصة")) { ChooseSession("rotations", null, session => ShowRecord("sessions:rotations", session)); return; }
        // This generic "restore amount" match comes after the earlier credit-refund check, so only
        // labels not already handled reach archive restore.
        if (l.Contains("استرجاع")) { RestoreArchivedStudent(record); return; }
        if (l.Contains("حفظ وإفراغ")) { EditRecord(module, record); return; }
        // The order of these generic matches matters: delete, then add, then edit, so a label
        // containing more than one word takes the first branch.
        if (l.Contains("حذف")) { DeleteRecord(module, record); return; }
        if (l.Contains("إضافة")) { NewRecordFlow(module); return; }
        if (l.Contains("تعديل") || l.Contains("فتح/تعديل")) { EditRecord(module, record); return; }
        if (l.Contains("تصفية") || l.Contains("تحديث")) { ShowModule(module); return; }
        if (l == "اعتماد" || l == "حفظ") { ChangeState(module, record, "معتمد"); return; }
        Alert("هذا الإجراء يحتاج اختيار سجل أو نافذة متخصصة: " + l);
    }
    private void ShowManualAccessToday()
    {
        if (!Can("module:access-control") || !PermissionRuntime.CanCommand("access-control", "حضور اليوم"))
        {
            Alert("لا تملك صلاحية تسجيل حضور اليوم.");
            return;
        }
        EnterRecordContext("access-control");
        Screen("حضور محلي يدوي", () =>
        {
            foreach (var personModule in new[] { "students", "teachers", "employees" })
            {
                var kind = personModule == "students" ? "تلميذ" : personModule == "teachers" ? "أستاذ" : "موظف";
                ActionButton($"اختيار {kind}", () => PickRecord(personModule, person =>
                {
                    if (AccessControlService.RecordFromPerson(Store, personModule, person, Clock.NowFields()) is { } presence)
                        ShowRecord(PermissionModules.AccessPresence, presence);
                    else
                        Alert($"تعذر قراءة بيانات حضور {kind}.");
                }));
            }
        }, true);
    }

    /// <summary>
    /// Lookup order: the record itself when it is a visible student, then a numeric studentId, then
    /// a case-insensitive match on the display name. A name match returns the first match, so a
    /// duplicate name returns the first visible student.
    /// </summary>
    private DataRecord? ResolveStudent(DataRecord record) => Rows("students").Any(r => r.Id == record.Id)
        ? Store.GetRecord(record.Id)
        : long.TryParse(record["studentId"], out var id)
            ? Store.GetRecord(id)
            : Rows("students").FirstOrDefault(r => Display(r).Equals(record["student"], StringComparison.OrdinalIgnoreCase));

    private void ShowCancelTeacherPayroll(DataRecord teacher)
    {
        Screen("إلغاء دفعة الأستاذ", () =>
        {
            foreach (var key in new[] { "teachers:دفعات الأساتذة", "teachers:دفعات إضافية" })
                foreach (var payment in Rows(key).Where(p => p["teacherId"] == teacher.Id.ToString() || p["teacher"] == Display(teacher)))
                    ActionButton(payment["date"] + " • " + payment["amount"] + " • " + payment["period"], () => ShowDeleteFinancial(key, payment));
        }, true);
    }

    /// <summary>
    /// A numeric studentPaymentId is used directly. Otherwise a receipt is matched by id, code or
    /// receipt number, and empty codes or receipt numbers never match.
    /// </summary>
    private DataRecord? ResolvePayment(DataRecord record) => long.TryParse(record["studentPaymentId"], out var id)
        ? Store.GetRecord(id)
        : Rows("student-payments").FirstOrDefault(r => r.Id == record.Id || (record["code"].Length > 0 && r["code"] == record["code"]) || (record["receipt"].Length > 0 && r["receipt"] == record["receipt"]));

    private void PickFromRecords(string title, IEnumerable<DataRecord> source, Action<DataRecord> selected) => Screen(title, () => RenderRecords(RowDefinition("students"), source, selected), true);

    /// <summary>
    /// async void: exceptions must be caught here, since no caller awaits this method. Single
    /// throws if the record is no longer present, and that message reaches the alert.
    /// </summary>
    private async void ChangeState(string module, DataRecord record, string state)
    {
        try
        {
            DataRecord? current = null;
            await RunOnlineAtomicAsync(() =>
            {
                var rows = Rows(module);
                current = rows.Single(r => r.Id == record.Id);
                current["status"] = state;
#if UNJOINED
                // Bug reports skip the write-context rules and get only the raw status change.
                if (module != "bug-reports")
                    current = WriteContext(module).Apply(rows, current, Context.Root);
#endif
                SaveRows(module, rows);
                Audit("حالة سجل", module, state);
            });
            // current is assigned inside the atomic block, so it is only read after that block
            // completes without throwing.
            ShowRecord(module, current!);
        }
        catch (Exception exception) { Alert(exception.Message); }
    }


#if UNJOINED
    private void LinkStudent(string module, DataRecord group) => PickRecord("students", student =>
    {
        // The financial window is computed when the student is picked, so the closing date
        // reflects the group's state at that moment and not at the moment of saving.
        var current = LearningWorkspaces.RefreshFinancialState(Store, group, Clock.CompactStamp);
        var link = new DataRecord { ["parentId"] = group.Id.ToString() };
        link["studentJoinDate"] = System.DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        link["studentLeaveDate"] = StudentAcademicTransferService.openCurriculumEnd;
        link["paused"] = "false";
        link["status"] = LearningModuleKeys.Active;
        StudentAcademicTransferService.FinancialWindow(LearningRecords, "student-groups", link, Clock.CompactStamp, current["attendanceBlocked"] == "true", out var closing, out var opening, out var financialComment);
        DateTime.TryParseExact(closing, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var extraClosing);
        // For an hourly comment, when the closing date parses exactly, the action date moves back
        // one day; for example, a closing of 2024-03-10 gives 2024-03-09. Other comments keep the
        // closing date unchanged.
        link["financialActionDate"] = financialComment.Contains("ساعي") && extraClosing.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == closing ? extraClosing.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : closing;
        link["studentId"] = student.Id.ToString();
        link["student"] = DataRecord.FullName(student);
        link["level"] = student["level"];
        Screen("إدخال تلميذ", () =>
        {
            var fields = RowDefinition(module).Fields.Where(field => !IsResponsibilityField(field.Key)).Select(field => new FieldView(field, Input(field.LabelAr, link[field.Key], field.IsMultiline ? 4 : 1, field.IsMultiline))).ToArray();
            var comment = Input("مطابقة بديلة للتعليق المالي", financialComment);
            ActionButton("حفظ الإدخال", () =>
            {
                try
                {
                    var values = fields.ToDictionary(field => field.Field.Key, field => field.Text.Trim());
                    // A blank action date falls back to the computed closing date, so the field
                    // can be cleared without leaving it empty.
                    values["financialActionDate"] = values["financialActionDate"].Length == 0 ? closing : values["financialActionDate"];
                    values["financialComment"] = comment.Text!.Trim();
                    StudentAdmissionService.CreateWithLink(LearningRecords, values, WriteContext("students"), out var saved);
                    Audit("إدخال تلميذ", Display(saved));
                    ShowRecord(module, saved);
                }
                catch (InvalidOperationException exception) { Alert(exception.Message); }
            });
        }, true);
    });
#endif
#if UNJOINED
    private void TransferStudents(string module, DataRecord group) => Screen("نقل تلاميذ الفوج", () =>
    {
        var target = Input("الفوج أو رقمه");
        ActionButton("نقل الناشطين", () =>
        {
            var groups = Tables("groups");
            var map = LearningWorkspaces.DefinitionFor("groups", groups.SelectMany(x => x.Keys).Distinct(StringComparer.Ordinal)).FieldMap;
            var destination = groups.FirstOrDefault(r => Display(r).Equals(target.Text, StringComparison.OrdinalIgnoreCase) || r[map["id"]] == target.Text);
            if (destination == null || destination.Id == group.Id) { Alert("حدد فوجًا مختلفًا موجودًا."); return; }
            DataRecord linkRecord = null!;
            // The transfer continues once EditRecord calls back with the saved link record.
            EditRecord(LearningWorkspaces.GroupEnrollmentModule, null, null, student =>
            {
                linkRecord = student;
                if (linkRecord == null) return;
                var source = LearningWorkspaces.RefreshFinancialState(Store, group, Clock.CompactStamp);
                var targetState = LearningWorkspaces.RefreshFinancialState(Store, destination, Clock.CompactStamp);
                // The transfer goes ahead only when both groups have a financial state marked as
                // attendance blocked.
                if (source == null || source["attendanceBlocked"] != "true" || targetState == null || targetState["attendanceBlocked"] != "true") { Alert("النقل المجاني يتطلب منع التسجيل في كلا الفوجين."); return; }
                if (StudentAcademicTransferService.StudentIds(Rows("student-groups"), group).Count == 0) { Alert("لا يوجد تلاميذ ناشطون بالفوج."); return; }
                StudentAcademicTransferService.MoveToTeacherGroup(Store.GetRecords("students"), LearningWorkspaces.WorkspaceModuleFor("groups"), group, destination, linkRecord, Clock.NowFields());
                Audit("نقل جماعي بين الأفواج", Display(group) + " → " + Display(destination));
                // The count is taken after the move, from links still pointing at the source group,
                // and the new link record is excluded.
                Toast("تم نقل " + Rows("student-groups").Count(r => r.Id != linkRecord.Id && r["parentId"] == group.Id.ToString()) + " تلميذ");
                ShowRecord(module, Store.GetRecord(group.Id)!);
            });
        }); }, true);
#endif

    private void ShowProgram(string module, DataRecord group)
    {
        var key = $"programmes:{module}";
        var definition = new ModuleDefinition(key, "البرنامج الأسبوعي", "", "", "", "", "", new[]{new FieldDefinition("day", "اليوم", "text"), new FieldDefinition("time", "وقت البداية", "text"),
            new FieldDefinition("duration", "مدة الحصة", "number"), new FieldDefinition("room", "القاعة", "text"), new FieldDefinition("note", "ملاحظات", "text")});
        Screen("برنامج " + Display(group), () =>
        {
            var rows = Rows(key).Where(r => LearningStockWorkspaces.BelongsToGroup(r, group)).ToList();
            ActionButton("إضافة موعد", () => { var n = new DataRecord(); n["parentId"] = group.Id.ToString(); n["groupId"] = group.Id.ToString(); n["group"] = Display(group); n["teacher"] = group["teacher"]; EditRecord(key, n, definition, _ => ShowProgram(module, group)); });
            RenderRecords(definition, rows, record => EditRecord(key, record, definition, _ => ShowProgram(module, group)));
            ActionButton("طباعة البرنامج", () => PrintRecords("برنامج " + Display(group), definition, rows));
        }, true);
    }
    private void ChooseSession(string module, DataRecord? group, Action<DataRecord> selected)
    {
        var rows = Rows("sessions:" + module);
        if (group != null) rows = rows.Where(r => LearningStockWorkspaces.BelongsToGroup(r, group)).ToList();
        Screen("اختيار الحصة", () => RenderRecords(RowDefinition("sessions:" + module, rows), rows, selected), true);
    }
    private void ChooseWorkSession(string module, DataRecord? group, Action<string, DataRecord> selected)
    {
        // An extra session is itself the session, so it is used directly with no session picker.
        if (module == "extra-sessions" && group != null)
        {
            selected(module, group);
            return;
        }
        if (module == "reception")
        {
            var choices = new List<(string Module, DataRecord Session)>();
            // Reception gathers sessions from every learning module except the waiting list; extra
            // sessions keep their own key instead of the sessions prefix.
            foreach (var key in LearningModules.Where(key => key != "waiting-list"))
                choices.AddRange(Rows(key == "extra-sessions" ? key : "sessions:" + key).Select(r => (key, r)));
            Screen("اختيار الحصة", () => { foreach (var choice in choices) ActionButton(RowDefinition(choice.Module).TitleAr + " • " + choice.Session["date"] + " " + choice.Session["time"] + " • " + choice.Session["group"], () => selected(choice.Module, choice.Session)); }, true);
            return;
        }
        ChooseSession(module, group, session => selected(module, session));
    }
    private void MarkAttendance(string module, DataRecord group) => ChooseWorkSession(module, group, async (actualModule, session) =>
    {
        try
        {
            // Locked sessions are refused before any online work starts.
            if (session["status"].Contains("مقفل")) { Alert("الحصة مقفلة."); return; }
            var marked = 0;
            await RunOnlineAtomicAsync(() =>
            {
                marked = SessionGenerationService.MarkEveryonePresent(Store, actualModule, session);
                Audit("اثبات حضور", actualModule, session["time"] + " • " + session["group"]);
            });
            Alert("سُجّل حضور " + marked + " تلميذًا.");
        }
        catch (Exception exception) { Alert(exception.Message); }
    });
    private void SessionState(string module, DataRecord group, string state) => ChooseWorkSession(module, group, (actualModule, session) => Confirm("تغيير حالة الحصة إلى «" + state + "»؟", async () =>
    {
        try
        {
            var key = actualModule == "extra-sessions" ? actualModule : "sessions:" + actualModule;
            // Absence marking and the session state change are one atomic online unit.
            await RunOnlineAtomicAsync(() =>
            {
                // When a session is locked, every attendance row for it with a blank presence
                // becomes absent; rows already marked keep their value. Rows are matched by
                // sessionId or parentId.
                if (state.Contains("مقفل"))
                {
                    var attendance = Rows("attendance:" + actualModule);
                    foreach (var row in attendance
                        .Where(r => r["sessionId"] == session.Id.ToString() || r["parentId"] == session.Id.ToString())
                        .Where(r => string.IsNullOrWhiteSpace(r["presence"])))
                    {
                        row["presence"] = "غائب";
                        row["status"] = "غائب";
                    }
                    SaveRows("attendance:" + actualModule, attendance);
                }
                var rows = Rows(key);
                rows.Single(r => r.Id == session.Id)["status"] = state;
                SaveRows(key, rows);
                Audit("حالة حصة", key, state);
            });
            ShowRecord(key, Store.GetRecord(session.Id)!);
        }
        catch (Exception exception) { Alert(exception.Message); }
    }));
    private void ChangeRoom(string module, DataRecord group) => ChooseWorkSession(module, group, (actualModule, session) => PickRecord("rooms", room =>
    {
        try
        {
            // Only the room change checks the lock here, before any write; the "مقف" prefix
            // matches both locked forms.
            if (session["status"].Contains("مقف")) throw new InvalidOperationException("ألغِ قفل الحصة قبل تغيير القاعة.");
            var key = actualModule == "extra-sessions" ? actualModule : "sessions:" + actualModule;
            var rows = Rows(key);
            var target = rows.Single(r => r.Id == session.Id);
            target["room"] = Display(room);
            SaveRows(key, rows);
            Audit("تغيير قاعة", actualModule, Display(room));
            ShowRecord(key, target);
        }
        catch (Exception exception) { Alert(exception.Message); }
    }));
    private void ShowMakeup(string module, DataRecord group) => ChooseWorkSession(module, group, (actualModule, session) => PickFromRecords("تلميذ الحصة التعويضية", SessionGenerationService.MakeupCandidates(Store, actualModule, session), async student =>
    {
        try
        {
            await RunOnlineAtomicAsync(() =>
            {
                // The lock check runs inside the atomic unit, so a failure rolls back together
                // with the makeup insert.
                if (session["status"].Contains("مقف")) throw new InvalidOperationException("ألغِ قفل الحصة أولًا.");
                if (!SessionGenerationService.AddMakeupStudent(Store, actualModule, session, student)) throw new InvalidOperationException("تعذر إضافة حصة التعويض.");
                Audit("تعويض حصة", "attendance:" + actualModule, Display(student));
            });
            Alert("أضيف التلميذ إلى الحصة.");
        }
        catch (Exception exception) { Alert(exception.Message); }
    }));

#if UNJOINED
    private void ShowPresence(string module, DataRecord record)
    {
        if (module == "employees")
        {
            var presenceModule = "employees:الحضور";
            var value = new DataRecord { ["employeeId"] = record.Id.ToString(), ["employee"] = Display(record), ["person"] = Display(record), ["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["presence"] = "حاضر" };
            var definition = new ModuleDefinition(presenceModule, "حضور الموظف", "", "", "", "", "", new[]{new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("time", "وقت الدخول", "text"),
                new FieldDefinition("outTime", "وقت الخروج", "text"), new FieldDefinition("presence", "الحالة", "text"), new FieldDefinition("note", "الملاحظة", "text")});
            EditRecord(presenceModule, value, definition, ShowPresencePrintDialog);
            return;
        }
        var student = ResolveStudent(record);
        if (student == null) { PickRecord("students", selected => ShowPresence(module, selected)); return; }
        var groups = LearningModules.SelectMany(m => Rows(m).Where(r => r["studentId"] == student.Id.ToString()).Select(r => (m, r))).ToList();
        Screen("حضور " + Display(student), () =>
        {
            ActionButton("تحديد فوج الحصة ضمن البرنامج", () => PickFromRecords("البرنامج", groups.Select(g => g.r), group =>
            {
                var definition = RowDefinition("sessions:" + group["program"]);
                var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var matching = Rows("sessions:" + group["program"])
                    .Where(r => r["groupId"] == group["programId"]).ToList();
                // Session choice goes in order: today's session, then the next upcoming one, then
                // the last one. With no sessions at all, a new draft for today is used.
                var session = matching.FirstOrDefault(r => r["date"] == today)
                    ?? matching.FirstOrDefault(r => r["date"].CompareTo(today) >= 0)
                    ?? matching.LastOrDefault();
                if (session == null) session = new DataRecord { ["parentId"] = group["programId"], ["date"] = today };
                EditReplacement(definition, session, "بيانات حضور التلميذ", saved =>
                {
                    if (saved["presence"].Contains("خارج")) AccessControlService.StoreManualException(Store, PermissionModules.StudentGroupExceptions, student, Context.Root, Clock.Stamp, saved["date"], saved["comment"]);
                    else AccessControlService.RecordStudentPresence(Store, student, Clock.NowFields(), saved["date"].Replace("-", "").Substring(0, 8), saved["presence"].Contains("غائب") ? LearningModuleKeys.Absent : LearningModuleKeys.Present);
                    LearningRecords.SaveTeacherSessionAttendance(definition, saved, Clock.CompactStamp); Audit("حضور التلميذ", Display(student));
                    ShowPresencePrintDialog(saved);
                });
            }));
        }, true);
    }
#endif
}
