/*
 * Builds one group's demo session records, with dates stepping back weekly from Day and rotation
 * sessions numbered into rounds.
 */
namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    private static IEnumerable<DataRecord> Sessions(string moduleKey, string prefix, List<DataRecord> rooms, int sessionCount, int attendanceSessions, DataRecord group, int groupIndex) =>
        Enumerable.Range(1, sessionCount).Select(sessionIndex =>
        {
            // Only rotations read sessionsPerWeek; a missing, non-numeric or non-positive value
            // falls back to one session a week.
            int weeklyCount = moduleKey == "rotations" && int.TryParse(group["sessionsPerWeek"], out int weeklySessions) && weeklySessions > 0
                ? weeklySessions : 1;
            // With 8 sessions at 2 a week, session 1 falls ceil(8*7/2)=28 days back and session 8
            // falls ceil(7/2)=4 days back; groupIndex % 3 then moves it 0–2 days later.
            var date = Day.AddDays(-(int)Math.Ceiling((sessionCount - sessionIndex + 1) * 7d / weeklyCount) + groupIndex % 3);
            // A round spans four weeks, so at 2 a week sessions 1–8 form round 1 and session 9
            // opens round 2.
            int sessionsPerRound = weeklyCount * 4;
            // The first attendanceSessions sessions get the locked status and the rest stay open;
            // groups take rooms in turn by groupIndex.
            return R(
                ("code", moduleKey == "rotations" ? $"DEMO-SES-{groupIndex + 1:000}-{sessionIndex:00}" : $"DEMO-{prefix}-SES-{groupIndex + 1:000}-{sessionIndex:00}"),
                ("parentId", group.Id.ToString(Inv)),
                ("groupId", group.Id.ToString(Inv)),
                ("group", Display(group)),
                ("roundNumber", moduleKey == "rotations" ? ((sessionIndex - 1) / sessionsPerRound + 1).ToString(Inv) : ""),
                ("sessionInRound", moduleKey == "rotations" ? ((sessionIndex - 1) % sessionsPerRound + 1).ToString(Inv) : ""),
                ("date", date.ToString("yyyy-MM-dd", Inv)),
                ("time", Value(group, "time", groupIndex % 2 == 0 ? "16:00" : "18:00")),
                ("teacher", group["teacher"]),
                ("room", rooms[groupIndex % rooms.Count]["name"]),
                ("status", sessionIndex <= attendanceSessions ? "مصدّقة ومقفلة" : "مفتوحة"));
        });
}
