/*
 * Generates class sessions and their attendance rows for a module's groups, kept as record lists
 * in the store under keys such as "sessions:"+module and "attendance:"+module. Each mutating
 * method first checks store.OnlineNeedsAtomic and, when it is set, re-runs itself inside
 * store.RunAtomic; otherwise it opens a BeginOnlineCall scope that lasts until the method returns.
 * GenerateDate works from the weekly programme for one day, and GenerateSession creates a single
 * session on request. Both pass through Create, which rejects duplicates, can reject teacher or
 * room clashes, saves the session, links it to its group and calls EnsureAttendance to add blank
 * rows for eligible students. The remaining methods change existing sessions only after resolving
 * their group through HasValidGroupIdentity or ResolveSessionGroup.
 */
namespace BraveVio;

internal static class SessionGenerationService
{
    /// <summary>
    /// A group qualifies when IsActive passes and its teacher field is not blank; sorting by
    /// display text gives callers a stable order.
    /// </summary>
    internal static IReadOnlyList<DataRecord> EligibleGroups(DataStore store, string moduleKey)
        => store.GetRecords(moduleKey)
            .Where(group => IsActive(group) && !string.IsNullOrWhiteSpace(group["teacher"]))
            .OrderBy(WorkspaceUi.Display)
            .ToList();

    /// <summary>
    /// Reports counts instead of failing per programme. A programme is skipped when its group is
    /// not eligible or not selected, has no linked students on that date, has reached its formation
    /// quota, or has an unparsable time. It is also skipped when Create refuses it because a
    /// session already exists for that group, date and time. Teacher and room conflicts are not
    /// checked on this path.
    /// </summary>
    internal static SessionGenerationResult GenerateDate(DataStore store, string moduleKey,
        DateTime date, long selectedGroupId = 0)
    {
        // When the store asks for atomic execution, the method calls itself inside RunAtomic and
        // returns what that inner call captured.
        if (store.OnlineNeedsAtomic)
        {
            // The lambda fills onlineResult, so the null-forgiving return depends on RunAtomic
            // having run it.
            SessionGenerationResult? onlineResult = null;
            store.RunAtomic(() => onlineResult = GenerateDate(
                store, moduleKey, date, selectedGroupId));
            return onlineResult!;
        }

        using var scope = store.BeginOnlineCall(
            nameof(SessionGenerationService), nameof(GenerateDate),
            new { moduleKey, date, selectedGroupId });
        // Dropping the time of day lets the comparison with Today and the stored "yyyy-MM-dd" text
        // use only the calendar day, so today itself is allowed.
        date = date.Date;
        if (date > DateTime.Today)
            throw new InvalidOperationException(
                "لا يمكن توليد تاريخ مستقبلي، وهي قاعدة التوليد الموجودة في الأصل.");
        var created = new List<DataRecord>();
        var skipped = 0;
        var attendance = 0;
        // A selectedGroupId of zero or less keeps every eligible group, while a positive id keeps
        // only that one. Programmes for the other groups then resolve to null and count as
        // skipped. The dictionary is keyed by Id for ResolveProgrammeGroup.
        var groups = EligibleGroups(store, moduleKey)
            .Where(item => selectedGroupId <= 0 || item.Id == selectedGroupId)
            .ToDictionary(item => item.Id);
        // Only programmes whose day text ProgrammeDay maps to the date's weekday are used;
        // unrecognised day text gives null and drops the programme.
        foreach (var programme in store.GetRecords("programmes:" + moduleKey).Where(item =>
        {
            var day = ProgrammeDay(item["day"]);
            return day.HasValue && day.Value == date.DayOfWeek;
        }))
        {
            // Group eligibility was already applied when the dictionary was built, so an inactive
            // or teacherless group shows up here as null.
            var group = ResolveProgrammeGroup(groups, programme);
            if (group is null || LinkedStudents(store, group, date).Count == 0
                || FormationCompleted(store, moduleKey, group))
                skipped++;
            else if (TryTime(programme["time"], out var time))
            {
                // The room is found from the programme by id or by name; if neither matches, the
                // session is created with no room.
                var room = ResolveRoom(store, programme);
                // Conflict checking is off (false), so only the exact duplicate check in Create
                // can refuse this session.
                var result = Create(store, moduleKey, group, date, time, room,
                    programme["teacher"], "توليد تاريخ", false);
                if (result.Session is null)
                    skipped++;
                else
                {
                    created.Add(result.Session);
                    attendance += result.Attendance;
                }
            }
            else
                skipped++;
        }
        // Created is the length of the created list, and attendance is the sum of new rows across
        // all created sessions.
        return new(created.Count, skipped, attendance, created);
    }

