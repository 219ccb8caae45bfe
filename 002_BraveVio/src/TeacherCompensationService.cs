/*
 * Works out how much a teacher is owed for one group over one period, and records that amount as a
 * paid salary with a matching cashbox withdrawal. GroupsForTeacher finds the teacher's groups
 * across three group modules. Calculate gathers the period's sessions, attendance, eligible
 * students and earlier payouts, then picks one pay rule from the group's fields or the global
 * settings. Post takes a Calculate result and pays exactly its Outstanding amount. Because Post
 * writes a payment that later Calculate runs count as Paid, calling Calculate again after Post
 * gives zero Outstanding.
 */
using System.Globalization;

namespace BraveVio;

internal static class TeacherCompensationService
{
    /// <summary>
    /// Keeps the module key with the group because Calculate uses it to choose the session,
    /// attendance and payment stores.
    /// </summary>
    internal sealed record TeacherGroupOption(string ModuleKey, DataRecord Group);

    /// <summary>
    /// Outstanding is Expected minus Paid, rounded and clamped at zero, so an overpaid period shows
    /// 0 and never a negative amount.
    /// </summary>
    internal sealed record CompensationResult(
        string ModuleKey,
        DataRecord Group,
        DataRecord Teacher,
        string PeriodKey,
        string PeriodLabel,
        string Criterion,
        int SessionCount,
        int ValidSessionCount,
        int StudentCount,
        int PresentCount,
        int AbsentCount,
        decimal Expected,
        decimal Paid,
        decimal Outstanding,
        string Note);

