/*
 * Builds demo records for many portal sub-collections of a DataStore from demo students, teachers,
 * employees, events, room bookings, rotations, groups, waiting-list entries, sale lines and
 * invoices that the store must already hold. Most sections follow one pattern: build a record
 * list, pass it to DemoDataSeeder.Merge, then read the collection's demo records back from the
 * store and link each one to its owner with AddRelation, using an id parsed from one of its
 * fields. The extra-session section adds a further step: it merges the sessions first, looks them
 * up again by code, and only then derives the late records and relations that need their stored
 * ids. The method returns the sum of the values Merge returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Sections run in order because later ones read what earlier ones merged, so moving a block
    /// can leave a lookup empty or make an indexer throw.
    /// </summary>
    private static int SeedPortalDetails(DataStore store)
    {
        // Adds up the integer each Merge call returns and is the method's result.
        int count = 0;
        // Ordering by code fixes each person's position, so Take(n) and the index-based codes such
        // as DEMO-JRN-001 pick the same person on every run.
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var teachers = store.GetRecords("teachers").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var employees = store.GetRecords("employees").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Uses the first twelve students. The date goes back index % 8 days, so index 9 is one day
        // before Day. The kind cycles through three labels by index % 3, and responsible
        // alternates between office and registration.
        var journal = students.Take(12).Select((student, index) => R(
            ("code", $"DEMO-JRN-{index + 1:000}"),
            ("date", Day.AddDays(-(index % 8)).ToString("yyyy-MM-dd", Inv)),
            ("student", Display(student)),
            ("studentId", student.Id.ToString(Inv)),
            ("kind", index % 3 == 0 ? "متابعة تربوية" : index % 3 == 1 ? "ملاحظة إيجابية" : "اتصال بالولي"),
            ("details", index % 3 == 0 ? "تحسن في الحضور والمشاركة خلال هذا الشهر." : "تمت متابعة الملف من مصلحة الاستقبال."),
            ("responsible", index % 2 == 0 ? "office" : "registration"),
            ("status", "متابع"))).ToList();
        count += DemoDataSeeder.Merge(store, "student-journal", journal);
        // Re-reads the collection after merging so record.Id is the stored id. The read includes
        // every demo journal record in the store, not only this batch, and a record whose
        // studentId does not parse as a long gets no relation.
        foreach (var record in store.GetRecords("student-journal").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(record["studentId"], out var studentId)) store.AddRelation(studentId, record.Id, "student-journal", 0M, record["kind"]);
        // One agenda entry per demo event in date order. The reminder field takes one label when
        // the event status equals the scheduled label and the other label otherwise.
        var agenda = store.GetRecords("events").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["date"]).Select((item, index) => R(
            ("code", $"DEMO-AGN-{index + 1:000}"),
            ("date", item["date"]),
            ("time", item["time"]),
            ("title", item["title"]),
            ("place", item["place"]),
            ("reminder", item["status"] == "مبرمج" ? "مفعل" : "منتهي"),
            ("details", item["note"]),
            ("status", item["status"]))).ToList();
        count += DemoDataSeeder.Merge(store, "agenda", agenda);
        // The first five students get exits dated Day minus index days. Indexes 0 to 3 get a 16:00
        // return time and the returned status, and index 4 gets an empty return time and the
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
        // The relation's label is the exit status, so the returned and still-out states can be
        // told apart from the relation alone.
        count += DemoDataSeeder.Merge(store, "student-exits", exits);
        foreach (var record in store.GetRecords("student-exits").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(record["studentId"], out var studentId)) store.AddRelation(studentId, record.Id, "student-exit", 0M, record["status"]);
        // One schedule row per demo booking with an empty date. There is no OrderBy here, so the
        // DEMO-ROOMSCH numbering follows whatever order the store returns bookings in.
        var roomSchedule = store.GetRecords("room-bookings").Where(DemoDataSeeder.IsDemo).Select((booking, index) => R(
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
        count += DemoDataSeeder.Merge(store, "room-schedule", roomSchedule);
        // Each schedule record is linked twice, to its room and to its group. Either link is
        // skipped on its own when its id field does not parse.
        foreach (var record in store.GetRecords("room-schedule").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(record["roomId"], out var roomId)) store.AddRelation(roomId, record.Id, "room-booking", 0M, "محجوزة");
            if (long.TryParse(record["groupId"], out var groupId)) store.AddRelation(groupId, record.Id, "group-room-booking", 0M, "محجوزة");
        }
        // Four fixed condition texts become rules with codes 001 to 004 and order values 1 to 4.
        var rules = (new[] { "المبلغ المدفوع غير قابل للاسترجاع بعد استهلاك الحصة.", "يجب الاحتفاظ بالوصل لإثبات عملية الدفع.", "أي تعديل أو إلغاء مالي يسجل في سجل العمليات والصندوق.", "التحويل بين الأفواج لا يتم إلا بعد اعتماد مصلحة التسجيل." }).Select((text, index) => R(("code", $"DEMO-RULE-REC-{index + 1:000}"), ("title", $"شرط الوصل {index + 1}"), ("condition", text), ("order", (index + 1).ToString(Inv)), ("status", "نعم"))).ToList();
        count += DemoDataSeeder.Merge(store, "internal-rules:شروط الوصل", rules);
        // Amounts rise by 1500 per teacher position, so the third teacher (index 2) gets 21000.
        // Only the last teacher in code order gets the pending status.
        var teacherMonthly = teachers.Select((teacher, index) => R(("code", $"DEMO-TMON-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "دفعة شهر فبراير"), ("amount", (18000 + index * 1500).ToString(Inv)), ("status", index == teachers.Count - 1 ? "معلّق" : "مدفوع"), ("note", "ملخص شهري"))).ToList();
        // The note counts groups across rotations, monthly-groups and formations whose teacher
        // field equals the teacher's display text. That count is not limited to demo records.
        var teacherDetails = teachers.Select((teacher, index) => R(("code", $"DEMO-TDET-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "تفاصيل احتساب"), ("amount", (18000 + index * 1500).ToString(Inv)), ("status", "محسوب"), ("note", $"أفواج نشطة: {new[] { "rotations", "monthly-groups", "formations" }.Sum(key => store.GetRecords(key).Count(group => group["teacher"] == Display(teacher)))}"))).ToList();
        // Mirrors the monthly payments: amount is 0 and only the last teacher gets the
        // pending-dues status.
        var teacherState = teachers.Select((teacher, index) => R(("code", $"DEMO-TSTATE-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "حالة الأستاذ"), ("amount", "0"), ("status", index == teachers.Count - 1 ? "مستحقات معلقة" : "منتظم"), ("note", "الحضور والدفعات والأفواج مترابطة"))).ToList();
        // Only the first three teachers get an expense, dated Day minus index days, with amounts
        // 1000, 1250 and 1500.
        var teacherExpenses = teachers.Take(3).Select((teacher, index) => R(("code", $"DEMO-TEXP-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "تعويض تنقل"), ("amount", (1000 + index * 250).ToString(Inv)), ("status", "مدفوع"), ("note", "مصروف أستاذ معتمد"))).ToList();
        count += DemoDataSeeder.Merge(store, "teachers:الدفعات الشهرية", teacherMonthly);
        count += DemoDataSeeder.Merge(store, "teachers:تفاصيل الدفعات", teacherDetails);
        count += DemoDataSeeder.Merge(store, "teachers:حالة الأستاذ", teacherState);
        count += DemoDataSeeder.Merge(store, "teachers:المصاريف", teacherExpenses);
        // All four teacher sub-collections use the same relation type. Its amount comes from the
        // record's amount field, and its label is the record's status.
        foreach (var key in new[] { "teachers:الدفعات الشهرية", "teachers:تفاصيل الدفعات", "teachers:حالة الأستاذ", "teachers:المصاريف" })
            foreach (var record in store.GetRecords(key).Where(DemoDataSeeder.IsDemo))
                if (long.TryParse(record["parentId"], out var teacherId)) store.AddRelation(teacherId, record.Id, "teachers-detail", N(record["amount"]), record["status"]);
        // Only the employee at index 1 gets the 08:10 arrival note, and all the others get 08:00.
        var employeeDaily = employees.Select((employee, index) => R(("code", $"DEMO-EDAY-{index + 1:000}"), ("parentId", employee.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(employee)), ("type", "ملخص حضور اليوم"), ("amount", "0"), ("status", "حاضر"), ("note", index == 1 ? "دخول 08:10" : "دخول 08:00"))).ToList();
        // Only the employee at index 2 gets the one-justified-absence note.
        var employeeMonthly = employees.Select((employee, index) => R(("code", $"DEMO-EMON-{index + 1:000}"), ("parentId", employee.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("person", Display(employee)), ("type", "ملخص حضور فبراير"), ("amount", "0"), ("status", "منتظم"), ("note", index == 2 ? "غياب مبرر واحد" : "دون غياب"))).ToList();
        count += DemoDataSeeder.Merge(store, "employees:الحضور اليومي", employeeDaily);
        count += DemoDataSeeder.Merge(store, "employees:الحضور الشهري", employeeMonthly);
        foreach (var key in new[] { "employees:الحضور اليومي", "employees:الحضور الشهري" })
            foreach (var record in store.GetRecords(key).Where(DemoDataSeeder.IsDemo))
                if (long.TryParse(record["parentId"], out var employeeId)) store.AddRelation(employeeId, record.Id, "employees-detail", 0M, record["status"]);
        // Code order keeps each rotation's index stable, because the index drives the
        // extra-session codes, dates and student counts below.
        var rotations = store.GetRecords("rotations").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // RotationIndex is the rotation's position and StudentIndex is the student's position inside that rotation.
        // Both feed the codes and dates below.
        var extras = new List<(DataRecord Rotation, DataRecord Student, int RotationIndex, int StudentIndex, string Code, string Date, decimal Fee)>();
        // Even-index rotations take one demo student and odd-index rotations take two, through
        // Take(rotationIndex % 2 + 1). For rotation index 1 and student index 1 the code ends in
        // 002-02, the date is Day minus 3 days, and the fee is 500.
        foreach (var (rotation, rotationIndex) in rotations.Select((item, index) => (item, index)))
            foreach (var (student, studentIndex) in store.GetRelated(rotation.Id, "student-group", "students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).Take(rotationIndex % 2 + 1).Select((item, index) => (item, index)))
                extras.Add((rotation, student, rotationIndex, studentIndex, $"DEMO-ROTEXTRA-{rotationIndex + 1:000}-{studentIndex + 1:00}", Day.AddDays(-(rotationIndex + studentIndex + 1)).ToString("yyyy-MM-dd", Inv), 400 + studentIndex * 100));
        // One extra session per spec. The teacher share is Math.Round(Fee * 0.55), which gives 220
        // for a fee of 400 and 275 for a fee of 500. Fee and amount hold the same value.
        var supplemental = extras.Select(spec => R(
            ("code", spec.Code),
            ("name", "حصة إضافية " + Display(spec.Rotation) + " — " + Display(spec.Student)),
            ("date", spec.Date),
            ("student", Display(spec.Student)),
            ("studentId", spec.Student.Id.ToString(Inv)),
            ("studentCode", spec.Student["code"]),
            ("sourceGroup", Display(spec.Rotation)),
            ("sourceGroupId", spec.Rotation.Id.ToString(Inv)),
            ("teacher", spec.Rotation["teacher"]),
            ("subject", spec.Rotation["module"]),
            ("fee", spec.Fee.ToString(Inv)),
            ("amount", spec.Fee.ToString(Inv)),
            ("teacherFee", Math.Round(spec.Fee * 0.55M).ToString(Inv)),
            ("presence", "حاضر"),
            ("status", "منجزة — في انتظار الدفع"),
            ("note", "الحصة الأصلية التي تُشتق منها قائمة باقي دفع الحصص الإضافية"))).ToList();
        // The sessions must be merged before the lookup below, because the late records need the
        // stored session ids.
        count += DemoDataSeeder.Merge(store, "extra-sessions", supplemental);
        // Indexes the saved demo sessions by code, ignoring case. ToDictionary throws if two
        // stored demo sessions share a code.
        var savedSupplemental = store.GetRecords("extra-sessions").Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"], StringComparer.OrdinalIgnoreCase);
        // The relations are added inside the Select, so they are written when ToList runs. That
        // happens before the late records are merged.
        var supplementalLates = extras.Select(spec =>
        {
            // The dictionary indexer throws if a spec's code did not end up in the store after the
            // merge.
            var session = savedSupplemental[spec.Code];
            // Links the student to the session as a present attendee and the rotation to the
            // session with the spec's fee as an unpaid amount.
            store.AddRelation(spec.Student.Id, session.Id, "student-group", 0M, "حاضر", "حصة إضافية مثبتة");
            store.AddRelation(spec.Rotation.Id, session.Id, "group-extra-session", spec.Fee, "غير مسدد", spec.Date);
            return R(
                ("code", $"DEMO-ROTEXLATE-{spec.RotationIndex + 1:000}-{spec.StudentIndex + 1:00}"),
                ("parentId", spec.Rotation.Id.ToString(Inv)),
                ("groupId", spec.Rotation.Id.ToString(Inv)),
                ("extraSessionId", session.Id.ToString(Inv)),
                ("date", spec.Date),
                ("student", Display(spec.Student)),
                ("studentId", spec.Student.Id.ToString(Inv)),
                ("group", Display(spec.Rotation)),
                ("session", Display(session)),
                ("teacher", session["teacher"]),
                ("tariff", spec.Fee.ToString(Inv)),
                ("paid", "0"),
                ("amount", spec.Fee.ToString(Inv)),
                ("status", "باقي غير مسدد"),
                ("note", "سجل مشتق آلياً من حصة إضافية مثبتة وحضور التلميذ؛ لا يضاف أو يعدل يدوياً"));
        }).ToList();
        // Each late record points back at its rotation through parentId and groupId, and at its
        // session through extraSessionId. Paid is 0, so the amount equals the full tariff.
        count += DemoDataSeeder.Merge(store, "rotations:تأخر الحصص الإضافية", supplementalLates);
        // This Select has no ToList, so the dictionary lookups run whenever Merge enumerates it.
        // The running index yields codes DEMO-LATE-EXT-001 upward across all specs, and the period
        // key is built from the session id.
        count += DemoDataSeeder.Merge(store, "late:extra-sessions", extras.Select((spec, index) =>
        {
            var session = savedSupplemental[spec.Code];
            return R(("code", $"DEMO-LATE-EXT-{index + 1:000}"), ("student", Display(spec.Student)), ("studentId", spec.Student.Id.ToString(Inv)), ("group", Display(session)), ("groupId", session.Id.ToString(Inv)), ("month", spec.Date), ("period", $"EXTRA-{session.Id}"), ("periodLabel", "حصة إضافية " + spec.Date), ("amount", spec.Fee.ToString(Inv)), ("status", "متأخر - في انتظار الدفع"));
        }));
        // Each late record gets two relations, to its group and to its student, both with the
        // parsed amount and the record's status.
        foreach (var record in store.GetRecords("rotations:تأخر الحصص الإضافية").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(record["parentId"], out var groupId)) store.AddRelation(groupId, record.Id, "group-extra-late", N(record["amount"]), record["status"]);
            if (long.TryParse(record["studentId"], out var studentId)) store.AddRelation(studentId, record.Id, "student-extra-late", N(record["amount"]), record["status"]);
        }
        // Each rotation's balance sums the amounts of every late:rotations record whose group text
        // matches, not only demo ones. The "0.##" format drops trailing zeros, so 1500.50 becomes
        // "1500.5".
        count += DemoDataSeeder.Merge(store, "rotations:الرصيد", rotations.Select((group, index) => R(("code", $"DEMO-ROTBAL-{index + 1:000}"), ("parentId", group.Id.ToString(Inv)), ("groupId", group.Id.ToString(Inv)), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("group", Display(group)), ("amount", store.GetRecords("late:rotations").Where(item => item["group"] == Display(group)).Sum(item => N(item["amount"])).ToString("0.##", Inv)), ("status", "محسوب"), ("note", "رصيد التأخر الحالي"))));
        var monthly = store.GetRecords("monthly-groups").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // The first two monthly groups are paired by position with the first two students in code
        // order, each with a fixed exemption amount of 500.
        count += DemoDataSeeder.Merge(store, "monthly-groups:الإعفاءات", monthly.Take(2).Select((group, index) => R(("code", $"DEMO-MONEX-{index + 1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("student", Display(students[index])), ("group", Display(group)), ("amount", "500"), ("status", "إعفاء جزئي معتمد"), ("note", "قرار الإدارة"))));
        // Builds one reminder for each late:monthly-groups record, demo or not. The late record's
        // month goes into the note.
        count += DemoDataSeeder.Merge(store, "monthly-groups:تذكير الدفعات", store.GetRecords("late:monthly-groups").Select((item, index) => R(("code", $"DEMO-MONREM-{index + 1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("student", item["student"]), ("group", item["group"]), ("amount", item["amount"]), ("status", "تذكير نشط"), ("note", item["month"]))));
        var formations = store.GetRecords("formations").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Each formation's next cycle is dated two months after Day and carries over the current
        // fee.
        count += DemoDataSeeder.Merge(store, "formations:الدورة التالية", formations.Select((group, index) => R(("code", $"DEMO-FRMNEXT-{index + 1:000}"), ("date", Day.AddMonths(2).ToString("yyyy-MM-dd", Inv)), ("group", Display(group) + " - الدورة التالية"), ("amount", group["fee"]), ("status", "مخططة"), ("note", "تفتح بعد نهاية الدورة الحالية"))));
        // The state amount totals every formation payment whose group text matches, formatted the
        // same way as the rotation balance.
        count += DemoDataSeeder.Merge(store, "formations:حالة الدورة", formations.Select((group, index) => R(("code", $"DEMO-FRMSTATE-{index + 1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("group", Display(group)), ("amount", store.GetRecords("group-payments:formations").Where(item => item["group"] == Display(group)).Sum(item => N(item["amount"])).ToString("0.##", Inv)), ("status", "جارية"), ("note", "الحصص والحضور والدفعات مفعلة"))));
        var waiting = store.GetRecords("waiting-list").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // The day cycles through four labels by index % 4, the time alternates between 16:00 and
        // 18:00, and the room number is index % 7 + 1. Index 9 gets the second day label, 18:00
        // and room 3.
        var waitingProgrammes = waiting.Select((item, index) => R(("code", $"DEMO-WAITPRG-{index + 1:000}"), ("parentId", item.Id.ToString(Inv)), ("day", new[] { "السبت", "الأحد", "الاثنين", "الثلاثاء" }[index % 4]), ("time", index % 2 == 0 ? "16:00" : "18:00"), ("duration", "2"), ("room", $"القاعة {index % 7 + 1}"), ("teacher", item["teacher"]), ("status", item["status"]))).ToList();
        count += DemoDataSeeder.Merge(store, "programmes:waiting-list", waitingProgrammes);
        // The seat count left is copied as text into the note from the entry's remaining field.
        count += DemoDataSeeder.Merge(store, "waiting-list:أفواج الانتظار", waiting.Select((item, index) => R(("code", $"DEMO-WAITSUM-{index + 1:000}"), ("date", item["date"]), ("student", item["name"]), ("group", item["requested"]), ("amount", item["fee"]), ("status", item["status"]), ("note", "المقاعد الباقية: " + item["remaining"]))));
        // Only the first four waiting-list entries in code order get a waiting-formation record.
        count += DemoDataSeeder.Merge(store, "waiting-list:الدورات المنتظرة", waiting.Take(4).Select((item, index) => R(("code", $"DEMO-WAITFRM-{index + 1:000}"), ("date", item["date"]), ("group", item["requested"]), ("amount", item["fee"]), ("status", item["status"]), ("note", item["teacher"]))));
        count += DemoDataSeeder.Merge(store, "waiting-list:حالة الدورة", waiting.Select((item, index) => R(("code", $"DEMO-WAITSTATE-{index + 1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("student", item["name"]), ("group", item["requested"]), ("amount", item["fee"]), ("status", item["status"]), ("note", "متابعة قائمة الانتظار"))));
        var saleLines = store.GetRecords("lines:sales").Where(DemoDataSeeder.IsDemo).ToList();
        var invoiceLines = new List<DataRecord>();
        // Invoice i takes sale lines 2i and 2i+1. For example, the second invoice takes sale lines 2
        // and 3. An invoice past the end of the sale line list gets no lines.
        foreach (var (invoice, index) in store.GetRecords("invoices").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).Select((item, i) => (item, i)))
            foreach (var saleLine in saleLines.Skip(index * 2).Take(2))
                invoiceLines.Add(R(("code", $"DEMO-INVL-{index + 1:000}-{invoiceLines.Count % 2 + 1:00}"), ("parentId", invoice.Id.ToString(Inv)), ("articleId", saleLine["articleId"]), ("article", saleLine["article"]), ("quantity", saleLine["quantity"]), ("price", saleLine["price"]), ("total", saleLine["total"]), ("status", "معتمد")));
        count += DemoDataSeeder.Merge(store, "lines:invoices", invoiceLines);
        // Each invoice line is linked to its invoice with its total as the relation amount.
        foreach (var record in store.GetRecords("lines:invoices").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(record["parentId"], out var invoiceId)) store.AddRelation(invoiceId, record.Id, "document-line", N(record["total"]), "معتمد");
        // Twelve fixed events are dated Day minus (12 - index) * 8 days, so index 0 is 96 days
        // back and index 11 is 8 days back. The user alternates, with admin on even indexes.
        var audit = new[] { ("تسجيل تلميذ", "التسجيلات", "إضافة ملف وربطه بفوج"), ("دفع تلميذ", "الاستقبال", "ترحيل الوصل إلى صندوق التسجيل"), ("تصديق حصة", "الأفواج", "قفل الحصة بعد تثبيت الحضور"), ("اعتماد تحويل", "الصناديق", "تحويل تحصيلات إلى صندوق المالية"), ("دفع أستاذ", "الأساتذة", "صرف مستحقات شهرية"), ("دفع موظف", "الموظفون", "صرف راتب شهر فبراير"), ("شراء مخزون", "المشتريات", "إضافة بنود وربطها بالأصناف"), ("بيع لوازم", "المبيعات", "خصم الكمية وتحصيل المبلغ"), ("إعارة كتاب", "المكتبة", "ربط الكتاب بملف التلميذ"), ("تسجيل حضور", "المراقب الإلكتروني", "استيراد ملف محلي"), ("نسخ احتياطي", "النظام", "فحص دورة النسخ المحلية"), ("مراجعة صلاحيات", "المستخدمون", "تأكيد فصل التسجيل عن المالية") }.Select((item, index) => R(("code", $"DEMO-AU-{index + 1:000}"), ("date", Day.AddDays(-(12 - index) * 8).ToString("yyyy-MM-dd", Inv)), ("event", item.Item1), ("entity", item.Item2), ("user", index % 2 == 0 ? "admin" : "user"), ("status", "مسجل"), ("note", item.Item3))).ToList();
        count += DemoDataSeeder.Merge(store, "audit", audit);
        // Returns the accumulated Merge total and adds nothing for the AddRelation calls.
        return count;
    }
}
