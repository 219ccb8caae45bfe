/*
 * Holds session, attendance and lateness counts for a reference date and derives whole-number
 * percentages from them.
 */
namespace BraveVio;

internal sealed record ReceptionMetrics(DateTime ReferenceDate, int Sessions, int PendingSessions, int ValidatedSessions, int Attendance, int Present, int Absent, int Unspecified, int ActiveStudents, int LateStudents, int MultipleLateStudents, int RegularStudents)
{
    internal int ValidationPercent => Percent(ValidatedSessions, Sessions);
    internal int PresencePercent => Percent(Present, Attendance);
    internal int LatePercent => Percent(LateStudents, ActiveStudents);
    internal int MultipleLatePercent => Percent(MultipleLateStudents, ActiveStudents);

    /// <summary>
    /// Returns 0 when total is zero or negative, and Math.Round rounds midpoints to even, so 1 of 8
    /// (12.5) gives 12.
    /// </summary>
    private static int Percent(int value, int total) => total > 0 ? (int)Math.Round(value * 100d / total) : 0;
}
