/*
 * Turns a monthly group's dated sessions into one summary row per calendar month, newest month
 * first. Build reads session, payment and lateness records from the store and keeps those that
 * BelongsToGroup assigns to the group. It buckets the sessions by the first day of their month.
 * For each month it counts all sessions and completed ones, sums payment and lateness amounts, and
 * labels the month against a reference day.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace BraveVio;

internal static class MonthlyGroupPeriodService
{
    private static readonly string[] ArabicMonths =
    ["يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر"];

    internal static ObservableCollection<DataRecord> Build(DataStore store, DataRecord? group, DateTime? today = null)
    {
        var rows = new ObservableCollection<DataRecord>();
        // A null group yields an empty collection, never null.
        if (group is null) return rows;
        // Sessions whose date does not parse are dropped. A month therefore gets a row only if it
        // holds at least one dated session, and payments in a month without sessions produce no
        // row.
        var sessions = store.GetRecords("sessions:monthly-groups").Where(record => LearningStockWorkspaces.BelongsToGroup(record, group))
            .Select(record => new { record, date = ParseDate(record["date"]) })
            .Where(item => item.date is not null)
            .GroupBy(item => new DateTime(item.date!.Value.Year, item.date.Value.Month, 1))
            .OrderByDescending(items => items.Key)
            .ToList();
        // Payments whose status contains this fragment, matched case-insensitively as a substring,
        // are left out of every total.
        var payments = store.GetRecords("group-payments:monthly-groups").Where(record => LearningStockWorkspaces.BelongsToGroup(record, group) && !record["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase)).ToList();
        var lateness = store.GetRecords("late:monthly-groups").Where(record => LearningStockWorkspaces.BelongsToGroup(record, group)).ToList();
        // Passing today pins the reference day, for example in tests; any time part is dropped.
        var reference = (today ?? DateTime.Today).Date;
        foreach (var month in sessions)
        {
            var firstDay = month.Key;
            // Going forward one month and back one day gives the true month end, so February in a
            // leap year ends on the 29th.
            var lastDay = firstDay.AddMonths(1).AddDays(-1);
            var monthKey = firstDay.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            var completed = month.Count(item => IsCompleted(item.record));
            var paymentsTotal = payments.Where(record => IsMonth(record["date"], firstDay)).Sum(record => Number(record["amount"]));
            // A lateness record counts when its month field equals the yyyy-MM key or its date
            // falls in the month. A record meeting both conditions is still added once.
            var lateTotal = lateness.Where(record => record["month"] == monthKey || IsMonth(record["date"], firstDay)).Sum(record => Number(record["amount"]));
            // Before the first day the month is planned, after the last day it is ended, and
            // otherwise it is current.
            var status = reference < firstDay ? "مخطط" : reference > lastDay ? "منتهٍ بانتهاء الشهر التقويمي" : "جارٍ — الشهر التقويمي الحالي";
            rows.Add(new()
            {
                ["code"] = $"MONTH-{group.Id}-{monthKey}",
                ["monthKey"] = monthKey,
                ["month"] = $"{ArabicMonths[firstDay.Month - 1]} {firstDay.Year}",
                ["periodStart"] = firstDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["periodEnd"] = lastDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["sessions"] = month.Count().ToString(CultureInfo.InvariantCulture),
                ["completedSessions"] = completed.ToString(CultureInfo.InvariantCulture),
                ["payments"] = paymentsTotal.ToString("0.##", CultureInfo.InvariantCulture),
                ["late"] = lateTotal.ToString("0.##", CultureInfo.InvariantCulture),
                ["status"] = status
            });
        }
        return rows;
    }

    private static DateTime? ParseDate(string value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result.Date : null;
    private static bool IsMonth(string value, DateTime month) => ParseDate(value) is { } date && date.Year == month.Year && date.Month == month.Month;
    /// <summary>
    /// Commas become dots, so "12,5" sums as 12.5. Unparseable text counts as 0.
    /// </summary>
    private static decimal Number(string value) => decimal.TryParse(value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0;
    /// <summary>
    /// A session counts as completed if its status contains any one of these five fragments.
    /// </summary>
    private static bool IsCompleted(DataRecord session) => session["status"].Contains("مصدّقة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("مقفلة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("الجميع حاضر", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("مكتملة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("منجزة", StringComparison.OrdinalIgnoreCase);
}
