/*
 * Seeds the demo data for several portal screens: journals, agenda, exits, room schedules, receipt
 * rules, teacher and employee sub-sheets, extra-session arrears, group summaries, waiting-list
 * views, invoice lines and audit entries. It builds each set from demo records already in the
 * store, merges it into a keyed collection through DemoDataSeeder.Merge, and adds up Merge's
 * return values into one count. Where links are needed, it reads the merged records back and calls
 * AddRelation, which ties them to their owner ids. Later sets depend on earlier ones, so the steps
 * must run in this order.
 */
namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Returns the sum of every Merge result below. Each generated code is built from an index over
    /// a list in a fixed order, so repeated runs produce the same codes for the same source
    /// records.
    /// </summary>
    private static int SeedPortalDetails(DataStore store)
    {
        int changed = 0;
        // Sorting by code gives each student, teacher and employee a stable position, and the
        // index-based codes and round-robin choices below depend on that position.
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var teachers = store.GetRecords("teachers").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var employees = store.GetRecords("employees").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();

        // Builds up to twelve journal rows. The date steps back index % 8 days from Day, so index
        // 9 is dated one day back. Kind and details follow index % 3, and responsible alternates
        // on index % 2.
        var journals = students.Take(12).Select((student, index) => R(
            ("code", $"DEMO-JRN-{index + 1:000}"),
            ("date", Day.AddDays(-(index % 8)).ToString("yyyy-MM-dd", Inv)),
            ("student", Display(student)),
            ("studentId", student.Id.ToString(Inv)),
            ("kind", index % 3 == 0 ? "متابعة تربوية" : index % 3 == 1 ? "ملاحظة إيجابية" : "اتصال بالولي"),
            ("details", index % 3 == 0 ? "تحسن في الحضور والمشاركة خلال هذا الشهر." : "تمت متابعة الملف من مصلحة الاستقبال."),
            ("responsible", index % 2 == 0 ? "office" : "registration"),
            ("status", "متابع"))).ToList();
        changed += DemoDataSeeder.Merge(store, "student-journal", journals);
        // The loop reads the rows back from the store rather than using the built list, so each
        // relation gets the id that the stored record holds. A row whose studentId does not parse
        // gets no link.
        foreach (var journal in store.GetRecords("student-journal").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(journal["studentId"], out long journalStudentId)) store.AddRelation(journalStudentId, journal.Id, "student-journal", 0, journal["kind"]);

        // Copies each demo event into an agenda row, in date order. The reminder text is chosen by
        // comparing the event's status with a single fixed status value.
        var agenda = store.GetRecords("events").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["date"]).ToList()
            .Select((item, index) => R(
                ("code", $"DEMO-AGN-{index + 1:000}"),
                ("date", item["date"]),
                ("time", item["time"]),
                ("title", item["title"]),
                ("place", item["place"]),
                ("reminder", item["status"] == "مبرمج" ? "مفعل" : "منتهي"),
                ("details", item["note"]),
                ("status", item["status"])))
            .ToList();
        changed += DemoDataSeeder.Merge(store, "agenda", agenda);

        // Builds up to five exit rows, with the date going back one day per index. Indexes 0 to 3
        // get a return time and the returned status. Index 4 has an empty returnTime and the
        // still-out status.
        var exits = students.Take(5).Select((student, index) => R(
            ("code", $"DEMO-EXIT-{index + 1:000}"),
            ("number", $"OUT-2026-{index + 1:000}"),
            ("date", Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)),
            ("time", "15:30"),
            ("returnTime", index < 4 ? "16:00" : ""),
            ("student", Display(student)),
            ("studentId", student.Id.ToString(Inv)),
            ("authorizedBy", student["parent"]),
            ("reason", index % 2 == 0 ? "موعد طبي" : "طلب الولي"),
            ("status", index < 4 ? "عاد" : "خارج المؤسسة"))).ToList();
        changed += DemoDataSeeder.Merge(store, "student-exits", exits);
        // Each stored exit is linked to its student, with the exit status as the relation's text.
        foreach (var exitRecord in store.GetRecords("student-exits").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(exitRecord["studentId"], out long exitStudentId)) store.AddRelation(exitStudentId, exitRecord.Id, "student-exit", 0, exitRecord["status"]);
        // Room bookings are taken in the order GetRecords returns them and are not sorted. The
        // date is left empty because a booking carries only a weekday and a time.
        var calendar = store.GetRecords("room-bookings").Where(DemoDataSeeder.IsDemo).Select((booking, index) => R(
            ("code", $"DEMO-ROOMSCH-{index + 1:000}"),
            ("roomId", booking["roomId"]),
            ("groupId", booking["groupId"]),
            ("day", booking["day"]),
            ("date", ""),
            ("time", booking["time"]),
            ("room", booking["room"]),
            ("group", booking["group"]),
            ("teacher", booking["teacher"]),
            ("status", "محجوزة"))).ToList();
        changed += DemoDataSeeder.Merge(store, "room-schedule", calendar);
        // Each schedule row gets two relations, one from its room and one from its group. Either
        // link is skipped on its own if its id does not parse.
        foreach (var booking in store.GetRecords("room-schedule").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(booking["roomId"], out long roomId)) store.AddRelation(roomId, booking.Id, "room-booking", 0, "محجوزة");
            if (long.TryParse(booking["groupId"], out long bookingGroupId)) store.AddRelation(bookingGroupId, booking.Id, "group-room-booking", 0, "محجوزة");
        }
        // Four fixed receipt conditions. Each has an order value from 1 to 4 that matches its
        // position in the array.
        var receiptRules = new[] { "المبلغ المدفوع غير قابل للاسترجاع بعد استهلاك الحصة.", "يجب الاحتفاظ بالوصل لإثبات عملية الدفع.", "أي تعديل أو إلغاء مالي يسجل في سجل العمليات والصندوق.", "التحويل بين الأفواج لا يتم إلا بعد اعتماد مصلحة التسجيل." }
            .Select((text, index) => R(("code", $"DEMO-RULE-REC-{index + 1:000}"), ("title", $"شرط الوصل {index + 1}"), ("condition", text), ("order", (index + 1).ToString(Inv)), ("status", "نعم"))).ToList();
        changed += DemoDataSeeder.Merge(store, "internal-rules:شروط الوصل", receiptRules);
        // The monthly amount grows by 1500 per teacher, so the third teacher (index 2) gets 18000
        // + 3000 = 21000. Only the last teacher in code order gets the pending status.
        var monthly = teachers.Select((teacher, index) => R(
            ("code", $"DEMO-TMON-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "دفعة شهر فبراير"), ("amount", (18000 + index * 1500).ToString(Inv)), ("status", index == teachers.Count - 1 ? "معلّق" : "مدفوع"), ("note", "ملخص شهري"))).ToList();
        // The note counts groups under the three group keys whose teacher field equals this
        // teacher's display text. This count is not limited to demo records, so groups entered by
        // users are counted too.
        var monthlyDetails = teachers.Select((teacher, index) => R(
            ("code", $"DEMO-TDET-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "تفاصيل احتساب"), ("amount", (18000 + index * 1500).ToString(Inv)), ("status", "محسوب"), ("note", $"أفواج نشطة: {new[] { "rotations", "monthly-groups", "formations" }.Sum(key => store.GetRecords(key).Count(group => group["teacher"] == Display(teacher)))}"))).ToList();
        var teacherState = teachers.Select((teacher, index) => R(
            ("code", $"DEMO-TSTATE-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "حالة الأستاذ"), ("amount", "0"), ("status", index == teachers.Count - 1 ? "مستحقات معلقة" : "منتظم"), ("note", "الحضور والدفعات والأفواج مترابطة"))).ToList();
        // Only the first three teachers get an expense row, with amounts 1000, 1250 and 1500 and
        // dates going back one day per index.
        var expenses = teachers.Take(3).Select((teacher, index) => R(
            ("code", $"DEMO-TEXP-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "تعويض تنقل"), ("amount", (1000 + index * 250).ToString(Inv)), ("status", "مدفوع"), ("note", "مصروف أستاذ معتمد"))).ToList();
        changed += DemoDataSeeder.Merge(store, "teachers:الدفعات الشهرية", monthly);
        changed += DemoDataSeeder.Merge(store, "teachers:تفاصيل الدفعات", monthlyDetails);
        changed += DemoDataSeeder.Merge(store, "teachers:حالة الأستاذ", teacherState);
        changed += DemoDataSeeder.Merge(store, "teachers:المصاريف", expenses);
        // The four teacher sub-sheets share one relation kind. Each line is linked to the teacher
        // named by its parentId, with its amount and status carried on the link.
        foreach (string key in new[] { "teachers:الدفعات الشهرية", "teachers:تفاصيل الدفعات", "teachers:حالة الأستاذ", "teachers:المصاريف" })
            foreach (var line in store.GetRecords(key).Where(DemoDataSeeder.IsDemo))
                if (long.TryParse(line["parentId"], out long teacherId)) store.AddRelation(teacherId, line.Id, "teachers-detail", N(line["amount"]), line["status"]);

        // Every employee gets a present row for Day. Only index 1 gets a different entry note.
        var attendance = employees.Select((employee, index) => R(
            ("code", $"DEMO-EDAY-{index + 1:000}"), ("parentId", employee.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(employee)), ("type", "ملخص حضور اليوم"), ("amount", "0"), ("status", "حاضر"), ("note", index == 1 ? "دخول 08:10" : "دخول 08:00"))).ToList();
        // Only index 2 gets the note with one justified absence. Every other employee gets the
        // no-absence note.
        var monthlyAttendance = employees.Select((employee, index) => R(
            ("code", $"DEMO-EMON-{index + 1:000}"), ("parentId", employee.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(employee)), ("type", "ملخص حضور فبراير"), ("amount", "0"), ("status", "منتظم"), ("note", index == 2 ? "غياب مبرر واحد" : "دون غياب"))).ToList();
        changed += DemoDataSeeder.Merge(store, "employees:الحضور اليومي", attendance);
        changed += DemoDataSeeder.Merge(store, "employees:الحضور الشهري", monthlyAttendance);
        foreach (string key in new[] { "employees:الحضور اليومي", "employees:الحضور الشهري" })
            foreach (var line in store.GetRecords(key).Where(DemoDataSeeder.IsDemo))
                if (long.TryParse(line["parentId"], out long employeeId)) store.AddRelation(employeeId, line.Id, "employees-detail", 0, line["status"]);

        // Rotation groups are sorted by code so that each group index, and the codes and dates
        // derived from it, stays stable.
        var rotations = store.GetRecords("rotations").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Each spec pairs a rotation group with one of its demo students. The group index is g and
        // the student index is s. The spec holds the code, the date and the amount that the
        // extra-session row and the arrears rows below all share.
        var extraSpecs = new List<(DataRecord Group, DataRecord Student, int GroupIndex, int StudentIndex, string Code, string Date, decimal Amount)>();
        // Group g takes its first g % 2 + 1 demo students by code, so even-indexed groups give one
        // spec and odd-indexed groups give two. For g = 1 and s = 1 the code is
        // DEMO-ROTEXTRA-002-02, the date is Day minus 3 days and the amount is 400 + 100 = 500.
        foreach (var rotationGroup in rotations.Select((item, index) => (item, index)))
            foreach (var student in store.GetRelated(rotationGroup.item.Id, "student-group", "students", false).Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).Take(rotationGroup.index % 2 + 1).Select((item, index) => (item, index)))
                extraSpecs.Add((rotationGroup.item, student.item, rotationGroup.index, student.index,
                    $"DEMO-ROTEXTRA-{rotationGroup.index + 1:000}-{student.index + 1:00}",
                    Day.AddDays(-(rotationGroup.index + student.index + 1)).ToString("yyyy-MM-dd", Inv), 400 + student.index * 100));

        // The teacher fee is 55% of the amount, rounded: 400 gives 220 and 500 gives 275. Both fee
        // and amount hold the spec amount.
        var extraLines = extraSpecs.Select(spec => R(
            ("code", spec.Code), ("name", "حصة إضافية " + Display(spec.Group) + " — " + Display(spec.Student)), ("date", spec.Date), ("student", Display(spec.Student)), ("studentId", spec.Student.Id.ToString(Inv)), ("studentCode", spec.Student["code"]), ("sourceGroup", Display(spec.Group)), ("sourceGroupId", spec.Group.Id.ToString(Inv)), ("teacher", spec.Group["teacher"]), ("subject", spec.Group["module"]), ("fee", spec.Amount.ToString(Inv)), ("amount", spec.Amount.ToString(Inv)), ("teacherFee", Math.Round(spec.Amount * 0.55m).ToString(Inv)), ("presence", "حاضر"), ("status", "منجزة — في انتظار الدفع"), ("note", "الحصة الأصلية التي تُشتق منها قائمة باقي دفع الحصص الإضافية"))).ToList();
        changed += DemoDataSeeder.Merge(store, "extra-sessions", extraLines);
        // Stored extra sessions are keyed by code, ignoring case, so that later rows can find the
        // id given to each spec's session. ToDictionary throws if two demo sessions share a code.
        var savedSupplemental = store.GetRecords("extra-sessions").Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"], StringComparer.OrdinalIgnoreCase);

        // The indexer throws unless Merge left a stored session for every spec code. The two
        // AddRelation calls inside this Select run when ToList forces it. That happens once,
        // before the arrears rows are merged.
        var lateLines = extraSpecs.Select(spec => {
            var session = savedSupplemental[spec.Code];
            // The student is linked to the session as present. The group is linked with the spec
            // amount, an unpaid status and the spec date, and this link ties the arrears row back
            // to an attended session.
            store.AddRelation(spec.Student.Id, session.Id, "student-group", 0, "حاضر", "حصة إضافية مثبتة");
            store.AddRelation(spec.Group.Id, session.Id, "group-extra-session", spec.Amount, "غير مسدد", spec.Date);
            // Codes reuse the group and student positions, so they match the DEMO-ROTEXTRA code of
            // the same spec. The paid value is 0 and the full tariff is still owed.
            return R(
            ("code", $"DEMO-ROTEXLATE-{spec.GroupIndex + 1:000}-{spec.StudentIndex + 1:00}"), ("parentId", spec.Group.Id.ToString(Inv)), ("groupId", spec.Group.Id.ToString(Inv)), ("extraSessionId", session.Id.ToString(Inv)),
            ("date", spec.Date), ("student", Display(spec.Student)), ("studentId", spec.Student.Id.ToString(Inv)), ("group", Display(spec.Group)), ("session", Display(session)), ("teacher", session["teacher"]),
            ("tariff", spec.Amount.ToString(Inv)), ("paid", "0"), ("amount", spec.Amount.ToString(Inv)), ("status", "باقي غير مسدد"), ("note", "سجل مشتق آلياً من حصة إضافية مثبتة وحضور التلميذ؛ لا يضاف أو يعدل يدوياً"));
        }).ToList();
        changed += DemoDataSeeder.Merge(store, "rotations:تأخر الحصص الإضافية", lateLines);
        // The same specs feed a second late list. Here group and groupId point to the session
        // rather than the rotation group, and the period key is EXTRA- followed by the session id.
        // This Select adds no relations.
        changed += DemoDataSeeder.Merge(store, "late:extra-sessions", extraSpecs.Select((spec, index) => {
            var session = savedSupplemental[spec.Code];
            return R(("code", $"DEMO-LATE-EXT-{index + 1:000}"), ("student", Display(spec.Student)), ("studentId", spec.Student.Id.ToString(Inv)), ("group", Display(session)), ("groupId", session.Id.ToString(Inv)), ("month", spec.Date), ("period", $"EXTRA-{session.Id}"), ("periodLabel", "حصة إضافية " + spec.Date), ("amount", spec.Amount.ToString(Inv)), ("status", "متأخر - في انتظار الدفع"));
        }).ToList());
        // Each stored arrears row is linked to both its group and its student, with the amount and
        // the status carried on both links.
        foreach (var late in store.GetRecords("rotations:تأخر الحصص الإضافية").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(late["parentId"], out long groupId)) store.AddRelation(groupId, late.Id, "group-extra-late", N(late["amount"]), late["status"]);
            if (long.TryParse(late["studentId"], out long studentId)) store.AddRelation(studentId, late.Id, "student-extra-late", N(late["amount"]), late["status"]);
        }
        // The balance for a rotation sums the late:rotations amounts whose group text equals the
        // rotation's display text. That sum takes in records that are not demo records too. It is
        // formatted with up to two decimals, so 1200 gives "1200" and 1250.5 gives "1250.5".
        changed += DemoDataSeeder.Merge(store, "rotations:الرصيد", rotations.Select((group, index) => R(
            ("code", $"DEMO-ROTBAL-{index + 1:000}"), ("parentId", group.Id.ToString(Inv)), ("groupId", group.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("group", Display(group)),
            ("amount", store.GetRecords("late:rotations").Where(item => item["group"] == Display(group)).Sum(item => N(item["amount"])).ToString("0.##", Inv)), ("status", "محسوب"), ("note", "رصيد التأخر الحالي"))).ToList());
        var monthlyGroups = store.GetRecords("monthly-groups").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Exemptions pair monthly groups 0 and 1 with students 0 and 1. Indexing students this way
        // needs at least as many demo students as groups taken.
        changed += DemoDataSeeder.Merge(store, "monthly-groups:الإعفاءات", monthlyGroups.Take(2).Select((group, index) => R(
            ("code", $"DEMO-MONEX-{index + 1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("student", Display(students[index])), ("group", Display(group)), ("amount", "500"), ("status", "إعفاء جزئي معتمد"), ("note", "قرار الإدارة"))).ToList());
        // One reminder is made for every late:monthly-groups record, demo or not, and copies its
        // student, group, amount and month.
        changed += DemoDataSeeder.Merge(store, "monthly-groups:تذكير الدفعات", store.GetRecords("late:monthly-groups").Select((item, index) => R(
            ("code", $"DEMO-MONREM-{index + 1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("student", item["student"]), ("group", item["group"]), ("amount", item["amount"]), ("status", "تذكير نشط"), ("note", item["month"]))).ToList());
        var formations = store.GetRecords("formations").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Each formation gets a next-cycle row dated two months after Day, priced at the group's
        // current fee.
        changed += DemoDataSeeder.Merge(store, "formations:الدورة التالية", formations.Select((group, index) => R(
            ("code", $"DEMO-FRMNEXT-{index + 1:000}"), ("date", Day.AddMonths(2).ToString("yyyy-MM-dd", Inv)), ("group", Display(group) + " - الدورة التالية"), ("amount", group["fee"]), ("status", "مخططة"), ("note", "تفتح بعد نهاية الدورة الحالية"))).ToList());
        // The state amount sums every formations payment whose group text matches, demo or not,
        // formatted the same way as the rotation balance.
        changed += DemoDataSeeder.Merge(store, "formations:حالة الدورة", formations.Select((group, index) => R(
            ("code", $"DEMO-FRMSTATE-{index + 1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("group", Display(group)), ("amount", store.GetRecords("group-payments:formations").Where(item => item["group"] == Display(group)).Sum(item => N(item["amount"])).ToString("0.##", Inv)), ("status", "جارية"), ("note", "الحصص والحضور والدفعات مفعلة"))).ToList());
        var waiting = store.GetRecords("waiting-list").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // The weekday cycles through four names on index % 4 and the time alternates on index % 2.
        // The room number is index % 7 + 1, so index 8 gets room 2.
        var waitingPrograms = waiting.Select((item, index) => R(
            ("code", $"DEMO-WAITPRG-{index + 1:000}"), ("parentId", item.Id.ToString(Inv)), ("day", new[] { "السبت", "الأحد", "الاثنين", "الثلاثاء" }[index % 4]), ("time", index % 2 == 0 ? "16:00" : "18:00"), ("duration", "2"), ("room", $"القاعة {(index % 7) + 1}"), ("teacher", item["teacher"]), ("status", item["status"]))).ToList();
        changed += DemoDataSeeder.Merge(store, "programmes:waiting-list", waitingPrograms);
        changed += DemoDataSeeder.Merge(store, "waiting-list:أفواج الانتظار", waiting.Select((item, index) => R(
            ("code", $"DEMO-WAITSUM-{index + 1:000}"), ("date", item["date"]), ("student", item["name"]), ("group", item["requested"]), ("amount", item["fee"]), ("status", item["status"]), ("note", "المقاعد الباقية: " + item["remaining"]))).ToList());
        // Only the first four waiting entries by code get a waiting-course row.
        changed += DemoDataSeeder.Merge(store, "waiting-list:الدورات المنتظرة", waiting.Take(4).Select((item, index) => R(
            ("code", $"DEMO-WAITFRM-{index + 1:000}"), ("date", item["date"]), ("group", item["requested"]), ("amount", item["fee"]), ("status", item["status"]), ("note", item["teacher"]))).ToList());
        changed += DemoDataSeeder.Merge(store, "waiting-list:حالة الدورة", waiting.Select((item, index) => R(
            ("code", $"DEMO-WAITSTATE-{index + 1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("student", item["name"]), ("group", item["requested"]), ("amount", item["fee"]), ("status", item["status"]), ("note", "متابعة قائمة الانتظار"))).ToList());

        var salesLines = store.GetRecords("lines:sales").Where(DemoDataSeeder.IsDemo).ToList();
        var invoiceLines = new List<DataRecord>();
        foreach (var document in store.GetRecords("invoices").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).Select((item, i) => (item, i)))
            foreach (var sale in salesLines.Skip(document.i * 2).Take(2))
                invoiceLines.Add(R(
                    ("code", $"DEMO-INVL-{document.i + 1:000}-{invoiceLines.Count % 2 + 1:00}"), ("parentId", document.item.Id.ToString(Inv)), ("articleId", sale["articleId"]), ("article", sale["article"]), ("quantity", sale["quantity"]), ("price", sale["price"]), ("total", sale["total"]), ("status", "معتمد")));
        changed += DemoDataSeeder.Merge(store, "lines:invoices", invoiceLines);
        // Each invoice line is linked to its invoice with its total, and a line whose parentId
        // does not parse gets no link.
        foreach (var line in store.GetRecords("lines:invoices").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(line["parentId"], out long invoiceId)) store.AddRelation(invoiceId, line.Id, "document-line", N(line["total"]), "معتمد");

        // Twelve audit entries. Entry i is stamped at Day plus (8 + i) hours and 5 minutes, and
        // its user comes from Accounts in rotation by index modulo the account count.
        var audit = new[] { ("تسجيل تلميذ", "التسجيلات", "إضافة ملف وربطه بفوج"), ("دفع تلميذ", "الاستقبال", "ترحيل الوصل إلى صندوق التسجيل"), ("تصديق حصة", "الأفواج", "قفل الحصة بعد تثبيت الحضور"), ("اعتماد تحويل", "الصناديق", "تحويل تحصيلات إلى صندوق المالية"), ("دفع أستاذ", "الأساتذة", "صرف مستحقات شهرية"), ("دفع موظف", "الموظفون", "صرف راتب شهر فبراير"), ("شراء مخزون", "المشتريات", "إضافة بنود وربطها بالأصناف"), ("بيع لوازم", "المبيعات", "خصم الكمية وتحصيل المبلغ"), ("إعارة كتاب", "المكتبة", "ربط الكتاب بملف التلميذ"), ("تسجيل حضور", "المراقب الإلكتروني", "استيراد ملف محلي"), ("نسخ احتياطي", "النظام", "فحص دورة النسخ المحلية"), ("مراجعة صلاحيات", "المستخدمون", "تأكيد فصل التسجيل عن المالية") }
            .Select((item, index) => R(
                ("code", $"DEMO-AUD-PORTAL-{index + 1:000}"), ("dateTime", Day.AddHours(8 + index).AddMinutes(5).ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("user", DemoDataSeeder.Accounts[index % DemoDataSeeder.Accounts.Length].User), ("module", item.Item2), ("operation", item.Item1), ("reference", "DEMO-PORTAL"), ("details", item.Item3))).ToList();
        changed += DemoDataSeeder.Merge(store, "audit", audit);
        // The caller receives the total of all Merge results above. Relation calls are not
        // counted.
        return changed;
    }
}
