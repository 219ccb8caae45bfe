/*
 * Bundles two records, a module, a period key, an outstanding amount and a source reference into
 * one immutable value.
 */
namespace BraveVio;

/// <summary>
/// As a positional record, two instances with equal members compare equal.
/// </summary>
internal sealed record LatePaymentRequest(
    DataRecord Student,
    DataRecord Target,
    string TargetModule,
    string PeriodKey,
    decimal Outstanding,
    string SourceReference);