    /// <summary>
    /// Failures come back as a message with a null Session rather than an exception, and Error is
    /// empty on success. The group is read again from the store, so a stale status in the caller's
    /// copy does not decide the outcome.
    /// </summary>
    internal static (DataRecord? Session, int Attendance, string Error) GenerateSession(
        DataStore store, string moduleKey, DataRecord group, DateTime date,
        TimeSpan time, DataRecord? room)
    {
        if (store.OnlineNeedsAtomic)
        {
            (DataRecord? Session, int Attendance, string Error) onlineResult = default;
            store.RunAtomic(() => onlineResult = GenerateSession(
                store, moduleKey, group, date, time, room));
            return onlineResult;
        }

        using var scope = store.BeginOnlineCall(
            nameof(SessionGenerationService), nameof(GenerateSession),
            new { moduleKey, group, date, time, room });
        var current = store.GetRecords(moduleKey).FirstOrDefault(item => item.Id == group.Id);
        if (current is null)
            return (null, 0, "الفوج المحدد غير موجود في الوحدة الحالية.");
        if (!IsActive(current))
            return (null, 0, "الفوج متوقف أو مغلق، لذلك لا يمكن إنشاء حصة له.");
        if (string.IsNullOrWhiteSpace(current["teacher"]))
            return (null, 0, "يجب تعيين أستاذ من بطاقة الفوج قبل إنشاء الحصة.");
        // The student check uses the session date, so students who registered later than that date
        // are not counted.
        if (LinkedStudents(store, current, date.Date).Count == 0)
            return (null, 0, "لا يوجد تلاميذ صالحون للحضور في هذا الفوج بتاريخ الحصة.");
        if (FormationCompleted(store, moduleKey, current))
            return (null, 0, "اكتمل عدد حصص الدورة التدريبية.");
        // A room passes only if a record with the same Id exists in "rooms"; a null room is
        // allowed and produces a session with no room.
        if (room != null && !store.GetRecords("rooms").Any(item => item.Id == room.Id))
            return (null, 0, "القاعة المختارة ليست سجلاً صالحاً.");
        // Unlike GenerateDate, this path checks conflicts and does not reject future dates.
        return Create(store, moduleKey, current, date.Date, time, room,
            current["teacher"], "توليد حصة", true);
    }

