/*
 * Splits a rotation group's sessions into four-week rounds and reports each session's place in its
 * round and the round's progress. SessionsPerWeek sets the weekly rate. Build orders the group's
 * sessions, numbers them into rounds of four times that rate, and returns one display row per
 * session. A round status stored by SetRoundStatus overrides the computed progress until
 * ClearRoundStatus removes it. Both writers repeat themselves inside store.RunAtomic when the
 * store reports that online mode needs it.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace BraveVio;

internal static class RotationRoundService
{
    /// <summary>
    /// Status records point to a group through parentId and to a round through roundNumber, stored
    /// as invariant text.
    /// </summary>
    internal const string StatusModule = "rotation-round-status";

    /// <summary>
    /// Priority: a positive sessionsPerWeek, then the number of child rotations whose parentId is
    /// this group, then sessionsPerRotation divided by four and rounded up, then 1. Example: with
    /// no weekly value and no children, sessionsPerRotation 10 gives (10 + 3) / 4 = 3.
    /// </summary>
    internal static int SessionsPerWeek(DataStore store, DataRecord group)
    {
        if (PositiveInt(group["sessionsPerWeek"]) is int configuredWeekly) return configuredWeekly;

        var children = store.GetRecords("programmes:rotations").Count(record => record["parentId"] == group.Id.ToString(CultureInfo.InvariantCulture));
        if (children > 0) return children;

        return PositiveInt(group["sessionsPerRotation"]) is int sessionsPerChildRotation
            ? Math.Max(1, (sessionsPerChildRotation + 3) / 4)
            : 1;
    }

    /// <summary>
    /// Multiplies by four only when the product fits in an int; otherwise it returns int.MaxValue.
    /// </summary>
    internal static int SessionsPerRound(DataStore store, DataRecord group)
        => SessionsPerWeek(store, group) is int weekly && weekly <= int.MaxValue / 4
            ? weekly * 4
            : int.MaxValue;

    internal static ObservableCollection<DataRecord> Build(DataStore store, DataRecord group)
    {
        var rows = new ObservableCollection<DataRecord>();
        if (group is null) return rows;

        var groupId = group.Id.ToString(CultureInfo.InvariantCulture);
        var weeklySessions = SessionsPerWeek(store, group);
        var perRound = weeklySessions * 4;
        // Sessions are ordered by date, then by time text, then by Id. Dates that cannot be parsed
        // become DateTime.MaxValue and sort last.
        var sessions = store.GetRecords("sessions:rotations")
            .Where(record => record["parentId"] == groupId)
            .OrderBy(record => ParseDate(record["date"]))
            .ThenBy(record => record["time"])
            .ThenBy(record => record.Id)
            .ToList();
        // When a round has several status records, the one with the highest Id is used.
        var statuses = store.GetRecords(StatusModule)
            .Where(record => record["parentId"] == groupId)
            .GroupBy(record => record["roundNumber"])
            .ToDictionary(items => items.Key, items => items.OrderByDescending(item => item.Id).First());

        // نحسب رقم الجولة وترتيب الحصة داخلها مرة واحدة لكل حصة قبل التجميع.
        var numbered = sessions.Select((session, index) =>
        {
            // Stored roundNumber and sessionInRound values take precedence over position. Example:
            // with 2 sessions a week, perRound is 8, so the tenth session (index 9) is round 2,
            // session 2.
            var number = PositiveInt(session["roundNumber"]) ?? ((index / perRound) + 1);
            var inRound = PositiveInt(session["sessionInRound"]) ?? ((index % perRound) + 1);
            return (Session: session, Index: index, Round: number, InRound: inRound);
        }).ToList();

        foreach (var (session, index, roundNumber, inRound) in numbered)
        {
            // Rounds are grouped by the final round number, so a stored override can move a
            // session into a different round.
            var roundSessions = numbered.Where(value => value.Round == roundNumber).Select(value => value.Session).ToList();
            // Sessions without a parseable date are skipped. If none remain, DefaultIfEmpty yields
            // default(DateTime), and roundStart and roundEnd are left blank.
            var rawStart = roundSessions.Select(value => ParseDate(value["date"])).Where(value => value != DateTime.MaxValue).DefaultIfEmpty().Min();
            // الجولة أربعة أسابيع ابتداءً من تاريخ الحصة الأولى فيها.
            var start = rawStart;
            var end = rawStart == default ? default : rawStart.AddDays(28);
            var completed = roundSessions.Count(IsCompleted);
            var cancelled = roundSessions.Count(IsCancelled);
            statuses.TryGetValue(roundNumber.ToString(CultureInfo.InvariantCulture), out var state);
            // A stored status equal to one of the two fixed values overrides the computation.
            // Otherwise a round is complete only with at least perRound sessions, all counted as
            // completed. After that the checks are any cancellation, then any completion, then
            // planned.
            var effective = state?["status"] switch
            {
                "ملغاة" => "ملغاة",
                "مكتملة" => "مكتملة — اعتماد يدوي",
                _ when roundSessions.Count >= perRound && completed >= perRound => "مكتملة",
                _ when cancelled > 0 => $"جارية — {completed}/{perRound} مكتملة، {cancelled} ملغاة",
                _ when completed > 0 => $"جارية — {completed}/{perRound} مكتملة",
                _ => $"مخططة — {roundSessions.Count}/{perRound} حصص"
            };
            // Each row reuses its session's Id, so rows and sessions match one to one.
            rows.Add(new DataRecord
            {
                Id = session.Id,
                ["code"] = $"ROUND-{group.Id}-{roundNumber}-{inRound}",
                ["sessionId"] = session.Id.ToString(CultureInfo.InvariantCulture),
                ["globalSession"] = $"الحصة {index + 1}",
                ["roundNumber"] = roundNumber.ToString(CultureInfo.InvariantCulture),
                ["round"] = $"الجولة {roundNumber}",
                ["sessionInRound"] = $"الحصة {inRound} من {perRound}",
                ["weeklyFrequency"] = $"{weeklySessions} حصة/أسبوع",
                ["roundStart"] = start == default ? string.Empty : start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["roundEnd"] = end == default ? string.Empty : end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["date"] = session["date"],
                ["time"] = session["time"],
                ["teacher"] = session["teacher"],
                ["room"] = session["room"],
                ["sessionStatus"] = session["status"],
                ["roundStatus"] = effective,
                ["note"] = state?["note"] ?? string.Empty
            });
        }
        return rows;
    }

    internal static void SetRoundStatus(DataStore store, DataRecord group, int roundNumber, string status, string note = "")
    {
        if (store.OnlineNeedsAtomic)
        {
            store.RunAtomic(() => SetRoundStatus(store, group, roundNumber, status, note));
            return;
        }

        using var onlineCall = store.BeginOnlineCall(nameof(RotationRoundService), nameof(SetRoundStatus), new { group, roundNumber, status, note });
        var values = store.GetRecords(StatusModule);
        var groupId = group.Id.ToString(CultureInfo.InvariantCulture);
        // The first matching record is updated in place, or a new one is inserted at the front, so
        // a group and round normally keep a single record.
        var record = values.FirstOrDefault(value => value["parentId"] == groupId && value["roundNumber"] == roundNumber.ToString(CultureInfo.InvariantCulture));
        if (record is null)
        {
            record = new DataRecord();
            record["code"] = $"ROUND-STATE-{group.Id}-{roundNumber}";
            record["parentId"] = groupId;
            record["group"] = WorkspaceUi.Display(group);
            record["roundNumber"] = roundNumber.ToString(CultureInfo.InvariantCulture);
            values.Insert(0, record);
        }
        // Today's date is written on every update, not only when the record is created.
        record["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        record["status"] = status;
        record["note"] = note;
        store.SetRecords(StatusModule, values);
    }

    internal static void ClearRoundStatus(DataStore store, DataRecord group, int roundNumber)
    {
        if (store.OnlineNeedsAtomic)
        {
            store.RunAtomic(() => ClearRoundStatus(store, group, roundNumber));
            return;
        }

        using var onlineCall = store.BeginOnlineCall(nameof(RotationRoundService), nameof(ClearRoundStatus), new { group, roundNumber });
        var groupId = group.Id.ToString(CultureInfo.InvariantCulture);
        // Every record for this group and round is removed, so Build falls back to the computed
        // status.
        store.SetRecords(StatusModule, store.GetRecords(StatusModule)
            .Where(record => record["parentId"] != groupId || record["roundNumber"] != roundNumber.ToString(CultureInfo.InvariantCulture))
            .ToList());
    }

    /// <summary>
    /// Zero, negative numbers, blanks and non-numbers give null, which callers treat as not set.
    /// </summary>
    private static int? PositiveInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;

    private static DateTime ParseDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : DateTime.MaxValue;

    /// <summary>
    /// A session counts as completed when its status contains any of five markers, compared
    /// ordinally while ignoring case.
    /// </summary>
    private static bool IsCompleted(DataRecord session) => session["status"].Contains("مصدّقة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("مقفلة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("الجميع حاضر", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("مكتملة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("منجزة", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches a short stem, so any status text that contains it counts as cancelled.
    /// </summary>
    private static bool IsCancelled(DataRecord session) => session["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase);
}
