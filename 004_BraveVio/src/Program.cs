/*
 * Records describing what a student owes for one group: the target holds the fee and its ordered
 * periods, and derives its totals from each period's Due amount and flags.
 */
using System.Collections.Generic;
using System.Linq;

namespace BraveVio;

internal sealed record StudentPaymentTarget(
    string ModuleKey,
    string Type,
    DataRecord Group,
    decimal Fee,
    IReadOnlyList<StudentPaymentPeriod> Periods)
{
    public string Name => WorkspaceUi.Display(Group);
    /// <summary>
    /// Sums only periods both due now and payable; e.g. payable periods owing 30 and 20, with only
    /// the first due now, give 30.
    /// </summary>
    public decimal DueNow => Periods.Where(period => period.IsDueNow && period.IsPayable).Sum(period => period.Due);
    /// <summary>
    /// Takes the first payable period in list order with a positive Due, or 0 when none qualifies.
    /// </summary>
    public decimal NextDue => Periods.FirstOrDefault(period => period.IsPayable && period.Due > 0)?.Due ?? 0;
}

internal sealed record StudentPaymentPeriod(
    string Key,
    string Label,
    decimal Tariff,
    decimal Paid,
    decimal Due,
    int? RoundNumber,
    string Month,
    int TotalSessions,
    int PaidSessions,
    int CompletedSessions,
    bool IsDueNow,
    bool IsPayable,
    string State);