    /// <summary>
    /// A session belongs consistently to its group when parentId and groupId parse to the same id,
    /// that group exists in the module, and the stored group display text and teacher both match
    /// the group, ignoring case. A session whose group was renamed or whose teacher changed fails
    /// this check.
    /// </summary>
    internal static bool HasValidGroupIdentity(DataStore store, string moduleKey,
        DataRecord session)
    {
        if (!long.TryParse(session["parentId"], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var groupId)
            || !long.TryParse(session["groupId"], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var linkedId)
            || linkedId != groupId)
            return false;
        var group = store.GetRecords(moduleKey).FirstOrDefault(item => item.Id == groupId);
        return group is not null
            && session["group"].Equals(WorkspaceUi.Display(group), StringComparison.OrdinalIgnoreCase)
            && session["teacher"].Equals(group["teacher"], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false and writes nothing when the session is missing from the stored list or fails
    /// the group identity check.
    /// </summary>
    internal static bool ChangeRoom(DataStore store, string moduleKey,
        DataRecord session, DataRecord? room)
    {
        if (store.OnlineNeedsAtomic)
        {
            var onlineResult = false;
            store.RunAtomic(() => onlineResult = ChangeRoom(store, moduleKey, session, room));
            return onlineResult;
        }

        using var scope = store.BeginOnlineCall(
            nameof(SessionGenerationService), nameof(ChangeRoom),
            new { moduleKey, session, room });
        var key = "sessions:" + moduleKey;
        var sessions = store.GetRecords(key);
        var target = sessions.FirstOrDefault(item => item.Id == session.Id);
        if (target is null || !HasValidGroupIdentity(store, moduleKey, target))
            return false;
        // A null room clears both the display text and the id.
        target["room"] = room is null ? "" : WorkspaceUi.Display(room);
        target["roomId"] = room?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // The values are copied onto the caller's object so it shows the change without reloading;
        // SetRecords persists the stored copy.
        session["room"] = target["room"];
        session["roomId"] = target["roomId"];
        store.SetRecords(key, sessions);
        return true;
    }

    /// <summary>
    /// Applies only to rotation sessions, and the round number must be positive; other values
    /// return false without changes.
    /// </summary>
    internal static bool ChangeRoundNumber(DataStore store, DataRecord session, int roundNumber)
    {
        if (store.OnlineNeedsAtomic)
        {
            var onlineResult = false;
            store.RunAtomic(() => onlineResult = ChangeRoundNumber(store, session, roundNumber));
            return onlineResult;
        }

        using var scope = store.BeginOnlineCall(
            nameof(SessionGenerationService), nameof(ChangeRoundNumber),
            new { session, roundNumber });
        if (roundNumber <= 0)
            return false;
        const string key = "sessions:rotations";
        var sessions = store.GetRecords(key);
        var target = sessions.FirstOrDefault(item => item.Id == session.Id);
        if (target is null || !HasValidGroupIdentity(store, "rotations", target))
            return false;
        target["roundNumber"] = roundNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        session["roundNumber"] = target["roundNumber"];
        store.SetRecords(key, sessions);
        return true;
    }

    /// <summary>
    /// Returns how many rows were newly marked present. Rows that already have a presence value
    /// keep it. A locked session or an unresolved group returns 0 without touching anything.
    /// </summary>
    internal static int MarkEveryonePresent(DataStore store, string moduleKey, DataRecord session)
    {
        if (store.OnlineNeedsAtomic)
        {
            var onlineResult = 0;
            store.RunAtomic(() => onlineResult = MarkEveryonePresent(store, moduleKey, session));
            return onlineResult;
        }

        using var scope = store.BeginOnlineCall(
            nameof(SessionGenerationService), nameof(MarkEveryonePresent),
            new { moduleKey, session });
        if (IsLocked(session)) return 0;
        var group = ResolveSessionGroup(store, moduleKey, session);
        if (group is null) return 0;
        // Creates any missing rows for linked students first, so students who had no row yet are
        // also marked.
        EnsureAttendance(store, moduleKey, session, group);
        var attendanceKey = "attendance:" + moduleKey;
        var attendance = store.GetRecords(attendanceKey);
        var changed = 0;
        foreach (var row in attendance.Where(item =>
            item["sessionId"] == session.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            && string.IsNullOrWhiteSpace(item["presence"])))
        {
            row["presence"] = "حاضر";
            changed++;
        }
        // Writes the whole list back even when nothing was changed.
        store.SetRecords(attendanceKey, attendance);
        // Relations are added for every row of the session, including rows that were already
        // filled, and carry their current presence and note.
        foreach (var row in attendance.Where(item =>
            item["sessionId"] == session.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
        {
            if (long.TryParse(row["studentId"], out var studentId))
                store.AddRelation(studentId, row.Id, "student-attendance",
                    0m, row["presence"], row["note"]);
            store.AddRelation(session.Id, row.Id, "session-attendance",
                0m, row["presence"], row["note"]);
        }
        return changed;
    }

    /// <summary>
    /// Adds a present row with a makeup flag for a student outside the session's group. Returns
    /// false for a locked session, an unknown student, an unresolved group, a student already
    /// related to this group, or an existing row for the same session and student.
    /// </summary>
    internal static bool AddMakeupStudent(DataStore store, string moduleKey,
        DataRecord session, DataRecord student)
    {
        if (store.OnlineNeedsAtomic)
        {
            var onlineResult = false;
            store.RunAtomic(() => onlineResult = AddMakeupStudent(store, moduleKey, session, student));
            return onlineResult;
        }

        using var scope = store.BeginOnlineCall(
            nameof(SessionGenerationService), nameof(AddMakeupStudent),
            new { moduleKey, session, student });
        if (IsLocked(session) || !store.GetRecords("students").Any(item => item.Id == student.Id))
            return false;
        var group = ResolveSessionGroup(store, moduleKey, session);
        if (group is null || store.GetRelated(student.Id, "student-group", moduleKey, true)
            .Any(item => item.Id == group.Id))
            return false;
        var attendanceKey = "attendance:" + moduleKey;
        var attendance = store.GetRecords(attendanceKey);
        if (attendance.Any(item => item["sessionId"] == session.Id.ToString()
            && item["studentId"] == student.Id.ToString()))
            return false;
        var row = AttendanceRow(session, group, student, "حاضر", "حصة تعويضية");
        row["makeup"] = "نعم";
        // Inserting at index 0 keeps the newest rows first, the same order used by the other
        // inserts in this file.
        attendance.Insert(0, row);
        store.SetRecords(attendanceKey, attendance);
        store.AddRelation(student.Id, row.Id, "student-attendance", 0m, "حاضر", "حصة تعويضية");
        store.AddRelation(session.Id, row.Id, "session-attendance", 0m, "حاضر", "حصة تعويضية");
        return true;
    }

    /// <summary>
    /// Lists students who are neither members of the session's group nor already on its attendance,
    /// or an empty list when the group cannot be resolved. Ids are compared as text against
    /// studentId.
    /// </summary>
    internal static IReadOnlyList<DataRecord> MakeupCandidates(DataStore store,
        string moduleKey, DataRecord session)
    {
        var group = ResolveSessionGroup(store, moduleKey, session);
        if (group is null) return [];
        var groupStudents = store.GetRelated(group.Id, "student-group", "students", false)
            .Select(item => item.Id).ToHashSet();
        var attendance = store.GetRecords("attendance:" + moduleKey)
            .Where(item => item["sessionId"] == session.Id.ToString())
            .Select(item => item["studentId"]).ToHashSet();
        return store.GetRecords("students").Where(item => !groupStudents.Contains(item.Id)
            && !attendance.Contains(item.Id.ToString())).ToList();
    }

    /// <summary>
    /// Accepts Arabic weekday names, including alternate spellings of some days, after trimming
    /// whitespace; any other text returns null.
    /// </summary>
    internal static DayOfWeek? ProgrammeDay(string day) => day.Trim() switch
    {
        "الأحد" or "الاحد" => DayOfWeek.Sunday,
        "الاثنين" or "الإثنين" => DayOfWeek.Monday,
        "الثلاثاء" => DayOfWeek.Tuesday,
        "الأربعاء" or "الاربعاء" => DayOfWeek.Wednesday,
        "الخميس" => DayOfWeek.Thursday,
        "الجمعة" => DayOfWeek.Friday,
        "السبت" => DayOfWeek.Saturday,
        _ => null
    };

    /// <summary>
    /// This is the common step for both generation paths. It fails only on an exact duplicate or,
    /// when requested, on a conflict.
    /// </summary>
    private static (DataRecord? Session, int Attendance, string Error) Create(DataStore store,
        string moduleKey, DataRecord group, DateTime date, TimeSpan time, DataRecord? room,
        string programmeTeacher, string source, bool checkConflict)
    {
        var key = "sessions:" + moduleKey;
        var sessions = store.GetRecords(key);
        var timeText = time.ToString(@"hh\:mm", System.Globalization.CultureInfo.InvariantCulture);
        // A duplicate means the same parentId, the same date text and the same HH:mm text. For
        // example, a time of 9:05 becomes "09:05" for the comparison.
        if (sessions.Any(item => item["parentId"] == group.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) && item["date"] == date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) && item["time"] == timeText))
            return (null, 0, "الحصة موجودة مسبقاً لنفس الفوج والتاريخ والوقت.");
        var session = new DataRecord();
        // The code includes the clock to the millisecond, so two sessions created in the same
        // millisecond for the same module get the same code.
        session["code"] = $"SES-{moduleKey}-{DateTime.Now:yyyyMMddHHmmssfff}";
        BindGroup(session, group);
        session["date"] = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        session["time"] = timeText;
        session["teacher"] = string.IsNullOrWhiteSpace(programmeTeacher)
            ? group["teacher"] : programmeTeacher;
        session["teacher"] = group["teacher"];
        session["room"] = room is null ? "" : WorkspaceUi.Display(room);
        session["roomId"] = room?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        session["status"] = "مفتوحة";
        session["generationSource"] = source;
        // Rotation numbering comes from the count of the group's existing sessions. With 7
        // siblings and 3 per round, roundNumber = 7/3+1 = 3 and sessionInRound = 7%3+1 = 2.
        if (moduleKey == "rotations")
        {
            var siblings = sessions.Where(item => item["parentId"] == group.Id.ToString()).ToList();
            var perRound = RotationRoundService.SessionsPerRound(store, group);
            session["roundNumber"] = (siblings.Count / perRound + 1).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            session["sessionInRound"] = (siblings.Count % perRound + 1).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            session["sessionsPerRound"] = perRound.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Conflicts are checked only when requested and when the "coherenceCheck" setting equals
        // "true", ignoring case; a missing setting counts as true. The check runs before the
        // insert, so the candidate is never compared with itself.
        if (checkConflict && (store.Data.Settings.GetValueOrDefault("coherenceCheck", "true")
            .Equals("true", StringComparison.OrdinalIgnoreCase)) && HasConflict(store, session))
            return (null, 0, "يوجد تعارض في التاريخ والوقت للأستاذ أو القاعة.");
        sessions.Insert(0, session);
        store.SetRecords(key, sessions);
        // The group link and the attendance rows are added only after the session has been saved.
        store.AddRelation(group.Id, session.Id, "group-session", 0m, "مفتوحة", source);
        var attendance = EnsureAttendance(store, moduleKey, session, group);
        return (session, attendance, string.Empty);
    }

    /// <summary>
    /// Returns the number of rows added. Students who already have a row for the session are
    /// skipped, so repeated calls add nothing. The store is written only when at least one row was
    /// added.
    /// </summary>
    private static int EnsureAttendance(DataStore store, string moduleKey,
        DataRecord session, DataRecord group)
    {
        var key = "attendance:" + moduleKey;
        var attendance = store.GetRecords(key);
        var existing = attendance.Where(item => item["sessionId"] == session.Id.ToString())
            .Select(item => item["studentId"]).ToHashSet();
        var rows = new List<DataRecord>();
        // If the stored session date cannot be parsed, Date falls back to today for the
        // registration filter.
        foreach (var student in LinkedStudents(store, group, Date(session["date"])))
        {
            if (existing.Contains(student.Id.ToString())) continue;
            var row = AttendanceRow(session, group, student, "", "");
            attendance.Insert(0, row);
            rows.Add(row);
        }
        if (rows.Count == 0) return 0;
        store.SetRecords(key, attendance);
        foreach (var row in rows)
        {
            if (long.TryParse(row["studentId"], out var studentId))
                store.AddRelation(studentId, row.Id, "student-attendance", 0m, "", "");
            store.AddRelation(session.Id, row.Id, "session-attendance", 0m, "", "");
        }
        return rows.Count;
    }

    /// <summary>
    /// Presence and note come from the caller; generated rows start with both empty. The code
    /// combines the session id, the student id and a millisecond time stamp.
    /// </summary>
    private static DataRecord AttendanceRow(DataRecord session, DataRecord group,
        DataRecord student, string presence, string note) => new()
    {
        ["code"] = $"ATT-{session.Id}-{student.Id}-{DateTime.Now:HHmmssfff}",
        ["parentId"] = group.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["sessionId"] = session.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["studentId"] = student.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["date"] = session["date"],
        ["student"] = WorkspaceUi.Display(student),
        ["group"] = WorkspaceUi.Display(group),
        ["presence"] = presence,
        ["note"] = note
    };

    /// <summary>
    /// parentId and groupId get the same id because HasValidGroupIdentity requires them to be
    /// equal.
    /// </summary>
    private static void BindGroup(DataRecord session, DataRecord group)
    {
        var id = group.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        session["parentId"] = id;
        session["groupId"] = id;
        session["group"] = WorkspaceUi.Display(group);
    }

    /// <summary>
    /// Uses parentId, or groupId when parentId is blank. If that does not parse to one of the
    /// eligible groups, the method matches on display text, ignoring case, and returns null when
    /// nothing matches.
    /// </summary>
    private static DataRecord? ResolveProgrammeGroup(IReadOnlyDictionary<long, DataRecord> groups,
        DataRecord programme)
    {
        if (long.TryParse(string.IsNullOrWhiteSpace(programme["parentId"])
                ? programme["groupId"] : programme["parentId"],
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var id)
            && groups.TryGetValue(id, out var linked))
            return linked;
        return groups.Values.FirstOrDefault(item => WorkspaceUi.Display(item)
            .Equals(programme["group"], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks only at parentId and returns the group even when it is no longer active.
    /// </summary>
    private static DataRecord? ResolveSessionGroup(DataStore store, string moduleKey,
        DataRecord session)
    {
        if (!long.TryParse(session["parentId"], out var id)) return null;
        return store.GetRecords(moduleKey).FirstOrDefault(item => item.Id == id);
    }

    /// <summary>
    /// Looks up the room by roomId first, then by display text ignoring case, and returns null when
    /// neither matches.
    /// </summary>
    private static DataRecord? ResolveRoom(DataStore store, DataRecord source)
    {
        if (long.TryParse(source["roomId"], out var id))
        {
            var linked = store.GetRecords("rooms").FirstOrDefault(item => item.Id == id);
            if (linked is not null) return linked;
        }
        return store.GetRecords("rooms").FirstOrDefault(item =>
            WorkspaceUi.Display(item).Equals(source["room"], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A student related to the group is excluded only when their registration date parses and
    /// falls after the given date; a missing or unparsable date keeps the student.
    /// </summary>
    private static IReadOnlyList<DataRecord> LinkedStudents(DataStore store,
        DataRecord group, DateTime date) => store
        .GetRelated(group.Id, "student-group", "students", false)
        .Where(student => !DateTime.TryParse(student["registrationDate"], out var registration)
            || registration.Date <= date.Date)
        .ToList();

    /// <summary>
    /// Applies only to formations that have a positive sessionCount. For example, with sessionCount
    /// "10" and ten sessions whose status lacks the cancellation marker, the result is true and an
    /// eleventh session is refused.
    /// </summary>
    private static bool FormationCompleted(DataStore store, string moduleKey, DataRecord group)
    {
        if (moduleKey != "formations"
            || !int.TryParse(group["sessionCount"], out var required) || required <= 0) return false;
        var count = store.GetRecords("sessions:formations").Count(item =>
            item["parentId"] == group.Id.ToString()
            && !item["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase));
        return count >= required;
    }

    /// <summary>
    /// A group is inactive when its status contains any of the three status markers or when its
    /// paused field holds the yes value.
    /// </summary>
    private static bool IsActive(DataRecord group) =>
        !group["status"].Contains("مغلق", StringComparison.OrdinalIgnoreCase)
        && !group["status"].Contains("متوقف", StringComparison.OrdinalIgnoreCase)
        && !group["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase)
        && !group["paused"].Equals("نعم", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A session counts as locked when its status contains either of the two markers; locked
    /// sessions are never marked or given makeup students.
    /// </summary>
    private static bool IsLocked(DataRecord session) =>
        session["status"].Contains("مصد", StringComparison.OrdinalIgnoreCase)
        || session["status"].Contains("مقفل", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans the sessions of the four modules for exact date and time text matches. A clash occurs
    /// when the candidate's teacher or room equals the other session's, ignoring case. A blank
    /// teacher or room on the candidate is never used for matching.
    /// </summary>
    private static bool HasConflict(DataStore store, DataRecord candidate)
    {
        foreach (var moduleKey in new[] { "rotations", "monthly-groups", "formations", "extra-sessions" })
            foreach (var item in store.GetRecords("sessions:" + moduleKey))
            {
                if (item["date"] != candidate["date"] || item["time"] != candidate["time"])
                    continue;
                if (!string.IsNullOrWhiteSpace(candidate["teacher"])
                    && item["teacher"].Equals(candidate["teacher"], StringComparison.OrdinalIgnoreCase))
                    return true;
                if (!string.IsNullOrWhiteSpace(candidate["room"])
                    && item["room"].Equals(candidate["room"], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Tries the invariant culture first and then the current culture, so both "09:30" and locally
    /// formatted times are accepted.
    /// </summary>
    private static bool TryTime(string value, out TimeSpan time)
        => TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out time)
           || TimeSpan.TryParse(value, out time);

    /// <summary>
    /// Returns only the date part, or today when the text cannot be parsed.
    /// </summary>
    private static DateTime Date(string value) => DateTime.TryParse(value, out var date)
        ? date.Date : DateTime.Today;
}

/// <summary>
/// Created equals Sessions.Count, Skipped counts the day's programmes that produced no session, and
/// AttendanceCreated sums the new attendance rows.
/// </summary>
internal sealed record SessionGenerationResult(int Created, int Skipped, int AttendanceCreated, IReadOnlyList<DataRecord> Sessions);
