/*
 * Seeds the mid-year demo data for group payments, people records, reception and communication,
 * and each method returns the sum of the counts that DemoDataSeeder.Merge reports. Every method
 * reads the demo records already in the store, sorted by "code" so that the derived codes are
 * repeatable. It builds new records with R, merges them by module name, and then reads the saved
 * copies back to get their ids before calling AddRelation. SeedSecondaryLearningPayments needs
 * groups, students and "student-group" links to exist already. SeedReceptionAndCommunication reads
 * "rotations" and "late:rotations", so those must be seeded first.
 */
namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    private static int SeedSecondaryLearningPayments(DataStore store)
    {
        int created = 0;
        // Each spec is (module, code prefix, divisor). The divisor turns a group's fee into a
        // per-payment amount, so a formation fee is split in two.
        var specs = new[]
        {
            ("monthly-groups", "MON", 1m),
            ("formations", "FRM", 2m),
            ("extra-sessions", "EXT", 1m)
        };
        var studentPayments = new List<DataRecord>();
        foreach (var spec in specs)
        {
            var batch = new List<DataRecord>();
            var groups = store.GetRecords(spec.Item1).Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                foreach (var student in store.GetRelated(groups[groupIndex].Id, "student-group", "students")
                    .Where(DemoDataSeeder.IsDemo))
                {
                    // The sequence is the batch size, so numbering runs on across all groups of
                    // one module instead of restarting per group. It gives the 1-based number
                    // shared by the GPAY, PAY and REC codes.
                    int sequence = batch.Count;
                    // The code uses "fee", falls back to "amount" and then to 1200, divides by the
                    // spec divisor and never goes below 500. For example, a formation with fee
                    // 1800 gives 900, and one with fee 800 gives 400, which is raised to 500.
                    decimal amount = Math.Max(500m, N(Value(groups[groupIndex], "fee", Value(groups[groupIndex], "amount", "1200"))) / spec.Item3);
                    batch.Add(R(
                        ("code", $"DEMO-{spec.Item2}GPAY-{sequence + 1:000}"),
                        ("parentId", groups[groupIndex].Id.ToString(Inv)),
                        ("studentId", student.Id.ToString(Inv)),
                        ("date", Day.AddDays(-4 - sequence % 12).ToString("yyyy-MM-dd", Inv)),
                        ("student", Display(student)),
                        ("group", Display(groups[groupIndex])),
                        ("amount", amount.ToString("0.##", Inv)),
                        ("receipt", $"{spec.Item2}-REC-{sequence + 1:000}"),
                        ("period", "2026-02"),
                        ("status", "مدفوع")));
                    // Each group payment gets a twin student-payment record that copies its date,
                    // names and receipt, so both modules show the same transaction.
                    studentPayments.Add(R(
                        ("code", $"DEMO-{spec.Item2}PAY-{sequence + 1:000}"),
                        ("date", batch[^1]["date"]),
                        ("student", batch[^1]["student"]),
                        ("studentId", student.Id.ToString(Inv)),
                        ("group", batch[^1]["group"]),
                        ("groupId", groups[groupIndex].Id.ToString(Inv)),
                        ("kind", spec.Item1 == "extra-sessions" ? "حصة إضافية" : "دفع فوج/دورة"),
                        ("amount", amount.ToString("0.##", Inv)),
                        ("method", "نقداً"),
                        ("receipt", batch[^1]["receipt"]),
                        ("period", "2026-02"),
                        ("status", "مدفوع"),
                        ("originModule", "group-payments:" + spec.Item1),
                        ("collectedBy", "بلقاسمي نبيل"),
                        ("collectorName", "بلقاسمي نبيل"),
                        ("collectorUser", "registration")));
                }
            }
            created += DemoDataSeeder.Merge(store, "group-payments:" + spec.Item1, batch);
        }
        // All student payments from the three modules are merged in one call after the per-module
        // merges.
        created += DemoDataSeeder.Merge(store, "student-payments", studentPayments);
        // Saved student payments are keyed by code to get their stored ids. ToDictionary throws if
        // two demo records share a code.
        var canonical = store.GetRecords("student-payments")
            .Where(DemoDataSeeder.IsDemo)
            .ToDictionary(item => item["code"]);
        foreach (var spec in specs)
        {
            // The saved group payments are re-read with this module's GPAY prefix and ordered by
            // code. Position N in that list is matched to the student payment numbered N+1.
            var records = store.GetRecords("group-payments:" + spec.Item1)
                .Where(DemoDataSeeder.IsDemo)
                .Where(item => (item["code"] ?? "").StartsWith($"DEMO-{spec.Item2}GPAY-", StringComparison.Ordinal))
                .OrderBy(item => item["code"])
                .Select((item, index) => (item, index))
                .ToList();
            foreach (var row in records)
            {
                var source = row.item;
                int sequence = row.index;
                // The indexer throws if no saved student payment carries the matching PAY code.
                var studentPayment = canonical[$"DEMO-{spec.Item2}PAY-{sequence + 1:000}"];
                decimal amount = N(studentPayment["amount"]);
                // A group payment whose parentId does not parse gets no group links, but it still
                // gets the ledger link below.
                if (long.TryParse(source["parentId"], out var groupId))
                {
                    store.AddRelation(groupId, source.Id, "group-payment", amount, "مدفوع", "2026-02");
                    store.AddRelation(groupId, studentPayment.Id, "group-payment", amount, "مدفوع", "2026-02");
                }
                if (long.TryParse(source["studentId"], out var studentId))
                { store.AddRelation(studentId, studentPayment.Id, "student-payment", amount, "مدفوع", "2026-02"); }
                // The ledger relation joins the two twin records directly, and it is the only one
                // with an empty period.
                store.AddRelation(source.Id, studentPayment.Id, "group-payment-ledger", amount, "مدفوع", "");
            }
        }
        // The payments are passed as their saved copies from the canonical map, not as the unsaved
        // batch objects, so they carry ids.
        LinkPaymentsToCash(store, studentPayments.Select(item => canonical[item["code"]]).ToList());
        var monthly = store.GetRecords("monthly-groups").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var formations = store.GetRecords("formations").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Every fifth monthly group (index 0, 5, 10…) is marked late. The code keeps the group's
        // index, so the numbers have gaps: DEMO-LATE-MON-001, -006, -011.
        var lateMonthly = monthly.Select((item, index) => index % 5 == 0
            ? R(("code", $"DEMO-LATE-MON-{index + 1:000}"), ("date", Day.AddDays(-20).ToString("yyyy-MM-dd", Inv)), ("groupCode", item["code"]), ("group", item["name"]), ("teacher", item["teacher"]), ("status", "متأخر"), ("revenue", item["revenue"]), ("charges", item["charges"]))
            : null).OfType<DataRecord>().ToList();
        // Every fourth formation is marked late, with price, expenses and profit copied into the
        // revenue, charges and profit fields.
        var lateFormations = formations.Select((item, index) => index % 4 == 0
            ? R(("code", $"DEMO-LATE-FRM-{index + 1:000}"), ("date", Day.AddDays(-18).ToString("yyyy-MM-dd", Inv)), ("groupCode", item["code"]), ("formation", item["name"]), ("teacher", item["teacher"]), ("status", "متأخرة"), ("revenue", item["price"]), ("charges", item["expenses"]), ("profit", item["profit"])) : null).OfType<DataRecord>().ToList();
        created += DemoDataSeeder.Merge(store, "late:monthly-groups", lateMonthly); created += DemoDataSeeder.Merge(store, "late:formations", lateFormations);
        return created;
    }
    private static int SeedPeopleOperations(DataStore store)
    {
        int created = 0;
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var teachers = store.GetRecords("teachers").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var employees = store.GetRecords("employees").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Only the first 40 students by code get an insurance record: it starts five months before
        // Day and expires seven months after it.
        var insurances = students.Take(40).Select((student, index) => R(("code", $"DEMO-INS-{index + 1:000}"), ("parentId", student.Id.ToString(Inv)), ("date", Day.AddMonths(-5).ToString("yyyy-MM-dd", Inv)), ("student", Display(student)), ("expiry", Day.AddMonths(7).ToString("yyyy-MM-dd", Inv)), ("status", "ساري"))).ToList();
        created += DemoDataSeeder.Merge(store, "student-insurance", insurances);
        // The saved records are read back to obtain their ids.
        var savedInsurance = store.GetRecords("student-insurance").Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        // This uses the same first-40 order as the insurance list, so index i maps to code
        // DEMO-INS-(i+1).
        foreach (var (student, index) in students.Take(40).Select((item, i) => (item, i)))
        {
            var insurance = savedInsurance[$"DEMO-INS-{index + 1:000}"];
            // The student record gets the expiry date in its "insurance" field as well as a
            // zero-amount relation to the saved insurance.
            student["insurance"] = insurance["expiry"]; store.AddRelation(student.Id, insurance.Id, "student-insurance", 0m, "ساري", "");
        }
        // The student list is written back so that the edited insurance fields are stored.
        store.SetRecords("students", students);
        // The first four teachers get extra-session payments of 2800, 3200, 3600 and 4000, dated
        // one day apart going back from Day.
        var extraPayments = teachers.Take(4).Select((teacher, index) => R(("code", $"DEMO-TEX-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "حصص إضافية"), ("amount", (2800 + index * 400).ToString(Inv)), ("status", "مدفوع"))).ToList();
        created += DemoDataSeeder.Merge(store, "teachers:دفعات إضافية", extraPayments);
        foreach (var payment in extraPayments)
        {
            var saved = FindCode(store, "teachers:دفعات إضافية", payment["code"]);
            // First throws if the saved parentId matches none of the demo teachers.
            var teacher = teachers.First(item => item.Id.ToString(Inv) == saved["parentId"]);
            store.AddRelation(teacher.Id, saved.Id, "teachers-detail", N(saved["amount"]), "مدفوع", "حصص إضافية");
        }
        // The first ten students get archived documents, alternating between the two types by even
        // and odd index.
        var documents = students.Take(10).Select((student, index) => R(("code", $"DEMO-STDOC-{index + 1:000}"), ("parentId", student.Id.ToString(Inv)), ("date", Day.AddMonths(-4).AddDays(index).ToString("yyyy-MM-dd", Inv)), ("student", Display(student)), ("type", index % 2 == 0 ? "نسخة شهادة مدرسية" : "ترخيص ولي"), ("details", "وثيقة محلية ضمن ملف التلميذ"), ("status", "مؤرشف"))).ToList();
        created += DemoDataSeeder.Merge(store, "student-archive", documents);
        // Each document is mirrored into the general archive, and "reference" points back to its
        // student-archive code.
        created += DemoDataSeeder.Merge(store, "archive", documents.Select((item, index) => R(("code", $"DEMO-ARC-{index + 1:000}"), ("date", item["date"]), ("student", item["student"]), ("type", item["type"]), ("reference", item["code"]), ("note", item["details"]))));
        var attendance = new List<DataRecord>();
        foreach (var (employee, eIndex) in employees.Select((item, i) => (item, i)))
        {
            // The loop covers the 20 days ending at Day and skips Fridays, so each employee gets
            // fewer than 20 rows. The code keeps the day offset, so it has gaps where Fridays
            // fall.
            foreach (int day in Enumerable.Range(0, 20))
            {
                var date = Day.AddDays(-day); if (date.DayOfWeek == DayOfWeek.Friday) { continue; }
                // Only the third employee on day offset 7 is marked as a justified absence, and
                // only when that date is not a Friday. Every sixth offset records a 08:10 entry
                // instead of 08:00.
                attendance.Add(R(("code", $"DEMO-EATT-{eIndex + 1:000}-{day + 1:00}"), ("parentId", employee.Id.ToString(Inv)), ("date", date.ToString("yyyy-MM-dd", Inv)), ("person", Display(employee)), ("type", "حضور يومي"), ("status", day == 7 && eIndex == 2 ? "غياب مبرر" : "حاضر"), ("note", day % 6 == 0 ? "دخول 08:10" : "دخول 08:00")));
            }
        }
        created += DemoDataSeeder.Merge(store, "employees:الحضور", attendance);
        return created;
    }
    private static int SeedReceptionAndCommunication(DataStore store)
    {
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var groups = store.GetRecords("rotations").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // There are 24 reception visits that cycle through the students. An empty demo student
        // list makes the modulo throw.
        var reception = Enumerable.Range(0, 24).Select(index =>
        {
            var student = students[index % students.Count]; var group = Group(groups, index);
            return R(("studentId", student.Id.ToString(Inv)), ("student", Display(student)), ("code", $"DEMO-REC-{index + 1:000}"),
                ("date", Day.AddDays(index % 7 - 2).ToString("yyyy-MM-dd", Inv)), ("time", $"{8 + index % 6:00}:30"),
                ("visitor", Display(student)), ("reason", new[] { "تسديد", "رسالة إبعاد", "تأمين", "سؤال بيداغوجي", "هاتف", "تعديل ولي" }[index % 6]),
                ("group", group["name"]), ("employee", "موظف استقبال"), ("status", new[] { "جديد", "تمت المعالجة", "قيد المتابعة" }[index % 3]), ("note", "زيارة تجريبية"));
        }).ToList();
        int created = DemoDataSeeder.Merge(store, "reception", reception);
        // Saved reception records are keyed by code to get ids, then each one is linked to its
        // student with the visit status.
        foreach (var item in store.GetRecords("reception").Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]).Values)
        { if (long.TryParse(item["studentId"], out var studentId)) { store.AddRelation(studentId, item.Id, "student-reception", 0m, item["status"], ""); } }
        // Each event is (title, day offset, time, place, responsible). A negative offset marks the
        // event done and any other offset marks it scheduled.
        var events = new[] { ("اجتماع أولياء تلاميذ الرابعة متوسط", -4, "17:00", "قاعة الاجتماعات", "المدير العام"),
            ("اختبار تجريبي لشهادة التعليم المتوسط", 3, "09:00", "القاعات 1-4", "مسؤول البيداغوجيا"),
            ("جرد شهري للمخزون", 6, "15:00", "مخزن اللوازم", "مسؤولة المالية"),
            ("تكوين داخلي للأساتذة", 10, "10:00", "القاعة 7", "المدير الإداري"),
            ("حملة تجديد ملفات التأمين", 14, "08:30", "الاستقبال", "مسؤول التسجيل"),
            ("مجلس التنسيق البيداغوجي", -12, "18:00", "قاعة الاجتماعات", "المدير العام") }
        .Select((item, index) => R(("code", $"DEMO-EVT-{index+1:000}"), ("title", item.Item1), ("date", Day.AddDays(item.Item2).ToString("yyyy-MM-dd", Inv)), ("time", item.Item3), ("place", item.Item4), ("responsible", item.Item5), ("status", item.Item2 < 0 ? "منجز" : "مبرمج"), ("note", "حدث مدرسي تجريبي")));
        created += DemoDataSeeder.Merge(store, "events", events);
        // Up to six late rotation payments become notifications. The first two are high priority
        // and only the first is already read, and each keeps its source module and code.
        var notifications = store.GetRecords("late:rotations").Where(DemoDataSeeder.IsDemo).Take(6).Select((item, index) => R(("code", $"DEMO-NOT-PAY-{index+1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("type", "تأخر دفع"), ("message", "متابعة دفع " + item["student"] + " في " + item["group"]), ("priority", index < 2 ? "عالية" : "متوسطة"), ("status", index == 0 ? "مقروء" : "جديد"), ("sourceModule", "late:rotations"), ("sourceCode", item["code"]))).ToList();
        // Three fixed notifications are added for stock, teacher dues and an upcoming event; they
        // have no source module or code.
        notifications.Add(R(("code", "DEMO-NOT-STOCK-001"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("type", "مخزون"), ("message", "أوراق A4 اقتربت من الحد الأدنى"), ("priority", "متوسطة"), ("status", "جديد")));
        notifications.Add(R(("code", "DEMO-NOT-TEACH-001"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("type", "مستحقات"), ("message", "دفعة أستاذ معلقة وتحتاج اعتماد المالية"), ("priority", "عالية"), ("status", "جديد")));
        notifications.Add(R(("code", "DEMO-NOT-EVENT-001"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("type", "حدث"), ("message", "اختبار تجريبي مبرمج خلال ثلاثة أيام"), ("priority", "عادية"), ("status", "مقروء")));
        created += DemoDataSeeder.Merge(store, "notifications", notifications);
        // The first ten students' parents get SMS records. Phone suffixes run from 40 to 49, and
        // indices 0, 4 and 8 stay pending.
        var sms = students.Take(10).Select((student, index) => R(("code", $"DEMO-SMS-{index+1:000}"), ("date", Day.AddDays(index % 5).ToString("yyyy-MM-dd", Inv)), ("parentId", student.Id.ToString(Inv)), ("student", Display(student)), ("recipient", "ولي تلميذ رقم " + (index + 1)), ("target", "ولي"), ("phone", "0551000" + (40 + index).ToString("00")), ("message", index % 2 == 0 ? "دعوة اجتماع أولياء" : "تذكير بآخر أجل للدفع"), ("status", index % 4 == 0 ? "في الانتظار" : "تم الإرسال"))).ToList();
        created += DemoDataSeeder.Merge(store, "sms", sms);
        return created;
    }
}
