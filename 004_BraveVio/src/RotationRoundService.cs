/*
 * Splits a group's rotation sessions into rounds that each hold four weeks of sessions, and
 * returns one view row per session with its round, its position in the round, the round's date
 * span and a computed round status. SessionsPerWeek is resolved from the group's own field, then
 * from the number of rotation levels, then from a legacy per-rotation field. SetRoundStatus and
 * ClearRoundStatus write or delete manual status records in StatusModule, keyed by group id and
 * round number. Build reads these records back, and a manual status there overrides the status
 * counted from sessions.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace BraveVio;

internal static class RotationRoundService
{
    /// <summary>
    /// Records in this module carry parentId, the group id, and roundNumber; Build looks them up by
    /// that pair.
    /// </summary>
    internal const string StatusModule = "rotation-round-status";

    /// <summary>
    /// Order of precedence: an explicit positive sessionsPerWeek, then the count of rotation levels
    /// for the group, then the legacy sessionsPerRotation divided by four and rounded up, and
    /// finally 1. Example: a legacy value of 10 gives (10+3)/4 = 3.
    /// </summary>
    internal static int SessionsPerWeek(DataStore store, DataRecord group)
    {
        var configured = PositiveInt(group["sessionsPerWeek"]);
        if (configured is { } explicitValue) return explicitValue;
        var levels = store.GetRecords("programmes:rotations").Count(record => record["parentId"] == group.Id.ToString(CultureInfo.InvariantCulture));
        if (levels > 0) return levels;
        configured = PositiveInt(group["sessionsPerRotation"]);
        if (configured is { } legacyPerRotation) return Math.Max(1, (legacyPerRotation + 3) / 4);
        return 1;
    }

    internal static int SessionsPerRound(DataStore store, DataRecord group)
    {
        var perWeek = SessionsPerWeek(store, group);
        // The value saturates at int.MaxValue rather than overflowing when it is multiplied by
        // four.
        return perWeek <= int.MaxValue / 4 ? perWeek * 4 : int.MaxValue;
    }

    internal static ObservableCollection<DataRecord> Build(DataStore store, DataRecord group)
    {
        var rounds = new ObservableCollection<DataRecord>();
        if (group is null) return rounds;
        var groupId = group.Id.ToString(CultureInfo.InvariantCulture);
        var perWeek = SessionsPerWeek(store, group);
        // Four weeks make one round, so 2 sessions a week gives 8 sessions per round.
        var perRound = perWeek * 4;
        // Sessions with unparseable dates sort last because ParseDate returns MaxValue for them;
        // ties are broken by the time text and then by Id.
        var sessions = store.GetRecords("sessions:rotations")
            .Where(record => record["parentId"] == groupId)
            .OrderBy(record => ParseDate(record["date"])).ThenBy(record => record["time"]).ThenBy(record => record.Id)
            .ToList();
        // If a round has several status records, the one with the highest Id is used.
        var states = store.GetRecords(StatusModule)
            .Where(record => record["parentId"] == groupId)
            .GroupBy(record => record["roundNumber"])
            .ToDictionary(items => items.Key, items => items.OrderByDescending(item => item.Id).First());

        // Explicit roundNumber and sessionInRound values win, otherwise both come from the sorted
        // index. Example: with perRound 8, index 9 gives round 2, position 2.
        var generatedRounds = sessions
            .Select((session, index) =>
                (Session: session,
                 Index: index,
                 Round: PositiveInt(session["roundNumber"]) ?? (index / perRound) + 1,
                 Position: PositiveInt(session["sessionInRound"]) ?? (index % perRound) + 1))
            .ToList();

        foreach (var value in generatedRounds)
        {
            var session = value.Session;
            var roundNumber = value.Round;
            var position = value.Position;
            // Each session recomputes its round's members, so all rows of one round get the same
            // start, end and counts.
            var roundSessions = generatedRounds
                .Where(item => item.Round == roundNumber)
                .Select(item => item.Session)
                .ToList();
            // DefaultIfEmpty gives default(DateTime) when no session in the round has a parseable
            // date, and that default then marks start and end as empty.
            var roundStart = roundSessions
                .Select(item => ParseDate(item["date"]))
                .Where(date => date != DateTime.MaxValue)
                .DefaultIfEmpty()
                .Min();
            // The round end is fixed at 28 days after the earliest session date, whatever the
            // actual session dates are.
            var roundEnd = roundStart == default ? default : roundStart.AddDays(28);
            var completedCount = roundSessions.Count(IsCompleted);
            var cancelledCount = roundSessions.Count(IsCancelled);
            states.TryGetValue(roundNumber.ToString(CultureInfo.InvariantCulture), out var state);
            var manualStatus = state?["status"];
            // Precedence: manual cancelled, then manual completed, then counted completion, then
            // in-progress text with cancelled counts, then in-progress text, then planned. Counted
            // completion needs at least perRound completed sessions.
            var roundStatus = manualStatus == "ملغاة"
                ? "ملغاة"
                : manualStatus == "مكتملة"
                    ? "مكتملة — اعتماد يدوي"
                    : roundSessions.Count >= perRound && completedCount >= perRound
                        ? "مكتملة"
                        : cancelledCount > 0
                            ? $"جارية — {completedCount}/{perRound} مكتملة، {cancelledCount} ملغاة"
                            : completedCount > 0
                                ? $"جارية — {completedCount}/{perRound} مكتملة"
                                : $"مخططة — {roundSessions.Count}/{perRound} حصص";

            // The view row reuses the session's Id, so a selected row maps back to its session.
            var view = new DataRecord { Id = session.Id };
            view["code"] = $"ROUND-{group.Id}-{roundNumber}-{position}";
            view["sessionId"] = session.Id.ToString(CultureInfo.InvariantCulture);
            view["globalSession"] = $"الحصة {value.Index + 1}";
            view["roundNumber"] = roundNumber.ToString(CultureInfo.InvariantCulture);
            view["round"] = $"الجولة {roundNumber}";
            view["sessionInRound"] = $"الحصة {position} من {perRound}";
            view["weeklyFrequency"] = $"{perWeek} حصة/أسبوع";
            view["roundStart"] = roundStart == default ? string.Empty : roundStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            view["roundEnd"] = roundEnd == default ? string.Empty : roundEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            view["date"] = session["date"];
            view["time"] = session["time"];
            view["teacher"] = session["teacher"];
            view["room"] = session["room"];
            view["sessionStatus"] = session["status"];
            view["roundStatus"] = roundStatus;
            view["note"] = state?["note"] ?? string.Empty;
            rounds.Add(view);
        }

        return rounds;
    }

    /// <summary>
    /// Upserts the round's status record: it creates one at the front of the list if none exists,
    /// and always stamps today's date along with the new status and note.
    /// </summary>
    internal static void SetRoundStatus(DataStore store, DataRecord group, int roundNumber, string status, string note = "")
    {
        if (store.OnlineNeedsAtomic) { store.RunAtomic(() => SetRoundStatus(store, group, roundNumber, status, note)); return; }
        using var call = store.BeginOnlineCall(nameof(RotationRoundService), nameof(SetRoundStatus), new { group, roundNumber, status, note });
        var records = store.GetRecords(StatusModule);
        var groupId = group.Id.ToString(CultureInfo.InvariantCulture);
        // Takes the first match in list order, while Build reads the match with the highest Id
        // when duplicates exist.
        var state = records.FirstOrDefault(record => record["parentId"] == groupId && record["roundNumber"] == roundNumber.ToString(CultureInfo.InvariantCulture));
        if (state is null)
        {
            state = new DataRecord();
            state["code"] = $"ROUND-STATE-{group.Id}-{roundNumber}";
            state["parentId"] = groupId;
            state["group"] = WorkspaceUi.Display(group);
            state["roundNumber"] = roundNumber.ToString(CultureInfo.InvariantCulture);
            records.Insert(0, state);
        }
        state["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        state["status"] = status;
        state["note"] = note;
        store.SetRecords(StatusModule, records);
    }

    /// <summary>
    /// Removes every status record for the round, so Build falls back to the status counted from
    /// sessions.
    /// </summary>
    internal static void ClearRoundStatus(DataStore store, DataRecord group, int roundNumber)
    {
        if (store.OnlineNeedsAtomic) { store.RunAtomic(() => ClearRoundStatus(store, group, roundNumber)); return; }
        using var call = store.BeginOnlineCall(nameof(RotationRoundService), nameof(ClearRoundStatus), new { group, roundNumber });
        var groupId = group.Id.ToString(CultureInfo.InvariantCulture);
        store.SetRecords(StatusModule, store.GetRecords(StatusModule)
            .Where(record => !(record["parentId"] == groupId && record["roundNumber"] == roundNumber.ToString(CultureInfo.InvariantCulture)))
            .ToList());
    }

    /// <summary>
    /// Zero, negative, empty or non-numeric text yields null, which lets callers fall through to
    /// the next source.
    /// </summary>
    private static int? PositiveInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;

    /// <summary>
    /// Parses with the invariant culture; a failure returns MaxValue, which sorts last and is left
    /// out of the round start.
    /// </summary>
    private static DateTime ParseDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : DateTime.MaxValue;

    /// <summary>
    /// Status matching is by substring, so any status text containing one of these words counts as
    /// completed.
    /// </summary>
    private static bool IsCompleted(DataRecord session) =>
        session["status"].Contains("مصدّقة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("مقفلة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("الجميع حاضر", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("مكتملة", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("منجزة", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A status containing this fragment counts as cancelled, even if IsCompleted also matches it.
    /// </summary>
    private static bool IsCancelled(DataRecord session) =>
        session["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase);
}
