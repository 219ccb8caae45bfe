/*
 * Builds one student's payment view. For every group the student belongs to in four modules, it
 * computes a fee and a list of billing periods. Each period carries its amount paid, amount left,
 * due flag and status label. It can also turn a chosen target and period into a new payment
 * record. BuildPeriods gathers the student's tuition payments for the group and a reference date,
 * then chooses a period builder by module key. Payments are matched to periods by round number or
 * month key, or are simply summed for single-period modules.
 */
using System.Globalization;
using System.Linq;

namespace BraveVio;

internal static class StudentPaymentService
{
    /// <summary>
    /// Used only to format the month labels built in MonthlyPeriods.
    /// </summary>
    private static readonly CultureInfo ArabicCulture = CultureInfo.GetCultureInfo("ar-DZ");

    internal static IReadOnlyList<StudentPaymentTarget> GetTargets(DataStore store, DataRecord student)
    {
        var targets = new List<StudentPaymentTarget>();
        Add("rotations", "فوج بنظام الجولات");
        Add("monthly-groups", "فوج شهري");
        Add("formations", "دورة تدريبية");
        Add("extra-sessions", "حصة إضافية");
        // Sorts by DueNow descending, then by type label, then by group name, so the order is
        // stable for equal due flags.
        return targets.OrderByDescending(target => target.DueNow).ThenBy(target => target.Type).ThenBy(target => target.Name).ToList();

        // Local helper that captures targets, store and student. Each call appends one target per
        // related group of the given module, with its fee and periods computed up front.
        void Add(string moduleKey, string type)
        {
            foreach (var group in store.GetRelated(student.Id, "student-group", moduleKey, true))
            {
                var fee = Fee(group);
                targets.Add(new StudentPaymentTarget(moduleKey, type, group, fee, BuildPeriods(store, student, moduleKey, group, fee)));
            }
        }
    }

    /// <summary>
    /// The module key selects the period builder; any key outside the four handled ones yields an
    /// empty list rather than an error.
    /// </summary>
    internal static IReadOnlyList<StudentPaymentPeriod> BuildPeriods(DataStore store, DataRecord student, string moduleKey, DataRecord group, decimal fee)
    {
        var payments = RelatedPayments(store, student, group);
        var reference = ReferenceDate(store);
        return moduleKey switch
        {
            "rotations" => RotationPeriods(store, student, group, fee, payments, reference),
            "monthly-groups" => MonthlyPeriods(store, student, group, fee, payments, reference),
            "formations" => FormationPeriods(store, group, fee, payments, reference),
            "extra-sessions" => ExtraPeriods(group, fee, payments, reference),
            _ => Array.Empty<StudentPaymentPeriod>()
        };
    }

    /// <summary>
    /// Any non-positive input returns 0. For example, a tariff of 1000 for 1 of 3 sessions gives
    /// 333.33, which RoundToTen raises to 340.
    /// </summary>
    internal static decimal AmountForSessions(decimal tariff, int selectedSessions, int sessionsPerRound)
    {
        if (tariff <= 0 || selectedSessions <= 0 || sessionsPerRound <= 0)
            return 0m;
        return RoundToTen(tariff * selectedSessions / sessionsPerRound);
    }

    /// <summary>
    /// Day bands are 1–7 for the full tariff, 8–15 for 75%, 16–21 for 50% and later days for 25%;
    /// zero or negative days fall in the first band. For example, a tariff of 2500 on day 10 gives
    /// 1875, rounded up to 1880.
    /// </summary>
    internal static decimal MonthlyTariffByDay(decimal tariff, int day)
    {
        var ratio = day <= 7 ? 1m : day <= 15 ? 0.75m : day <= 21 ? 0.5m : 0.25m;
        return RoundToTen(tariff * ratio);
    }

