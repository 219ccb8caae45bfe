/*
 * Holds eight counts of demo records by kind, and Total adds all eight into one figure.
 */
namespace BraveVio;
internal sealed record DemoDataSummary(int Students, int Teachers, int Employees, int Groups, int Waiting, int Cashboxes, int Users, int Operations) { internal int Total => Students + Teachers + Employees + Groups + Waiting + Cashboxes + Users + Operations; }
