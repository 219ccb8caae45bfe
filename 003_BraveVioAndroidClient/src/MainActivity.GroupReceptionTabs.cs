/*
 * Builds the tab content that MainActivity shows for learning groups, reception, absences,
 * notifications, amounts and cashboxes. Each method picks what to show from the tab index and,
 * where relevant, a selected record. Rows come from Rows, TabScoped and TabRelated and are
 * filtered, grouped and summed in memory. The results go either to TabList or to an inline Screen
 * made of Text and ActionButton calls. Each method receives a refresh callback and passes it on,
 * but the group state views pass a lambda that re-enters TabGroupState, so a refresh rebuilds
 * their computed rows.
 */
using System.Security.Cryptography;
using System.Data;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Print;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidColor = Android.Graphics.Color;
using AndroidUri = Android.Net.Uri;
using LinqEnumerable = System.Linq.Enumerable;

namespace BraveVio.AndroidClient;
public partial class MainActivity : Activity
{
    /// <summary>
    /// Index 0 lists every row of the module; the other indexes are sub-tabs of one selected group,
    /// chosen by the Arabic label. The label either opens a dedicated view or is mapped to a source
    /// key whose rows are scoped to the group.
    /// </summary>
    private void TabLearning(string module, DataRecord? group, string label, int index, Action refresh)
    {
        // The extra buttons only appear once a group is selected: monthly-groups gets a month
        // state list from MonthlyGroupPeriodService, and formations gets the group state screen.
        if (index == 0) TabList(label, module, Rows(module), module, refresh, true, true, null, null, null, () => { if (group == null) return; if (module == "monthly-groups") ActionButton("حالة الأشهر", () => TabList("حالة الأشهر", "monthly-group-calendar-state", MonthlyGroupPeriodService.Build(Store, group), module, refresh, false, false, null, null, null)); if (module == "formations") ActionButton("حالة الدورة", () => TabGroupState(module, group, "حالة الدورة")); });
        else
        {
            // Every branch below dereferences group with "!", relying on this early return when no
            // selection is accepted.
            if (!TabRequireSelection(module, group, index)) return;
            if (label == "التلاميذ")
            {
                // These are the students linked to this group through "student-group" relations,
                // not the whole students table.
                var scoped = TabRelated(group!, "student-group", "students", false);
                // The add button is shown only if TabAllowsAction permits it. AddRelation and
                // Audit run together inside RunOnlineAtomicAsync, refresh runs only after that
                // succeeds, and any exception's message is shown in an alert.
                TabList(label, "students", scoped, module, refresh, false, false, null, null, null, () => { if (TabAllowsAction(module, "إضافة تلميذ")) ActionButton("إضافة تلميذ للفوج", () => TabPickRecord("students", "اختيار تلميذ", async student => { try { await RunOnlineAtomicAsync(() => { Store.AddRelation(student.Id, group!.Id, "student-group", 0, "", ""); Audit("إضافة تلميذ للفوج", module, Display(student) + " ← " + Display(group!)); }); refresh(); } catch (Exception error) { Alert(error.Message); } })); });
                return;
            }
            if (label == "الحضور") { TabAttendance(module, group!, refresh); return; }
            if (label is "حالة الفوج" or "الرصيد") { TabGroupState(module, group!, label); return; }
            // Known labels map to fixed prefixes plus the module, for example "الحصص" in module
            // rotations gives "sessions:rotations". Any other label falls back to module + ":" +
            // label.
            var source = label switch { "الحصص" => "sessions:" + module, "دفعات التلاميذ" => "group-payments:" + module, "تأخر الدفع" => "late:" + module, "تأخر دفع الحصص الإضافية" => module + ":تأخر الحصص الإضافية", "البرنامج" => "programmes:" + module, _ => module + ":" + label };
            if (module == "extra-sessions" && label == "دفعات التلاميذ") source = "group-payments:extra-sessions";
            var scopedRows = TabScoped(source, group!);
            // This label merges two scoped sources and keeps only the first row for each Id. A row
            // present in both lists therefore appears once, taken from the module's own source.
            if (label == "تأخر دفع الحصص الإضافية") scopedRows = TabScoped(module + ":تأخر الحصص الإضافية", group!).Concat(TabScoped("late:" + module + ":extra-sessions", group!)).GroupBy(row => row.Id).Select(rows => rows.First()).ToList();
            // Adding is allowed only on the programme, payment reminder and exemption tabs. The
            // programme tab also gets the true flag and the "group-programme" key in the call
            // below.
            bool allowAdd = label == "البرنامج" || label is "تذكير الدفعات" or "الإعفاءات";
            TabList(label, source, scopedRows, module, refresh, label == "البرنامج", allowAdd, group!, label == "البرنامج" ? "group-programme" : null, null, () => { if (label == "دفعات التلاميذ") Text("دفعات مرتبطة بالفوج؛ تغيير الدفع يتم من إجراء الدفع لضمان توازن الصندوق."); });
        }
    }
    private void TabAttendance(string module, DataRecord group, Action refresh)
    {
        // The same key serves as list source and attendance definition, and ShowAttendance
        // receives it together with the group when a row is opened.
        var key = "attendance:" + module;
        var scoped = TabScoped(key, group);
        TabList("الحضور", key, scoped, module, refresh, false, false, null, null, TabAttendanceDefinition(key), null, record => ShowAttendance(key, record, module, group, refresh));
    }
    /// <summary>
    /// Rotations get computed views for "حالة الفوج" and "الرصيد". Every other module or title
    /// shows a summary screen built from the group's students, sessions, payments and late records.
    /// </summary>
    private void TabGroupState(string module, DataRecord group, string title)
    {
        if (module == "rotations" && title == "حالة الفوج") { TabList(title, "rotation-round-view", RotationRoundService.Build(Store, group), module, () => TabGroupState(module, group, title), false, false, null, null, TabRowDefinition("rotation-round-view")); return; }
        if (module == "rotations" && title == "الرصيد")
        {
            // A round counts as completed when any of its rows has a roundStatus starting with
            // "مكتملة". Grouping by roundNumber makes each round count once however many rows it
            // has.
            var completed = RotationRoundService.Build(Store, group).Where(row => row["roundStatus"].StartsWith("مكتملة", StringComparison.OrdinalIgnoreCase)).GroupBy(row => row["roundNumber"]).ToList();
            decimal paid = TabScoped("group-payments:rotations", group).Where(row => !TabCancelled(row)).Sum(row => TabNumber(row["amount"]));
            decimal late = TabScoped("late:rotations", group).Sum(row => TabNumber(row["amount"]));
            var teacher = TeacherCompensationService.FindTeacherForGroup(Store, group);
            // With no teacher found, due is teacherFee times the completed round count, so a fee
            // of 2000 and 3 rounds gives 6000. Otherwise each round's Expected value from
            // TeacherCompensationService is summed, using the round key and the "round" field of
            // its first row.
            decimal due = teacher == null ? TabNumber(group["teacherFee"]) * completed.Count : completed.Sum(round => TeacherCompensationService.Calculate(Store, "rotations", group, teacher, round.Key, round.First()["round"]).Expected);
            // The net balance is paid minus due only. Student arrears are shown on their own row
            // and not subtracted, so 10000 paid and 6000 due gives 4000.
            var rows = new[] { TabRow(("metric", "دفعات التلاميذ المحصلة"), ("amount", TabMoney(paid)), ("status", "محصل")), TabRow(("metric", "مستحق الأستاذ المحتسب"), ("amount", TabMoney(due)), ("status", $"{completed.Count} جولات مكتملة")), TabRow(("metric", "متأخرات التلاميذ"), ("amount", TabMoney(late))), TabRow(("metric", "الرصيد الصافي للفوج"), ("amount", TabMoney(paid - due))) };
            TabList(title, "rotation-balance-view", rows, module, () => TabGroupState(module, group, title), false, false, null, null, null);
            return;
        }
        // This screen, unlike the rotation views, totals payments from the student-payments table
        // by matching groupId, skipping cancelled ones.
        Screen(title, () =>
        {
            TabDetails(TabRowDefinition(module), group);
            var students = TabRelated(group, "student-group", "students", false);
            var sessions = TabScoped("sessions:" + module, group);
            var payments = Rows("student-payments").Where(payment => payment["groupId"] == TabId(group) && !TabCancelled(payment)).ToList();
            Text($"التلاميذ: {students.Count}");
            // A session counts as validated when its status contains the substring "مصد".
            Text($"الحصص: {sessions.Count}، المصدقة: {sessions.Count(session => session["status"].Contains("مصد"))}");
            Text($"الدفعات المعتمدة: {payments.Sum(payment => TabNumber(payment["amount"])):N2} دج");
            decimal due = TabScoped("late:" + module, group).Where(row => !TabCancelled(row)).Sum(row => TabNumber(row["amount"]));
            Text($"الباقي في سجلات التأخر: {due:N2} دج");
            // Sessions are grouped by roundNumber, and a blank round key is shown as "غير محددة".
            foreach (var group_ in sessions.GroupBy(session => session["roundNumber"])) Text($"الجولة {(string.IsNullOrWhiteSpace(group_.Key) ? "غير محددة" : group_.Key)}: {group_.Count()} حصص، {group_.Count(row => row["status"].Contains("مصد"))} مصدقة");
        }, true);
    }
    /// <summary>
    /// Index 0 is a dashboard that needs no student. Each other index needs a resolved student;
    /// without one, a picker opens and then reopens reception at the same index with the chosen
    /// person.
    /// </summary>
    private void TabReception(DataRecord? selected, int index, Action refresh)
    {
        // The selection may be the student itself (same Id) or a row that carries a studentId
        // pointing to one.
        DataRecord? student = selected == null ? null : Rows("students").FirstOrDefault(row => row.Id == selected.Id || TabId(row) == selected["studentId"]);
        // As a last resort the student is matched by display name against the selection's
        // "student" field.
        if (student == null && selected != null) student = Rows("students").FirstOrDefault(row => Display(row) == selected["student"]);
        if (index == 0) Screen("لوحة المتابعة والتحليلات", () =>
        {
            Text($"التلاميذ: {Rows("students").Count} — الأساتذة: {Rows("teachers").Count}");
            var today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Today is formatted as invariant yyyy-MM-dd and compared by exact string equality, so
            // only rows whose date is stored in that form are counted.
            Text($"حصص اليوم: {TabGroupKeys.SelectMany(key => Rows("sessions:" + key)).Count(row => row["date"] == today)}");
            Text($"الدفعات غير الملغاة اليوم: {Rows("student-payments").Where(row => row["date"] == today && !TabCancelled(row)).Sum(row => TabNumber(row["amount"])):N2} دج");
            ActionButton("اختيار تلميذ", () => TabPickRecord("students", "اختيار تلميذ", person => ShowTab("reception", person, 1)));
            if (student != null) ActionButton("ملف التلميذ", () => ShowRecord("students", student));
        }, true);
        else if (student == null) TabPickRecord("students", "اختر التلميذ", person => ShowTab("reception", person, index));
        else if (index == 1) TabList("دفع التلميذ", "student-payments", TabRelated(student, "student-payment", "student-payments", true), "reception", refresh, false, false, null, null, null);
        else if (index == 2)
        {
            // Collects the ids of every group the student belongs to, across all group kinds in
            // TabGroupKeys.
            var memberIds = TabGroupKeys.SelectMany(key => TabRelated(student, "student-group", key, true)).Select(TabId).ToHashSet();
            // A session belongs to the student if either its parentId or its groupId is one of
            // those group ids.
            var sessions = TabGroupKeys.SelectMany(key => Rows("sessions:" + key)).Where(session => memberIds.Contains(session["parentId"]) || memberIds.Contains(session["groupId"]));
            TabList("تصديق الحصص", "reception-sessions", sessions, "reception", refresh, false, false, null, null, null);
        }
        else if (index == 3)
        {
            Screen("حالة التلميذ", () =>
            {
                TabDetails(TabRowDefinition("students"), student);
                ActionButton("جدول التوقيت", () => TabScheduleForStudent(student));
                TabInlineRows(TabAttendanceDefinition("student-attendance"), TabAllAttendance().Where(row => row["studentId"] == TabId(student)));
            }, true);
        }
        else
        {
            // Only late rows with a positive amount are listed, gathered across every group kind.
            var rows = TabGroupKeys.SelectMany(key => Rows("late:" + key)).Where(row => row["studentId"] == TabId(student) && TabNumber(row["amount"]) > 0);
            TabList("الجولات التالية غير المدفوعة", "reception-next-unpaid", rows, "reception", refresh, false, false, null, null, null);
        }
    }
    private void TabAbsences(int index, Action refresh)
    {
        if (index == 0) { TabList("الغيابات", "absences", Rows("absences"), "absences", refresh, false, false, null, null, null); return; }
        // Absences are grouped by person and only people with more than one are kept. Dates are
        // ordered as text, the first and last become firstDate and lastDate, and type comes from
        // the group's first row.
        var filtered = Rows("absences").GroupBy(row => row["person"]).Where(group => group.Count() > 1).Select(group => { var dates = group.Select(row => row["date"]).OrderBy(date => date).ToArray(); return TabRow(("person", group.Key), ("type", group.First()["type"]), ("firstDate", dates.First()), ("lastDate", dates.Last()), ("count", group.Count().ToString()), ("status", "غياب متكرر")); });
        TabList("الغياب المزدوج", "double-absences", filtered, "absences", refresh, false, false, null, null, null);
    }
    private void TabNotifications(int index, Action refresh)
    {
        // Each notification row gets a mark-as-read action that reuses the same refresh.
        if (index == 0) { TabList("الإشعارات", "notifications", Rows("notifications"), "notifications", refresh, false, false, null, null, null, null, record => AddMarkReadAction(record, refresh)); return; }
        if (index == 1) {
            // The Where overload passes each key's position in TabGroupKeys to CanAlert, so the
            // order of TabGroupKeys decides which payment alert permission applies to each group
            // kind.
            var due = TabGroupKeys
                .Where((key, alertIndex) => PermissionRuntime.CanAlert("payments", alertIndex))
                .SelectMany(key => Rows("late:" + key)).Where(row => TabNumber(row["amount"]) > 0 && !TabCancelled(row));
            TabList("استحقاقات الدفع", "late:rotations", due, "notifications", refresh, false, false, null, null, TabRowDefinition("reception-next-unpaid"));
            return;
        }
        // Without the learning alert permission the list is empty. With it, it shows attendance
        // rows whose presence is blank or "غائب".
        var absences = PermissionRuntime.CanAlert("learning", 0) ? TabAllAttendance().Where(row => string.IsNullOrWhiteSpace(row["presence"]) || row["presence"] == "غائب") : LinqEnumerable.Empty<DataRecord>();
        TabList("تنبيهات الحضور", "attendance:rotations", absences, "notifications", refresh, false, false, null, null, TabAttendanceDefinition("attendance-alerts"));
    }
    private void TabAmounts(int index, Action refresh)
    {
        // Only approved ("معتمد") movements count. Deposits ("إيداع") are income and spends
        // ("صرف") are expenses, so 900 in and 400 out gives a net of 500.
        var movements = TabVisibleCashMovements().Where(row => row["status"] == "معتمد").ToList();
        if (index == 0) Screen("ملخص المبالغ", () => { decimal income = movements.Where(row => row["type"] == "إيداع").Sum(row => TabNumber(row["amount"])); decimal expenses = movements.Where(row => row["type"] == "صرف").Sum(row => TabNumber(row["amount"])); Text($"المداخيل: {income:N2} دج"); Text($"المصاريف: {expenses:N2} دج"); Text($"صافي الحركة النقدية: {income - expenses:N2} دج"); }, true);
        else TabList(index == 1 ? "المداخيل" : "المصاريف", "cashbox-movements", movements.Where(row => row["type"] == (index == 1 ? "إيداع" : "صرف")), "amounts", refresh, false, false, null, null, null);
    }
    /// <summary>
    /// The final branch builds one balance row per visible box: opening balance + approved deposits
    /// − approved spends + approved transfers in − approved transfers out, so 1000 + 500 − 200 +
    /// 300 − 100 = 1500.
    /// </summary>
    private void TabCashboxes(DataRecord? box, int index, Action refresh)
    {
        var visible = TabVisibleCashboxes();
        // A selected box outside the visible set stops every tab with an alert before anything is
        // listed.
        if (box != null && !LinqEnumerable.Any(visible, row => row.Id == box.Id)) { Alert("لا تملك صلاحية الوصول إلى هذا الصندوق."); return; }
        if (index == 0) { TabList("الصناديق", "cashboxes", visible, "cashboxes", refresh, false, false, null, null, null); return; }
        // A transfer is listed when either end is a visible box. When a box is selected, one of
        // its ends must also be that box.
        var ids = visible.Select(TabId).ToHashSet();
        if (index == 1) TabList("حركات الصندوق", "cashbox-movements", TabVisibleCashMovements().Where(row => box == null || row["cashboxId"] == TabId(box)), "cashboxes", refresh, false, false, null, null, null);
        else if (index == 2) TabList("التحويلات", "cashbox-transfers", Rows("cashbox-transfers").Where(row => (ids.Contains(row["fromId"]) || ids.Contains(row["toId"])) && (box == null || row["fromId"] == TabId(box) || row["toId"] == TabId(box))), "cashboxes", refresh, false, false, null, null, null);
        else if (index == 3) Screen("صلاحيات الصناديق", () =>
        {
            foreach (var record in visible)
            {
                Text(record["name"]);
                // Prints each permission-related field of the box with its display label.
                foreach (var key in new[] { "custodianName", "custodianUser", "viewUsers", "depositUsers", "spendUsers", "transferTargets", "receiveSources" }) Text(TabFieldLabel(key) + ": " + record[key]);
                // Only admins get the buttons to edit the box's permissions or its settings.
                if (IsAdmin) { ActionButton("تعديل صلاحيات • " + record["name"], () => Screen("صلاحيات " + record["name"], () => TabEditCashboxPermissions(record), true)); ActionButton("إعداد الصندوق • " + record["name"], () => EditRecord("cashboxes", record)); }
            }
            Text("تحتاج صلاحية عامة للقبض أو الصرف بالإضافة إلى السماح داخل الصندوق. التحويل والاعتماد محصوران بالمدير العام.");
        }, true);
        else TabList("تقرير الأرصدة", "cashbox-balances", visible.Select(record => { var movements = TabVisibleCashMovements().Where(row => row["cashboxId"] == TabId(record) && row["status"] == "معتمد"); decimal incoming = movements.Where(row => row["type"] == "إيداع").Sum(row => TabNumber(row["amount"])); decimal outgoing = movements.Where(row => row["type"] == "صرف").Sum(row => TabNumber(row["amount"])); var transfers = Rows("cashbox-transfers").Where(row => row["status"] == "معتمد"); decimal transferIn = transfers.Where(row => row["toId"] == TabId(record)).Sum(row => TabNumber(row["amount"])); decimal transferOut = transfers.Where(row => row["fromId"] == TabId(record)).Sum(row => TabNumber(row["amount"])); return TabRow(("name", record["name"]), ("openingBalance", record["openingBalance"]), ("incoming", TabMoney(incoming)), ("outgoing", TabMoney(outgoing)), ("transferIn", TabMoney(transferIn)), ("transferOut", TabMoney(transferOut)), ("balance", TabMoney(TabNumber(record["openingBalance"]) + incoming - outgoing + transferIn - transferOut))); }), "cashboxes", refresh, false, false, null, null, TabDefinition("cashbox-balances", "تقرير الأرصدة", ("name", "الصندوق", "text"), ("openingBalance", "الرصيد الافتتاحي", "number"), ("incoming", "المداخيل", "number"), ("outgoing", "المصاريف", "number"), ("transferIn", "تحويلات داخلة", "number"), ("transferOut", "تحويلات خارجة", "number"), ("balance", "الرصيد", "number")), null, null);
    }
}
