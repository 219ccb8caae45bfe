/*
 * Builds a mid-year demo dataset in a DataStore by running seeding steps in a fixed order and
 * adding up what each step reports. Rooms, groups, formations and extra sessions are merged first,
 * then students are linked to them, and only then are calendars generated. Calendar generation
 * reads those rooms and student links to make programmes, sessions and attendance marks. Every
 * generated record is merged into the store and then read back by its code, so relations use the
 * store's own Ids rather than the in-memory copies.
 */
using System.Globalization;

namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Order matters: rooms and learning masters must exist before LinkStudentsToLearning, and
    /// those links must exist before SeedLearningOperations builds attendance from them. The result
    /// is the sum of the steps' return values; relation-only steps add nothing.
    /// </summary>
    internal static int Build(DataStore store)
    {
        var n = 0;
        n += SeedRooms(store);
        n += SeedLearningMasters(store);
        n += LinkStudentsToLearning(store);
        n += SeedLearningOperations(store);
        n += SeedRegistrationAndTuitionPayments(store);
        n += SeedSecondaryLearningPayments(store);
        n += SeedPeopleOperations(store);
        n += SeedReceptionAndCommunication(store);
        n += SeedFinance(store);
        n += SeedStockAndSales(store);
        n += SeedSchoolServices(store);
        n += SeedPortalDetails(store);
        n += LinkAdministrativeStructure(store);
        n += ReconcileGroupCounts(store);
        return n;
    }

    private static int SeedRooms(DataStore store)
    {
        // Seven rooms: 1 to 5 hold 16 and 6 to 7 hold 24, 1 to 4 are on the ground floor, and
        // equipment alternates by odd or even index.
        var rooms = Enumerable.Range(1, 7).Select(index => R(
            ("code", $"DEMO-ROOM-{index:000}"), ("name", $"القاعة {index}"), ("capacity", index <= 5 ? "16" : "24"),
            ("location", index <= 4 ? "الطابق الأرضي" : "الطابق الأول"), ("equipment", index % 2 == 0 ? "سبورة ذكية، عارض بيانات" : "سبورة، طاولات فردية"),
            ("status", "متاحة")));
        return DemoDataSeeder.Merge(store, "rooms", rooms);
    }

    private static int SeedLearningMasters(DataStore store)
    {
        // Demo teachers sorted by code; the fixed indexes below (up to 6) need at least seven of
        // them, or indexing throws.
        var teachers = store.GetRecords("teachers").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Tuple fields are code, name, level, module, teacher index, time, day and (fee,
        // teacherFee); note that time comes before day.
        var groups = new[]
        {
            ("DEMO-MON-001", "فوج شهري رياضيات الثالثة متوسط", "الثالثة متوسط", "الرياضيات", 0, "16:00", "السبت", (3000m, 1500m)),
            ("DEMO-MON-002", "فوج شهري فيزياء الرابعة متوسط", "الرابعة متوسط", "العلوم الفيزيائية", 1, "18:00", "الأحد", (3200m, 1600m)),
            ("DEMO-MON-003", "فوج شهري إنجليزية الأولى ثانوي", "الأولى ثانوي", "اللغة الإنجليزية", 3, "16:00", "الثلاثاء", (2800m, 1400m)),
            ("DEMO-MON-004", "فوج شهري فرنسية الثانية ثانوي", "الثانية ثانوي", "اللغة الفرنسية", 5, "18:00", "الخميس", (2800m, 1400m))
        };
        // Pay mode alternates by position, fixed for groups 1 and 3 and percentage for 2 and 4.
        // Student counts start at "0" and are filled in later by reconciliation.
        var monthly = groups.Select((item, index) => R(("code", item.Item1), ("name", item.Item2), ("level", item.Item3), ("module", item.Item4),
            ("teacher", teachers[item.Item5]["name"]), ("duration", "2"), ("month", "شهري مستمر"), ("students", "0"),
            ("fee", item.Item8.Item1.ToString(Inv)), ("teacherFee", item.Item8.Item2.ToString(Inv)),
            ("teacherPayMode", index % 2 == 0 ? "ثابت" : "نسبة مئوية"), ("department", "الفرع الرئيسي"), ("day", item.Item7), ("time", item.Item6), ("status", "نشط"), ("paused", "لا")));
        var formations = new DataRecord[]
        {
            R(("code", "DEMO-FRM-001"), ("title", "دورة التحضير لشهادة التعليم المتوسط"), ("name", "دورة التحضير لشهادة التعليم المتوسط"),
                ("category", "دعم مدرسي"), ("module", "رياضيات وفيزياء"), ("teacher", teachers[0]["name"]), ("start", Day.AddMonths(-3).ToString("yyyy-MM-dd", Inv)),
                ("end", Day.AddDays(-18).ToString("yyyy-MM-dd", Inv)), ("duration", "2"), ("sessionCount", "24"), ("fee", "12000"), ("teacherFee", "5500"),
                ("teacherPayMode", "ثابت"), ("continued", "نعم"), ("payBySession", "لا"), ("department", "الفرع الرئيسي"), ("day", "الجمعة"), ("time", "09:00"), ("students", "0"), ("status", "جارية")),
            R(("code", "DEMO-FRM-002"), ("title", "دورة الإعلام الآلي للمبتدئين"), ("name", "دورة الإعلام الآلي للمبتدئين"),
                ("category", "تكوين قصير"), ("module", "الإعلام الآلي"), ("teacher", teachers[6]["name"]), ("start", Day.AddMonths(-2).ToString("yyyy-MM-dd", Inv)),
                ("end", Day.AddDays(-10).ToString("yyyy-MM-dd", Inv)), ("duration", "2"), ("sessionCount", "16"), ("fee", "9000"), ("teacherFee", "30"),
                ("teacherPayMode", "نسبة مئوية"), ("continued", "لا"), ("payBySession", "لا"), ("department", "الفرع الرئيسي"), ("day", "الأربعاء"), ("time", "17:00"), ("students", "0"), ("status", "جارية"))
        };
        // Demo students sorted by code; the extras index up to 27 through modulo 40, so at least
        // 28 are needed.
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var extras = Enumerable.Range(0, 10).Select(index =>
        {
            // Every third student: index 0 to 9 picks 0, 3, … 27; teachers cycle through the whole
            // list.
            var student = students[(index * 3) % 40];
            var teacher = teachers[index % teachers.Count];
            // Dates run from 20 days back to 11 days back, one per extra; only the eighth extra
            // (index 7) is marked absent.
            return R(("code", $"DEMO-EXT-{index + 1:000}"), ("name", "حصة إضافية " + teacher["subject"] + " - " + student["name"]), ("date", Day.AddDays(-20 + index).ToString("yyyy-MM-dd", Inv)),
                ("time", index % 2 == 0 ? "14:00" : "16:00"), ("student", student["name"]), ("studentCode", student["code"]),
                ("teacher", teacher["name"]), ("subject", teacher["subject"]), ("amount", "1200"), ("presence", index == 7 ? "غائب" : "حاضر"),
                ("fee", "1200"), ("teacherFee", "700"), ("status", "منجزة"));
        });
        return DemoDataSeeder.Merge(store, "monthly-groups", monthly) + DemoDataSeeder.Merge(store, "formations", formations) +
            DemoDataSeeder.Merge(store, "extra-sessions", extras);
    }

    /// <summary>
    /// Adds student-group relations only, so it returns 0; it assumes 40 demo students and at least
    /// one monthly group and one formation.
    /// </summary>
    private static int LinkStudentsToLearning(DataStore store)
    {
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var monthly = store.GetRecords("monthly-groups").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var formations = store.GetRecords("formations").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var extras = store.GetRecords("extra-sessions").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Students 0 to 23 go round-robin over the monthly groups; with four groups that is six
        // each.
        for (var index = 0; index < 24; index++) store.AddRelation(students[index].Id, monthly[index % monthly.Count].Id, "student-group", 0, "نشط", "فوج شهري تجريبي");
        // Students 24 to 39 alternate over the formations, eight each when there are two.
        for (var index = 24; index < 40; index++) store.AddRelation(students[index].Id, formations[(index - 24) % formations.Count].Id, "student-group", 0, "نشط", "دورة تجريبية");
        foreach (var extra in extras)
        {
            // First throws if an extra's studentCode matches no demo student; the relation status
            // carries that extra's presence.
            var student = students.First(item => item["code"] == extra["studentCode"]);
            store.AddRelation(student.Id, extra.Id, "student-group", 0, extra["presence"], "حصة إضافية");
        }
        return 0;
    }

    private static int SeedLearningOperations(DataStore store)
    {
        var n = 0;
        // Each call passes the number of sessions per group and how many of the first ones get
        // attendance marks.
        n += SeedModuleCalendar(store, "rotations", "ROT", 10, 8);
        n += SeedModuleCalendar(store, "monthly-groups", "MON", 10, 8);
        n += SeedModuleCalendar(store, "formations", "FRM", 8, 6);
        n += SeedModuleCalendar(store, "extra-sessions", "EXT", 1, 1);
        return n;
    }

    /// <summary>
    /// Generates programmes, sessions and attendance for every demo record of moduleKey, merging
    /// each batch and then linking the saved copies. It returns only the merge counts.
    /// </summary>
    private static int SeedModuleCalendar(DataStore store, string moduleKey, string prefix, int sessionCount, int attendanceSessions)
    {
        var groups = store.GetRecords(moduleKey).Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Rooms are ordered by name, not code, so room choice depends on name sort order.
        var rooms = store.GetRecords("rooms").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["name"]).ToList();
        var n = 0;
        var weekDays = new[] { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };
        var programmes = groups.SelectMany((group, index) => Enumerable.Range(0, sessionCount).Select(number =>
        {
            // Offset in days is -26 + (index*3)%50 + number*7; for example group 2, session 1
            // gives -26+6+7 = -13, and sessions of one group fall a week apart.
            var date = Day.AddDays(-26 + (index * 3) % 50 + number * 7);
            // DayOfWeek counts from Sunday as 0, matching the order of weekDays.
            var day = weekDays[(int)date.DayOfWeek];
            // Start hour wraps at 18; group 0 session 0 gives 09:00 to 10:30, while group 4
            // session 1 gives (9+8+1)%18 = 0, so 00:00 to 01:30.
            var start = (9 + index * 2 + number) % 18;
            return R(
                ("code", $"DEMO-{prefix}-PRG-{index + 1:000}-{number + 1:00}"),
                ("groupId", group.Id.ToString(Inv)),
                ("groupName", Display(group)),
                ("module", group["module"]),
                ("day", day),
                ("date", date.ToString("yyyy-MM-dd", Inv)),
                ("start", $"{start:00}:00"),
                ("end", $"{start + 1:00}:30"),
                ("sessionNumber", (number + 1).ToString(Inv)),
                ("sessionTotal", sessionCount.ToString(Inv)),
                ("students", (18 + (index + number) % 8).ToString(Inv)),
                ("status", "مبرمج"));
        })).ToList();
        n += DemoDataSeeder.Merge(store, "programmes:" + moduleKey, programmes);
        // Reading back by code gives the stored Ids; ToDictionary throws if two demo programmes
        // share a code.
        var savedProgrammes = store.GetRecords("programmes:" + moduleKey).Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        foreach (var programme in programmes)
        {
            var saved = savedProgrammes[programme["code"]];
            var group = groups.First(item => item.Id == long.Parse(programme["groupId"], Inv));
            // The last two characters of the code are the session number, so the room index is
            // (number+1+groupIndex) mod room count.
            var room = rooms[(int.Parse(programme["code"][^2..], Inv) + groups.IndexOf(group)) % rooms.Count];
            store.AddRelation(group.Id, saved.Id, "group-programme");
            store.AddRelation(room.Id, saved.Id, "room-booking", 0, "معتمد", moduleKey);
        }
        var sessions = groups.SelectMany((group, index) => Enumerable.Range(0, sessionCount).Select(number =>
        {
            var date = Day.AddDays(-26 + (index * 3) % 50 + number * 7);
            // With 10 sessions and 8 attended, numbers 0 to 5 are done, 6 to 7 ongoing and 8 to 9
            // scheduled; with 1 and 1, the only session is ongoing.
            var status = number < attendanceSessions - 2 ? "منجزة" : number < attendanceSessions ? "جارية" : "مبرمجة";
            var start = (9 + index * 2 + number) % 18;
            return R(("code", $"DEMO-{prefix}-S-{index + 1:000}-{number + 1:00}"),
                ("groupId", group.Id.ToString(Inv)), ("group", Display(group)), ("module", group["module"]),
                ("sessionNumber", (number + 1).ToString(Inv)), ("title", group["name"] + " - الحصة " + (number + 1)),
                ("date", date.ToString("yyyy-MM-dd", Inv)), ("start", $"{start:00}:00"), ("end", $"{start + 1:00}:30"),
                ("teacher", group["teacher"]), ("room", rooms[(index + number) % rooms.Count]["name"]),
                ("lesson", "الموضوع " + (number + 1) + "، تمارين تطبيقية ومتابعة فردية"), ("homework", "تمارين صفحة " + (number + 1) + " وتحضير الحصة القادمة"),
                ("students", (18 + (index + number) % 8).ToString(Inv)), ("status", status), ("archived", "لا"));
        })).ToList();
        n += DemoDataSeeder.Merge(store, "sessions:" + moduleKey, sessions);
        var savedSessions = store.GetRecords("sessions:" + moduleKey).Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        foreach (var session in sessions)
        {
            var saved = savedSessions[session["code"]];
            var group = groups.First(item => item.Id == long.Parse(session["groupId"], Inv));
            // The relation status copies the saved session status.
            store.AddRelation(group.Id, saved.Id, "group-session", 0, saved["status"]);
        }

        var attendance = new List<DataRecord>();
        foreach (var (group, index) in groups.Select((item, value) => (item, value)))
        {
            // Attendees come from the student-group links made by LinkStudentsToLearning; a group
            // with no linked students gets no marks.
            var assigned = store.GetRelated(group.Id, "student-group", "students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
            // Only the first attendanceSessions saved sessions of this group, taken in numeric
            // session order, get marks; position is the 0-based index among them.
            foreach (var (session, position) in savedSessions.Values.Where(item => item["groupId"] == group.Id.ToString(Inv)).OrderBy(item => int.Parse(item["sessionNumber"], Inv)).Take(attendanceSessions).ToList().Select((item, value) => (item, value)))
            {
                foreach (var (student, order) in assigned.Select((item, value) => (item, value)))
                {
                    // Absent when (student order + session position + group index) is a multiple
                    // of 17; for example, the first student of group 0 at its first session is
                    // absent.
                    var absent = (order + position + index) % 17 == 0;
                    // The first rotation session uses the shorter DEMO-ATT code; every other mark
                    // also carries its prefix and session position.
                    attendance.Add(R(("code", moduleKey == "rotations" && position == 0 ? $"DEMO-ATT-{StudentNumber(student):000}" : $"DEMO-{prefix}-ATT-{StudentNumber(student):000}-{position + 1:00}"),
                        ("parentId", group.Id.ToString(Inv)), ("sessionId", session.Id.ToString(Inv)), ("studentId", student.Id.ToString(Inv)), ("date", session["date"]),
                        ("student", Display(student)), ("group", Display(group)), ("presence", absent ? "غائب" : "حاضر"),
                        ("reminder", absent ? "مفعل" : ""), ("note", absent ? "تم إشعار الاستقبال للمتابعة" : "")));
                }
            }
        }
        n += DemoDataSeeder.Merge(store, "attendance:" + moduleKey, attendance);
        var savedAttendance = store.GetRecords("attendance:" + moduleKey).Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        foreach (var mark in attendance)
        {
            var saved = savedAttendance[mark["code"]];
            // Unparsable Ids are skipped, so a mark can lack either link without stopping the
            // loop.
            if (long.TryParse(saved["studentId"], out var studentId)) store.AddRelation(studentId, saved.Id, "student-attendance", 0, saved["presence"]);
            if (long.TryParse(saved["sessionId"], out var sessionId)) store.AddRelation(sessionId, saved.Id, "session-attendance", 0, saved["presence"]);
        }
        return n;
    }
}