    /// <summary>
    /// Results come in module order (rotations, monthly-groups, formations) and store order within
    /// each module. A group is added at most once, because it gets a single MatchesTeacher check.
    /// </summary>
    internal static IReadOnlyList<TeacherGroupOption> GroupsForTeacher(DataStore store, DataRecord teacher)
    {
        var result = new List<TeacherGroupOption>();
        foreach (var module in new[] { "rotations", "monthly-groups", "formations" })
        {
            foreach (var group in store.GetRecords(module))
            {
                if (MatchesTeacher(group, teacher))
                {
                    result.Add(new TeacherGroupOption(module, group));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the first teacher in "teachers" store order that MatchesTeacher accepts, or null
    /// when none does.
    /// </summary>
    internal static DataRecord? FindTeacherForGroup(DataStore store, DataRecord group) => ResolveTeacher(store, group);

    internal static CompensationResult Calculate(
        DataStore store,
        string moduleKey,
        DataRecord group,
        DataRecord teacher,
        string periodKey,
        string periodLabel)
    {
        // periodKey is a round number for rotations and a yyyy-MM month for monthly-groups; other
        // modules ignore it.
        var sessions = SessionsForPeriod(store, moduleKey, group, periodKey).ToList();
        // Ids are turned into invariant strings because attendance rows hold sessionId as text.
        var sessionIds = sessions.Select(item => item.Id.ToString(CultureInfo.InvariantCulture)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var attendanceModule = "attendance:" + moduleKey;
        var attendance = store.GetRecords(attendanceModule)
            .Where(item => sessionIds.Contains(item["sessionId"]))
            .ToList();
        // Present and absent are counted per attendance row, not per student: one student present
        // at three sessions adds 3. A row with neither marker counts toward neither total.
        var present = attendance.Count(item => item["presence"].Contains("حاضر", StringComparison.OrdinalIgnoreCase));
        var absent = attendance.Count(item => item["presence"].Contains("غائب", StringComparison.OrdinalIgnoreCase));
        // A session is valid unless its status contains the cancellation marker; for example, 10
        // sessions with 2 cancelled gives 8.
        var validSessions = sessions.Count(item => !item["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase));
        var studentIds = store.GetRelated(group.Id, "student-group", "students", false)
            .Select(item => item.Id)
            .ToHashSet();
        // Students are the group's related students, minus exempt ones when IsEligible's setting
        // asks for that.
        var students = store.GetRecords("students")
            .Where(item => studentIds.Contains(item.Id))
            .Where(student => IsEligible(store, group, student))
            .ToList();
        var feeMode = group["teacherPayMode"];
        // The percent marker is checked first, so it wins if both markers appear. Per-session pay
        // applies only when teacherPayMode has neither marker.
        var percentMode = feeMode.Contains("نسبة", StringComparison.OrdinalIgnoreCase);
        var fixedMode = feeMode.Contains("ثابت", StringComparison.OrdinalIgnoreCase);
        var perSessionMode = !percentMode && !fixedMode && IsPayBySession(group);
        var teacherFee = Number(group["teacherFee"]);
        var studentFee = Number(group["fee"]);
        // The default value lacks the payments marker, so groups with no explicit mode fall to the
        // final count-based branch.
        var globalMode = store.Data.Settings.GetValueOrDefault("teacherPayMode", "الدفع الكامل");

        decimal expected;
        if (percentMode)
        {
            var studentPeriodPayments = StudentPaymentsForPeriod(store, group, moduleKey, periodKey);
            // A teacherFee of 100 or less is taken as a percentage. A larger one is read as an
            // amount and turned into a share of the student fee: 1500 of 3000 gives 50. A zero
            // student fee gives ratio 0, so expected is 0. Example: 20000 collected at 30 percent
            // gives 6000.
            var ratio = teacherFee <= 100 ? teacherFee : studentFee > 0 ? teacherFee / studentFee * 100 : 0;
            expected = studentPeriodPayments * ratio / 100;
        }
        else if (fixedMode)
        {
            // Fixed pay is one amount per period, whatever the session or student counts.
            expected = teacherFee;
        }
        else if (perSessionMode)
        {
            // Example: 8 valid sessions at a teacherFee of 500 gives 4000.
            expected = validSessions * teacherFee;
        }
        else if (globalMode.Contains("دفعات", StringComparison.OrdinalIgnoreCase))
        {
            // The teacher gets teacherFee/studentFee of what was collected: 12000 collected, with
            // fee 3000 and teacherFee 1000, gives 4000. With no student fee it falls back to
            // students × teacherFee.
            var studentPeriodPayments = StudentPaymentsForPeriod(store, group, moduleKey, periodKey);
            expected = studentFee > 0 ? studentPeriodPayments * teacherFee / studentFee : students.Count * teacherFee;
        }
        else
        {
            var countedStudents = students.Count;
            // The default absence mode contains the deduction marker, so by default only students
            // present at least once are paid for.
            var attendanceMode = store.Data.Settings.GetValueOrDefault("teacherAbsentMode", "خصم الغياب");
            if (attendance.Count > 0 && attendanceMode.Contains("خصم", StringComparison.OrdinalIgnoreCase))
            {
                // Counts distinct numeric studentId values with at least one present row in the
                // period. If that count is zero, the full eligible count is kept.
                var presentStudents = attendance
                    .Where(item => item["presence"].Contains("حاضر", StringComparison.OrdinalIgnoreCase))
                    .Select(item => item["studentId"])
                    .Where(value => long.TryParse(value, out _))
                    .Distinct()
                    .Count();
                if (presentStudents > 0) countedStudents = presentStudents;
            }
            expected = countedStudents * teacherFee;
        }

        // decimal.Round with two places uses banker's rounding, so 10.125 becomes 10.12.
        expected = decimal.Round(Math.Max(0, expected), 2);
        // Paid sums earlier teacher payments for the same group id, module (case-insensitive) and
        // exact periodKey, leaving out cancelled ones.
        var paid = store.GetRecords("teachers:دفعات الأساتذة")
            .Where(item => item["groupId"] == group.Id.ToString(CultureInfo.InvariantCulture) &&
                           item["groupModule"].Equals(moduleKey, StringComparison.OrdinalIgnoreCase) &&
                           item["periodKey"] == periodKey &&
                           !item["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase))
            .Sum(item => Number(item["amount"]));
        // Criterion and note follow the same order of checks as the expected branches, so they
        // always describe the rule that was applied.
        var criterion = percentMode
            ? "نسبة مئوية من مدفوعات التلاميذ"
            : fixedMode ? "أجر ثابت للفترة" : perSessionMode ? "بالدفع حسب الحصة" :
            globalMode.Contains("دفعات", StringComparison.OrdinalIgnoreCase) ? "بالنسبة إلى دفعات التلاميذ" : "بالعدد/الحضور";
        var note = percentMode
            ? "المعيار: النسبة المئوية المحددة في الفوج من مدفوعات التلاميذ المحصلة."
            : fixedMode ? "المعيار: مبلغ ثابت محدد في ملف الفوج لهذه الفترة." :
            perSessionMode ? "المعيار الأصلي: عدد الحصص الصحيحة × تعريفة الأستاذ للحصة." :
            globalMode.Contains("دفعات", StringComparison.OrdinalIgnoreCase)
                ? "المعيار الأصلي: نسبة تعريفة الأستاذ من مبالغ التلاميذ المحصلة في الفترة."
                : "المعيار الأصلي: عدد التلاميذ المحتسبين بعد تطبيق سياسة الغياب والإعفاء.";
        return new CompensationResult(
            moduleKey,
            group,
            teacher,
            periodKey,
            periodLabel,
            criterion,
            sessions.Count,
            validSessions,
            students.Count,
            present,
            absent,
            expected,
            paid,
            decimal.Round(Math.Max(0, expected - paid), 2),
            note);
    }

    internal static DataRecord? Post(DataStore store, CompensationResult result, string user)
    {
        // When the store needs atomic online calls, the whole body runs again inside RunAtomic,
        // and the inner call's result is returned.
        if (store.OnlineNeedsAtomic)
        {
            DataRecord? onlineResult = null;
            store.RunAtomic(() => onlineResult = Post(store, result, user));
            return onlineResult;
        }
        // The scope stays open until the method returns, so it covers every write below.
        using var onlineCallScope = store.BeginOnlineCall(nameof(TeacherCompensationService), nameof(Post), new { result, user });

        // Returns null here and also when no cashbox is found, so null alone does not tell the
        // caller which case happened.
        if (result.Outstanding <= 0) return null;
        var payment = new DataRecord();
        payment["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // parentId and teacherId both hold the teacher id.
        payment["parentId"] = result.Teacher.Id.ToString(CultureInfo.InvariantCulture);
        payment["teacherId"] = result.Teacher.Id.ToString(CultureInfo.InvariantCulture);
        payment["person"] = WorkspaceUi.Display(result.Teacher);
        payment["groupId"] = result.Group.Id.ToString(CultureInfo.InvariantCulture);
        payment["group"] = WorkspaceUi.Display(result.Group);
        payment["groupModule"] = result.ModuleKey;
        payment["periodKey"] = result.PeriodKey;
        payment["periodLabel"] = result.PeriodLabel;
        payment["criterion"] = result.Criterion;
        payment["sessionCount"] = result.SessionCount.ToString(CultureInfo.InvariantCulture);
        payment["validSessionCount"] = result.ValidSessionCount.ToString(CultureInfo.InvariantCulture);
        payment["studentCount"] = result.StudentCount.ToString(CultureInfo.InvariantCulture);
        payment["presentCount"] = result.PresentCount.ToString(CultureInfo.InvariantCulture);
        payment["absentCount"] = result.AbsentCount.ToString(CultureInfo.InvariantCulture);
        // The "0.##" format drops trailing zeros: 4000.50 is written as "4000.5". The amount field
        // is what Calculate later sums as Paid.
        payment["expected"] = result.Expected.ToString("0.##", CultureInfo.InvariantCulture);
        payment["paidBefore"] = result.Paid.ToString("0.##", CultureInfo.InvariantCulture);
        payment["amount"] = result.Outstanding.ToString("0.##", CultureInfo.InvariantCulture);
        payment["type"] = "أجر أستاذ حسب الفوج";
        payment["status"] = "مدفوع";
        payment["user"] = user;
        payment["note"] = result.Note;
        var payments = store.GetRecords("teachers:دفعات الأساتذة");
        // The new payment goes first in the list, and the whole list is written back.
        payments.Insert(0, payment);
        store.SetRecords("teachers:دفعات الأساتذة", payments);
        store.AddRelation(result.Teacher.Id, payment.Id, "teacher-payment", result.Outstanding, "مدفوع", result.PeriodLabel);
        store.AddRelation(result.Group.Id, payment.Id, "group-teacher-payment", result.Outstanding, "مدفوع", result.PeriodLabel);
        // Ids are padded to six digits: id 42 gives SAL-000042, and the cashbox key
        // SAL-CASH-000042.
        var referenceNumber = $"SAL-{payment.Id:000000}";
        // The cashbox comes from the salaryCashbox setting, or "FIN" when that setting is missing.
        var movement = FinancialWorkflow.UpsertCashboxMovement(
            store,
            $"SAL-CASH-{payment.Id:000000}",
            payment["date"],
            store.Data.Settings.GetValueOrDefault("salaryCashbox", "FIN"),
            "صرف",
            result.Outstanding,
            referenceNumber,
            $"أجر الأستاذ: {WorkspaceUi.Display(result.Teacher)} • {WorkspaceUi.Display(result.Group)} • {result.PeriodLabel}",
            user,
            "teachers:دفعات الأساتذة",
            payment.Id,
            "معتمد",
            "");
        // The payment stays stored with a pending status. That status lacks the cancellation
        // marker, so later Calculate runs still count it as Paid.
        if (movement == null)
        {
            payment["status"] = "معلّق - لا يوجد صندوق رواتب نشط";
            store.SetRecords("teachers:دفعات الأساتذة", payments);
            return null;
        }

        // Cashbox details are copied onto the payment and saved again before the payment is linked
        // to the movement.
        payment["cashbox"] = movement["cashbox"];
        payment["cashboxId"] = movement["cashboxId"];
        payment["cashboxMovementId"] = movement.Id.ToString(CultureInfo.InvariantCulture);
        store.SetRecords("teachers:دفعات الأساتذة", payments);
        store.AddRelation(payment.Id, movement.Id, "teacher-payment-cashbox", result.Outstanding, "معتمد", "صرف أجر أستاذ");
        return payment;
    }

    private static IEnumerable<DataRecord> SessionsForPeriod(DataStore store, string moduleKey, DataRecord group, string periodKey)
    {
        // A session belongs to the group when its parentId or groupId equals the group id.
        var sessions = store.GetRecords("sessions:" + moduleKey)
            .Where(item => BelongsToGroup(item, group));
        if (moduleKey == "rotations")
        {
            // For rotations, a session is kept only if its id matches a row that
            // RotationRoundService builds with roundNumber equal to periodKey.
            var ids = RotationRoundService.Build(store, group)
                .Where(row => row["roundNumber"] == periodKey)
                .Select(row => row.Id)
                .ToHashSet();
            return sessions.Where(item => ids.Contains(item.Id));
        }

        if (moduleKey == "monthly-groups")
        {
            return sessions.Where(item => IsMonth(item["date"], periodKey));
        }

        // Formations and other modules get all of the group's sessions, whatever the period.
        return sessions;
    }

    private static decimal StudentPaymentsForPeriod(DataStore store, DataRecord group, string moduleKey, string periodKey)
    {
        // A payment is linked to the group by id or by matching display name, and only tuition
        // payments count.
        var payments = store.GetRecords("student-payments")
            .Where(item => (item["groupId"] == group.Id.ToString(CultureInfo.InvariantCulture) ||
                            item["group"].Equals(WorkspaceUi.Display(group), StringComparison.OrdinalIgnoreCase)) &&
                           StudentPaymentService.IsTuitionPayment(item))
            .ToList();
        if (moduleKey == "rotations")
        {
            // Payments with no round (round 0) get a round from their month's place among the
            // sorted distinct months: the second-earliest month counts as round 2.
            var legacyMonths = payments
                .Where(item => StudentPaymentService.PaymentRound(item) == 0)
                .Select(item => StudentPaymentService.MonthKey(item["period"]))
                .Where(value => value != null)
                .Cast<string>()
                .Distinct()
                .OrderBy(value => value)
                .ToList();
            payments = payments
                .Where(item =>
                {
                    var round = StudentPaymentService.PaymentRound(item);
                    if (round > 0) return round.ToString(CultureInfo.InvariantCulture) == periodKey;
                    var month = StudentPaymentService.MonthKey(item["period"]);
                    // The month always comes from legacyMonths, so IndexOf finds it and the round
                    // is 1 or higher.
                    return month != null && (legacyMonths.IndexOf(month) + 1).ToString(CultureInfo.InvariantCulture) == periodKey;
                })
                .ToList();
        }

        if (moduleKey == "monthly-groups")
        {
            // An explicit month field wins. Otherwise the month key taken from the period text is
            // used, and failing that the payment date's month.
            payments = payments
                .Where(item => string.IsNullOrWhiteSpace(item["month"])
                    ? (StudentPaymentService.MonthKey(item["period"]) is string month
                        ? month == periodKey
                        : IsMonth(item["date"], periodKey))
                    : item["month"] == periodKey)
                .ToList();
        }
        return payments.Sum(item => Number(item["amount"]));
    }

    private static bool IsEligible(DataStore store, DataRecord group, DataRecord student)
    {
        // The default setting lacks the deduction marker, so by default exempt students are still
        // counted.
        var exemptMode = store.Data.Settings.GetValueOrDefault("teacherExemptMode", "على حساب المدرسة");
        return !exemptMode.Contains("خصم", StringComparison.OrdinalIgnoreCase) ||
               !student["exempt"].Equals("نعم", StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesTeacher(DataRecord group, DataRecord teacher)
    {
        var display = WorkspaceUi.Display(teacher);
        // Matches on teacher id, display name, or "lastName firstName", with names compared
        // case-insensitively.
        return group["teacherId"] == teacher.Id.ToString(CultureInfo.InvariantCulture) ||
               group["teacher"].Equals(display, StringComparison.OrdinalIgnoreCase) ||
               group["teacher"].Equals(teacher["lastName"] + " " + teacher["firstName"], StringComparison.OrdinalIgnoreCase);
    }

    private static DataRecord? ResolveTeacher(DataStore store, DataRecord group) =>
        store.GetRecords("teachers").FirstOrDefault(teacher => MatchesTeacher(group, teacher));

    /// <summary>
    /// Any of the three forms counts as per-session pay: an exact yes marker, "true", or any text
    /// containing the session marker.
    /// </summary>
    private static bool IsPayBySession(DataRecord group) =>
        group["payBySession"].Equals("نعم", StringComparison.OrdinalIgnoreCase) ||
        group["payBySession"].Equals("true", StringComparison.OrdinalIgnoreCase) ||
        group["payBySession"].Contains("حصة", StringComparison.OrdinalIgnoreCase);

    private static bool BelongsToGroup(DataRecord record, DataRecord group) =>
        record["parentId"] == group.Id.ToString(CultureInfo.InvariantCulture) ||
        record["groupId"] == group.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses with the invariant culture; text that does not parse gives false.
    /// </summary>
    private static bool IsMonth(string value, string monthKey)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) &&
               date.ToString("yyyy-MM", CultureInfo.InvariantCulture) == monthKey;
    }

    /// <summary>
    /// Unknown module keys are returned unchanged.
    /// </summary>
    private static string Label(string module) => module switch
    {
        "rotations" => "فوج بالجولات",
        "monthly-groups" => "فوج شهري",
        "formations" => "دورة تدريبية",
        _ => module
    };

    /// <summary>
    /// Amount text is parsed by FinancialWorkflow.Number, so every sum here uses the same parsing.
    /// </summary>
    private static decimal Number(string value) => FinancialWorkflow.Number(value);
}
