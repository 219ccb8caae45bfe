/*
 * Holds counts of demo records per category; Total sums all eight counts.
 */
namespace BraveVio;

internal sealed record DemoDataSummary(
    int Students,
    int Teachers,
    int Employees,
    int Groups,
    int Waiting,
    int Cashboxes,
    int Users,
    int Operations)
{
    internal int Total => Students + Teachers + Employees + Groups + Waiting + Cashboxes + Users + Operations;
}