    /// <summary>
    /// Copies target, group and period details into the record as invariant-culture text, so later
    /// reads need no culture context. The day is filled only for monthly groups, sessions only when
    /// positive, and remainingAfter never goes below zero.
    /// </summary>
    internal static DataRecord CreatePayment(StudentPaymentTarget target, StudentPaymentPeriod period, decimal amount, DateTime date, string note, string collectedBy, int paidSessions = 0, int monthlyDay = 1) => new()
    {
        ["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["group"] = target.Name,
        ["groupId"] = target.Group.Id.ToString(CultureInfo.InvariantCulture),
        ["groupModule"] = target.ModuleKey,
        ["paymentType"] = target.Type,
        ["period"] = period.Key,
        ["periodLabel"] = period.Label,
        ["roundNumber"] = period.RoundNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
        ["month"] = period.Month,
        ["day"] = target.ModuleKey == "monthly-groups" ? monthlyDay.ToString(CultureInfo.InvariantCulture) : "",
        ["sessions"] = paidSessions > 0 ? paidSessions.ToString(CultureInfo.InvariantCulture) : "",
        ["sessionsTotal"] = period.TotalSessions.ToString(CultureInfo.InvariantCulture),
        ["sessionsCompleted"] = period.CompletedSessions.ToString(CultureInfo.InvariantCulture),
        ["groupModule"] = target.ModuleKey,
        ["groupStart"] = target.Group["start"],
        ["groupEnd"] = target.Group["end"],
        ["groupSessionCount"] = target.Group["sessionCount"],
        ["groupDuration"] = target.Group["duration"],
        ["extraDate"] = target.Group["date"],
        ["extraTime"] = target.Group["time"],
        ["teacher"] = target.Group["teacher"],
        ["subject"] = target.Group["subject"],
        ["tariff"] = period.Tariff.ToString("0.##", CultureInfo.InvariantCulture),
        ["paidBefore"] = period.Paid.ToString("0.##", CultureInfo.InvariantCulture),
        ["amount"] = amount.ToString("0.##", CultureInfo.InvariantCulture),
        ["remainingAfter"] = Math.Max(0, period.Due - amount).ToString("0.##", CultureInfo.InvariantCulture),
        ["kind"] = "نقدي",
        ["method"] = "نقدي",
        ["status"] = amount + 0.001m >= period.Due ? "مدفوع كلياً" : "دفع جزئي",
        ["note"] = note.Trim(),
        ["collectedBy"] = collectedBy
    };

    /// <summary>
    /// Builds one period per rotation round, combining planned session rows with payments that
    /// carry a round number or only a month.
    /// </summary>
    private static IReadOnlyList<StudentPaymentPeriod> RotationPeriods(DataStore store, DataRecord student, DataRecord group, decimal fee, IReadOnlyList<DataRecord> payments, DateTime reference)
    {
        var perRound = RotationRoundService.SessionsPerRound(store, group);
        // Planned rows are grouped by their parsed round number; rows whose round number does not
        // parse are dropped.
        var planned = RotationRoundService.Build(store, group)
            .Where(row => int.TryParse(row["roundNumber"], out _))
            .GroupBy(row => int.Parse(row["roundNumber"], CultureInfo.InvariantCulture))
            .ToDictionary(grouping => grouping.Key, grouping => grouping.ToList());
        // Payments without a round number are mapped to rounds by month: the distinct months are
        // sorted, and the first month becomes round 1, the second round 2, and so on.
        var legacyMonths = payments.Where(payment => PaymentRound(payment) == 0).Select(payment => MonthKey(payment["period"])).Where(value => value is not null).Cast<string>().Distinct().OrderBy(value => value).ToList();
        var numberedPayments = payments.Select(PaymentRound).Where(number => number > 0).ToList();
        // Covers the highest planned round, the highest numbered payment and the number of legacy
        // months, and is never below 1.
        var maxRound = Math.Max(1, Math.Max(planned.Keys.DefaultIfEmpty(0).Max(), Math.Max(numberedPayments.DefaultIfEmpty(0).Max(), legacyMonths.Count)));
        var periods = new List<StudentPaymentPeriod>();
        var enrolledOn = ParseDate(student["registrationDate"]);
        // Runs one round past maxRound so the next upcoming round is listed too.
        for (var round = 1; round <= maxRound + 1; round++)
        {
            planned.TryGetValue(round, out var roundRows);
            roundRows ??= [];
            var roundPayments = payments.Where(payment =>
            {
                var number = PaymentRound(payment);
                if (number > 0)
                    return number == round;
                var month = MonthKey(payment["period"]);
                return month is not null && legacyMonths.IndexOf(month) + 1 == round;
            }).ToList();
            var paid = roundPayments.Sum(payment => FinancialWorkflow.Number(payment["amount"]));
            // Uses the recorded session count when it is positive; otherwise it estimates amount /
            // fee × perRound, rounding away from zero. For example, 2000 paid on a 4000 fee with 4
            // sessions per round counts as 2 sessions.
            var paidSessions = roundPayments.Sum(payment => PositiveInt(payment["sessions"]) ?? (fee > 0 ? (int)Math.Round(FinancialWorkflow.Number(payment["amount"]) / fee * perRound, MidpointRounding.AwayFromZero) : 0));
            var completedSessions = roundRows.Count(row => row["sessionStatus"].Contains("منج", StringComparison.OrdinalIgnoreCase) || row["sessionStatus"].Contains("مكت", StringComparison.OrdinalIgnoreCase));
            // A round counts as cancelled only when it has planned rows and every row has that
            // round status.
            var cancelled = roundRows.Count > 0 && roundRows.All(row => row["roundStatus"] == "ملغاة");
            var firstSession = roundRows.Select(row => ParseDate(row["date"])).Where(value => value != default).DefaultIfEmpty().Min();
            // A round with nothing paid whose first session came more than 28 days before the
            // student's registration date is treated as predating the student and owes nothing.
            var beforeRegistration = paid <= 0m && firstSession != default && enrolledOn != default && firstSession.AddDays(28) < enrolledOn;
            var before = cancelled || beforeRegistration ? 0m : Math.Max(0, fee - paid);
            // Without dated sessions, rounds up to maxRound are due and the extra round is not.
            // With dates, a round is due once its first session is on or before the reference
            // date.
            var due = firstSession == default ? round <= maxRound : firstSession.Date <= reference.Date;
            // Checked in order: cancelled, before registration, fully paid, partly paid, then due
            // or upcoming.
            var status = cancelled ? "ملغاة" : beforeRegistration ? "قبل تسجيل التلميذ" : before <= 0 ? "مدفوعة" : paid > 0 ? "دفع جزئي" : due ? "مستحقة" : "قادمة";
            // Paid sessions are clamped to 0..perRound. A round is flagged as owing only when it
            // is neither cancelled nor before registration and something remains.
            periods.Add(new StudentPaymentPeriod($"ROUND-{round}", $"الجولة {round} — {completedSessions}/{perRound} حصص منجزة", fee, paid, before, round, "", perRound, Math.Min(perRound, Math.Max(0, paidSessions)), completedSessions, due, !cancelled && !beforeRegistration && before > 0, status));
        }
        return periods;
    }

    private static IReadOnlyList<StudentPaymentPeriod> MonthlyPeriods(DataStore store, DataRecord student, DataRecord group, decimal fee, IReadOnlyList<DataRecord> payments, DateTime reference)
    {
        var studentId = student.Id.ToString(CultureInfo.InvariantCulture);
        var groupId = group.Id.ToString(CultureInfo.InvariantCulture);
        // Late-payment records match the student and the group by id, or by case-insensitive
        // display name.
        var lateMonths = store.GetRecords("late:monthly-groups").Where(item => (item["studentId"] == studentId || item["student"].Equals(WorkspaceUi.Display(student), StringComparison.OrdinalIgnoreCase)) && (item["groupId"] == groupId || item["group"].Equals(WorkspaceUi.Display(group), StringComparison.OrdinalIgnoreCase))).Select(item => MonthKey(item["month"])).Where(value => value is not null).Cast<string>();
        // Months shown are the twelve starting from the reference month, plus any month that
        // appears in a payment or late-payment record. The keys are yyyy-MM strings, so sorting them as
        // ordinal strings also sorts them by date.
        var monthKeys = Enumerable.Range(0, 12).Select(offset => reference.AddMonths(offset).ToString("yyyy-MM", CultureInfo.InvariantCulture))
            .Concat(payments.Select(payment => MonthKey(payment["month"]) ?? MonthKey(payment["period"])).Where(value => value is not null).Cast<string>())
            .Concat(lateMonths)
            .Distinct()
            .OrderBy(value => value)
            .ToList();
        return monthKeys.Select(key =>
        {
            // A payment's month comes from its month field, falling back to its period field, the
            // same rule used when collecting the keys.
            var paid = payments.Where(payment => (MonthKey(payment["month"]) ?? MonthKey(payment["period"])) == key).Sum(payment => FinancialWorkflow.Number(payment["amount"]));
            var before = Math.Max(0, fee - paid);
            var actual = DateTime.ParseExact(key + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A month is due when its first day is on or before the first day of the reference
            // month.
            var due = actual <= new DateTime(reference.Year, reference.Month, 1);
            var status = before <= 0 ? "مدفوع" : paid > 0 ? "دفع جزئي" : due ? "مستحق" : "قادم";
            return new StudentPaymentPeriod(key, actual.ToString("MMMM yyyy", ArabicCulture), fee, paid, before, null, key, 0, 0, 0, due, before > 0, status);
        }).ToList();
    }

    /// <summary>
    /// The whole formation is a single period. Completed sessions are the group's formation
    /// sessions whose status lacks the cancellation marker. It is due when the start date is
    /// missing or not after the reference date.
    /// </summary>
    private static IReadOnlyList<StudentPaymentPeriod> FormationPeriods(DataStore store, DataRecord group, decimal fee, IReadOnlyList<DataRecord> payments, DateTime reference)
    {
        var paid = payments.Sum(payment => FinancialWorkflow.Number(payment["amount"]));
        var before = Math.Max(0, fee - paid);
        var total = PositiveInt(group["sessionCount"]) ?? 0;
        var done = store.GetRecords("sessions:formations").Count(session => LearningStockWorkspaces.BelongsToGroup(session, group) && !session["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase));
        var start = ParseDate(group["start"]);
        var status = before <= 0 ? "مدفوعة" : paid > 0 ? "دفع جزئي" : "مستحقة";
        return [new StudentPaymentPeriod("FORMATION", $"رصيد الدورة — {done}/{total} حصص", fee, paid, before, null, "", total, 0, done, start == default || start <= reference, before > 0, status)];
    }

    private static IReadOnlyList<StudentPaymentPeriod> ExtraPeriods(DataRecord group, decimal fee, IReadOnlyList<DataRecord> payments, DateTime reference)
    {
        var paid = payments.Sum(payment => FinancialWorkflow.Number(payment["amount"]));
        var before = Math.Max(0, fee - paid);
        var date = ParseDate(group["date"]);
        var status = before <= 0 ? "مدفوعة" : paid > 0 ? "دفع جزئي" : "مستحقة";
        // A missing or unparsable date becomes the default date, which counts as completed and due
        // because it is earlier than any reference date.
        return [new StudentPaymentPeriod($"EXTRA-{group.Id}", string.IsNullOrWhiteSpace(group["date"]) ? "الحصة الإضافية" : "الحصة الإضافية — " + group["date"], fee, paid, before, null, "", 1, 0, date <= reference ? 1 : 0, date == default || date <= reference, before > 0, status)];
    }

    /// <summary>
    /// Keeps tuition payments tied to the group by id, or by case-insensitive display name when
    /// that name is not blank.
    /// </summary>
    private static IReadOnlyList<DataRecord> RelatedPayments(DataStore store, DataRecord student, DataRecord group)
    {
        var groupId = group.Id.ToString(CultureInfo.InvariantCulture);
        var name = WorkspaceUi.Display(group);
        return store.GetRelated(student.Id, "student-payment", "student-payments", true)
            .Where(IsTuitionPayment)
            .Where(payment => payment["groupId"] == groupId || (!string.IsNullOrWhiteSpace(name) && payment["group"].Equals(name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Returns the first positive value among the keys in this order, or 0 when none is positive.
    /// </summary>
    private static decimal Fee(DataRecord group)
    {
        foreach (var key in new[] { "fee", "amount", "tariff", "tarif" })
        {
            var value = FinancialWorkflow.Number(group[key]);
            if (value > 0)
                return value;
        }
        return 0;
    }

    /// <summary>
    /// In demo mode with a parsable demoScenarioDate, that date replaces today so demo data shows
    /// stable due states.
    /// </summary>
    private static DateTime ReferenceDate(DataStore store) => store.Data.Settings.GetValueOrDefault("schoolDataMode") == "demo" && DateTime.TryParse(store.Data.Settings.GetValueOrDefault("demoScenarioDate"), out var value) ? value.Date : DateTime.Today;
    /// <summary>
    /// Excludes payments from the registrations module, registration-fee kinds and statuses
    /// containing any of the listed markers.
    /// </summary>
    internal static bool IsTuitionPayment(DataRecord payment) => !payment["originModule"].Equals("registrations", StringComparison.OrdinalIgnoreCase) && !payment["kind"].Contains("رسوم التسجيل", StringComparison.OrdinalIgnoreCase) && !payment["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase) && !payment["status"].Contains("معلق", StringComparison.OrdinalIgnoreCase) && !payment["status"].Contains("معلّق", StringComparison.OrdinalIgnoreCase) && !payment["status"].Contains("غير معتمد", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A positive roundNumber wins. Otherwise all digits in the period are joined and parsed, but
    /// only when the period has the round marker or the ROUND- prefix, so "ROUND-12" gives 12. All
    /// other cases give 0.
    /// </summary>
    internal static int PaymentRound(DataRecord payment)
    {
        if (PositiveInt(payment["roundNumber"]) is { } explicitRound)
            return explicitRound;
        var digits = new string(payment["period"].Where(char.IsDigit).ToArray());
        return payment["period"].Contains("جول", StringComparison.OrdinalIgnoreCase) || payment["period"].StartsWith("ROUND-", StringComparison.OrdinalIgnoreCase) ? int.TryParse(digits, out var number) ? number : 0 : 0;
    }
    /// <summary>
    /// Normalises a value to a yyyy-MM key; a value that cannot be read as a date or a yyyy-MM
    /// prefix returns null.
    /// </summary>
    internal static string? MonthKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var actual))
            return actual.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // Fallback for text that is not a full date but starts with four digits, a dash and two
        // digits; the first seven characters become the key.
        return value.Length >= 7 && value[4] == '-' && int.TryParse(value[..4], out _) && int.TryParse(value.Substring(5, 2), out _) ? value[..7] : null;
    }
    private static int? PositiveInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;
    /// <summary>
    /// Parses with the current culture. Failure returns the default date, which callers treat as no
    /// date.
    /// </summary>
    private static DateTime ParseDate(string value) => DateTime.TryParse(value, out var date) ? date.Date : default;
    /// <summary>
    /// Rounds up to the next multiple of ten, so 1501 becomes 1510; negative values move toward
    /// zero, so -15 becomes -10.
    /// </summary>
    private static decimal RoundToTen(decimal value) => Math.Ceiling(value / 10m) * 10m;
}
