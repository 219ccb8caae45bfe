/*
 * Seeds a mid-year demo data set into a DataStore: rooms, monthly groups, formations and extra
 * sessions, then links demo students to them and builds weekly programmes, sessions and attendance
 * for each learning module. Each step passes its records through DemoDataSeeder.Merge, and Build
 * adds up the returned counts, while links made with AddRelation are not counted. Later steps read
 * back earlier demo records sorted by code, so rooms and learning records must exist before
 * students are linked, and links must exist before attendance is built; Build's order provides
 * this.
 */
namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// LinkStudentsToLearning always contributes 0, so the total counts merged records only.
    /// </summary>
    internal static int Build(DataStore store) => SeedRooms(store) + SeedLearningMasters(store) + LinkStudentsToLearning(store) + SeedLearningOperations(store) + SeedRegistrationAndTuitionPayments(store) + SeedSecondaryLearningPayments(store) + SeedPeopleOperations(store) + SeedReceptionAndCommunication(store) + SeedFinance(store) + SeedStockAndSales(store) + SeedSchoolServices(store) + SeedPortalDetails(store) + LinkAdministrativeStructure(store) + ReconcileGroupCounts(store);
    private static int SeedRooms(DataStore store)
    {
        // Rooms 1–5 hold 16 and rooms 6–7 hold 24, rooms 1–4 are on the ground floor and 5–7 on
        // the first floor, and even numbers get the smart-board equipment; DEMO-ROOM-006, for
        // example, is 24 seats, first floor, smart board.
        var rooms = Enumerable.Range(1, 7).Select(index => R(("code", $"DEMO-ROOM-{index:000}"), ("name", $"القاعة {index}"), ("capacity", index <= 5 ? "16" : "24"), ("location", index <= 4 ? "الطابق الأرضي" : "الطابق الأول"), ("equipment", index % 2 == 0 ? "سبورة ذكية، عارض بيانات" : "سبورة، طاولات فردية"), ("status", "متاحة")));
        return DemoDataSeeder.Merge(store, "rooms", rooms);
    }
    private static int SeedLearningMasters(DataStore store)
    {
        // Teachers are picked by position after sorting by code, and the indexes below reach 6, so
        // at least seven demo teachers must already be stored or indexing throws.
        var teachers = store.GetRecords("teachers").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Tuple fields are code, name, level, module, teacher index, time, day, fee and teacher
        // fee; pay mode alternates by position, so groups 001 and 003 get "ثابت" and 002 and 004
        // get "نسبة مئوية".
        var groups = new[]{("DEMO-MON-001","فوج شهري رياضيات الثالثة متوسط","الثالثة متوسط","الرياضيات",0,"16:00","السبت","3000","1500"),
            ("DEMO-MON-002","فوج شهري فيزياء الرابعة متوسط","الرابعة متوسط","العلوم الفيزيائية",1,"18:00","الأحد","3200","1600"),
            ("DEMO-MON-003","فوج شهري إنجليزية الأولى ثانوي","الأولى ثانوي","اللغة الإنجليزية",3,"16:00","الثلاثاء","2800","1400"),
            ("DEMO-MON-004","فوج شهري فرنسية الثانية ثانوي","الثانية ثانوي","اللغة الفرنسية",5,"18:00","الخميس","2800","1400")}.Select((item,index)=>R(("code",item.Item1),("name",item.Item2),("level",item.Item3),("module",item.Item4),("teacher",teachers[item.Item5]["name"]),("duration","2"),("month","شهري مستمر"),("students","0"),("fee",item.Item8),("teacherFee",item.Item9),("teacherPayMode",index%2==0?"ثابت":"نسبة مئوية"),("department","الفرع الرئيسي"),("day",item.Item7),("time",item.Item6),("status","نشط"),("paused","لا")));
        // Dates are relative to Day: the first formation runs from three months before to 18 days
        // before, the second from two months before to 10 days before.
        var formations = new[]{R(("code","DEMO-FRM-001"),("title","دورة التحضير لشهادة التعليم المتوسط"),("name","دورة التحضير لشهادة التعليم المتوسط"),("category","دعم مدرسي"),("module","رياضيات وفيزياء"),("teacher",teachers[0]["name"]),("start",Day.AddMonths(-3).ToString("yyyy-MM-dd",Inv)),("end",Day.AddDays(-18).ToString("yyyy-MM-dd",Inv)),("duration","2"),("sessionCount","24"),("fee","12000"),("teacherFee","5500"),("teacherPayMode","ثابت"),("continued","نعم"),("payBySession","لا"),("department","الفرع الرئيسي"),("day","الجمعة"),("time","09:00"),("students","0"),("status","جارية")),R(("code","DEMO-FRM-002"),("title","دورة الإعلام الآلي للمبتدئين"),("name","دورة الإعلام الآلي للمبتدئين"),("category","تكوين قصير"),("module","الإعلام الآلي"),("teacher",teachers[6]["name"]),("start",Day.AddMonths(-2).ToString("yyyy-MM-dd",Inv)),("end",Day.AddDays(-10).ToString("yyyy-MM-dd",Inv)),("duration","2"),("sessionCount","16"),("fee","9000"),("teacherFee","30"),("teacherPayMode","نسبة مئوية"),("continued","لا"),("payBySession","لا"),("department","الفرع الرئيسي"),("day","الأربعاء"),("time","17:00"),("students","0"),("status","جارية"))};
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Student positions are index*3 (0, 3 … 27), so at least 28 demo students are needed;
        // teachers cycle modulo the teacher count, dates run from Day−20 to Day−11, and only index
        // 7 (DEMO-EXT-008) is absent.
        var extras = Enumerable.Range(0, 10).Select(index => { var student = students[index * 3 % 40]; var teacher = teachers[index % teachers.Count]; return R(("code",$"DEMO-EXT-{index + 1:000}"),("name","حصة إضافية " + teacher["subject"] + " - "+student["name"]),("date",Day.AddDays(-20+index).ToString("yyyy-MM-dd",Inv)),("time",index%2==0?"14:00":"16:00"),("student",student["name"]),("studentCode",student["code"]),("teacher",teacher["name"]),("subject",teacher["subject"]),("amount","1200"),("presence",index==7?"غائب":"حاضر"),("fee","1200"),("teacherFee","700"),("status","منجزة")); });
        return DemoDataSeeder.Merge(store, "monthly-groups", groups) + DemoDataSeeder.Merge(store, "formations", formations) + DemoDataSeeder.Merge(store, "extra-sessions", extras);
    }
    private static int LinkStudentsToLearning(DataStore store)
    {
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var groups = store.GetRecords("monthly-groups").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var formations = store.GetRecords("formations").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var extras = store.GetRecords("extra-sessions").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // With four groups, students 0–23 get six per group round-robin; student 5, for example,
        // joins groups[1]. This loop and the next need 40 demo students.
        for (var index = 0; index < 24; index++) store.AddRelation(students[index].Id, groups[index % groups.Count].Id, "student-group", 0, "نشط", "فوج شهري تجريبي");
        // Students 24–39 alternate over the two formations, eight each.
        for (var index = 24; index < 40; index++) store.AddRelation(students[index].Id, formations[(index - 24) % formations.Count].Id, "student-group", 0, "نشط", "دورة تجريبية");
        // The relation status is the extra session's presence; First throws if the recorded
        // student code is not among the demo students. All three loops use "student-group", the
        // kind SeedModuleCalendar queries for a group's students.
        foreach (var extra in extras) { var student = students.First(item => item["code"] == extra["studentCode"]); store.AddRelation(student.Id, extra.Id, "student-group", 0, extra["presence"], "حصة إضافية"); }
        return 0;
    }
    private static int SeedLearningOperations(DataStore store)
    {
        // Each group gets four weekly programmes, sessionCount sessions, and attendance for its
        // first attendanceSessions sessions.
        return SeedModuleCalendar(store, "rotations", "ROT", sessionCount: 10, attendanceSessions: 8)
            + SeedModuleCalendar(store, "monthly-groups", "MON", sessionCount: 10, attendanceSessions: 8)
            + SeedModuleCalendar(store, "formations", "FRM", sessionCount: 8, attendanceSessions: 6)
            + SeedModuleCalendar(store, "extra-sessions", "EXT", sessionCount: 1, attendanceSessions: 1);
    }
    private static int SeedModuleCalendar(DataStore store, string moduleKey, string prefix, int sessionCount, int attendanceSessions)
    {
        var changes = 0;
        var groups = store.GetRecords(moduleKey).Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var rooms = store.GetRecords("rooms").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var weekDays = new[]{"السبت","الأحد","الاثنين","الثلاثاء","الأربعاء","الخميس","الجمعة"};
        // For group position index and week w, the room is rooms[(index+w) % count] and the days
        // are weekDays[(index+w)%7] and weekDays[(index+w+2)%7]; index 0, week 1 gives rooms[1]
        // with the second and fourth day names. Dates span Day+3w to Day+3w+1, and week 1 leaves
        // the hour and change fields empty.
        var programmes = groups.SelectMany((group,index)=>Enumerable.Range(1,4).Select(week=>R(("code",$"DEMO-PRG-{prefix}-{index+1:000}-W{week:00}"),("parentId",group.Id.ToString(Inv)),("roomId",rooms[(index+week)%rooms.Count].Id.ToString(Inv)),("week","ØĨÙØ؉ØēØĨÙØđØĐ Ø§ÙØŠØąØĻÙØĐ"+week),("from",Day.AddDays(week*3).ToString("yyyy-MM-dd",Inv)),("to",Day.AddDays(week*3+1).ToString("yyyy-MM-dd",Inv)),("weekDays",$"{weekDays[(index+week)%7]}ØĜ{weekDays[(index+week+2)%7]}"),("hoursPerWeek",week==1?"":"ØģØ§ØĶØŠØ§ÙĨ"),("hoursChangeCheck",week==1?"":"ŲØđÙ"),("hoursChangeReason",week==1?"":"ØđØŊØŊ Ø§ÙŲØąÙГØĩØ§Øŧ"),("sessionChangeCheck",week==1?"":"ŲØđÙ"),("sessionChangeReason",week==1?"":"ØĻØŊØĄ Ø§ÙØ؏Ø§ŲØđØĐ")))).ToList();
        changes += DemoDataSeeder.Merge(store, "programmes:" + moduleKey, programmes);
        // Records are read back after merging so relations use the store's Ids; ToDictionary
        // throws if two demo programmes share a code.
        var savedProgrammes = store.GetRecords("programmes:" + moduleKey).Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        foreach (var programme in programmes)
        {
            var saved = savedProgrammes[programme["code"]];
            // Parent and room ids come from the saved record, so values already stored win over
            // the freshly built ones.
            var group = groups.First(item => item.Id == long.Parse(saved["parentId"], Inv));
            var room = rooms.First(item => item.Id == long.Parse(saved["roomId"], Inv));
            store.AddRelation(group.Id, saved.Id, "group-programme");
            store.AddRelation(room.Id, saved.Id, "room-booking", 0, "معتمد", moduleKey);
        }
        // Codes end with the group position: DEMO-MON-SES-003-02 is session 3 of the second group.
        var sessions = groups.SelectMany((group,index)=>Enumerable.Range(1,sessionCount).Select(number=>R(("code",$"DEMO-{prefix}-SES-{number:000}-{index+1:00}"),("name",$"Ø­ØĩØĐ {GroupName(group)}-{number}")))).ToList();
        changes += DemoDataSeeder.Merge(store, "sessions:" + moduleKey, sessions);
        var savedSessions = store.GetRecords("sessions:" + moduleKey).Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        foreach (var session in sessions)
        {
            var saved = savedSessions[session["code"]];
            // The owner is the first group whose GroupNumber text occurs in the saved code; the
            // status is read from the saved record because the built sessions set none.
            var group = groups.First(item => saved["code"].Contains(GroupNumber(item), StringComparison.Ordinal));
            store.AddRelation(group.Id, saved.Id, "group-session", 0, saved["status"]);
        }
        var attendance = new List<DataRecord>();
        foreach (var (group,index) in groups.Select((value,position)=>(value,position)))
        {
            // Students come from the "student-group" links made by LinkStudentsToLearning, so a
            // group without links gets no attendance.
            var studentsForGroup = store.GetRelated(group.Id, "student-group", "students").Where(DemoDataSeeder.IsDemo).OrderBy(item=>item["code"]).ToList();
            // Only the group's first attendanceSessions sessions in code order are marked;
            // sessionIndex is the position among them.
            foreach (var (session,sessionIndex) in savedSessions.Values.Where(item=>item["code"].Contains(GroupNumber(group),StringComparison.Ordinal)).OrderBy(item=>item["code"]).Take(attendanceSessions).ToList().Select((value,position)=>(value,position)))
            foreach (var (student,studentIndex) in studentsForGroup.Select((value,position)=>(value,position)))
            {
                // Absent when student, session and group positions sum to a multiple of 17: group
                // 0, session 0, student 0 gives 0 and is absent, while group 1 with the same
                // positions gives 1 and is present.
                var absent=(studentIndex+sessionIndex+index)%17==0;
                // Only the first rotations session uses the short DEMO-ATT-nnn code; every other
                // mark carries prefix and session number, such as DEMO-FRM-ATT-030-02. The date is
                // copied from the saved session.
                var code=moduleKey=="rotations"&&sessionIndex==0?"DEMO-ATT-"+StudentNumber(student).ToString("000"):$"DEMO-{prefix}-ATT-{StudentNumber(student):000}-{sessionIndex+1:00}";
                attendance.Add(R(("code",code),("parentId",group.Id.ToString(Inv)),("sessionId",session.Id.ToString(Inv)),("studentId",student.Id.ToString(Inv)),("date",session["date"]),("student",Display(student)),("group",Display(group)),("presence",absent?"غائب":"حاضر"),("reminder",absent?"مفعل":""),("note",absent?"تم إشعار الاستقبال للمتابعة":"")));
            }
        }
        changes += DemoDataSeeder.Merge(store, "attendance:" + moduleKey, attendance);
        var savedAttendance = store.GetRecords("attendance:" + moduleKey).Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        foreach (var mark in attendance)
        { var saved=savedAttendance[mark["code"]]; if(long.TryParse(saved["studentId"],out var studentId))store.AddRelation(studentId,saved.Id,"student-attendance",0,saved["presence"]); if(long.TryParse(saved["sessionId"],out var sessionId))store.AddRelation(sessionId,saved.Id,"session-attendance",0,saved["presence"]); }
        // The result counts merged programmes, sessions and attendance, not relations.
        return changes;
    }
}
