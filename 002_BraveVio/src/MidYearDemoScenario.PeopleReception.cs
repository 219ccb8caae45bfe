/*
 * Seeds linked demo records into a DataStore in three steps: student payments for groups, people
 * operations (insurance, teacher extras, archive documents, employee attendance), and reception,
 * events, notifications and SMS. Each step builds records with R, hands them to
 * DemoDataSeeder.Merge, and returns the sum of what those Merge calls return. Where relations are
 * needed, the code reads the records back from the store after merging and matches them by code to
 * get their stored Ids. AddRelation then always uses those stored Ids, not the freshly built
 * records. Dates are offsets from Day, written as yyyy-MM-dd with Inv.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Builds one group receipt and one matching student payment per demo student in each demo
    /// group of three modules. It merges both, then links groups, students, receipts and payments,
    /// and finally adds one late receipt per monthly group and per formation.
    /// </summary>
    private static int SeedSecondaryLearningPayments(DataStore store)
    {
        int merged = 0;
        var studentPayments = new List<DataRecord>();
        // Factor divides the group's price, so a formation student is charged half the group
        // amount, while monthly groups and extra sessions are charged the full amount.
        var groupSets = new (string Module, string Prefix, decimal Factor)[] {
            ("monthly-groups", "MON", 1m), ("formations", "FRM", 2m), ("extra-sessions", "EXT", 1m)
        };
        foreach (var spec in groupSets)
        {
            var receipts = new List<DataRecord>();
            foreach (var group in store.GetRecords(spec.Module).Where(DemoDataSeeder.IsDemo).OrderBy(x => x["code"]).ToList())
            foreach (var student in store.GetRelated(group.Id, "student-group", "students").Where(DemoDataSeeder.IsDemo))
            {
                // The nested Value calls give amount, then 1200, as fallbacks for fee. A formation
                // priced 2800 gives 2800 / 2 = 1400. A parsed price of 800 with factor 2 gives
                // 400, which Math.Max raises to 500.
                decimal amount = Math.Max(500m, N(Value(group, "fee", Value(group, "amount", "1200"))) / spec.Factor);
                // receipts is rebuilt for each module, so dates restart per module and cycle over
                // 12 days: count 0 gives Day-4, count 11 gives Day-15, and count 12 goes back to
                // Day-4.
                string date = (Day.AddDays(-(4 + receipts.Count % 12))).ToString("yyyy-MM-dd", Inv);
                string receiptNumber = $"{spec.Prefix}-REC-{receipts.Count + 1:000}";
                receipts.Add(R(("code", $"DEMO-{spec.Prefix}GPAY-{receipts.Count + 1:000}"), ("parentId", group.Id.ToString(Inv)), ("studentId", student.Id.ToString(Inv)), ("date", date), ("student", Display(student)), ("group", Display(group)), ("amount", amount.ToString("0.##", Inv)), ("receipt", receiptNumber), ("period", "2026-02"), ("status", "مدفوع")));
                // This runs after receipts.Add, so receipts.Count already equals the receipt's
                // number here. GPAY-005 and PAY-005 therefore describe the same student and group.
                studentPayments.Add(R(("code", $"DEMO-{spec.Prefix}PAY-{receipts.Count:000}"), ("date", date), ("student", Display(student)), ("studentId", student.Id.ToString(Inv)), ("group", Display(group)), ("groupId", group.Id.ToString(Inv)), ("kind", spec.Module == "extra-sessions" ? "حصة إضافية" : "دفع فوج/دورة"), ("amount", amount.ToString("0.##", Inv)), ("method", "نقداً"), ("receipt", receiptNumber), ("period", "2026-02"), ("status", "مدفوع"), ("originModule", "group-payments:" + spec.Module), ("collectedBy", "سالمي كريم"), ("collectorName", "سالمي كريم"), ("collectorUser", "registration")));
            }
            merged += DemoDataSeeder.Merge(store, "group-payments:" + spec.Module, receipts);
        }
        merged += DemoDataSeeder.Merge(store, "student-payments", studentPayments);
        // ToDictionary throws if two demo student payments share a code. The stored records are
        // used because their Ids are what the relations below need.
        var canonical = store.GetRecords("student-payments").Where(DemoDataSeeder.IsDemo).ToDictionary(x => x["code"]);
        foreach (var spec in groupSets)
        foreach (var (receipt, index) in store.GetRecords("group-payments:" + spec.Module).Where(DemoDataSeeder.IsDemo).Where(x => x["code"].StartsWith($"DEMO-{spec.Prefix}GPAY-", StringComparison.Ordinal)).OrderBy(x => x["receipt"]).ToList().Select((x, i) => (x, i)))
        {
            // Stored receipts are sorted by their zero-padded receipt number, so position i pairs
            // with payment code i+1. A stored receipt with no matching PAY code makes this lookup
            // throw.
            var studentPayment = canonical[$"DEMO-{spec.Prefix}PAY-{index + 1:000}"];
            decimal amountValue = N(studentPayment["amount"]);
            // The group is linked to both the receipt and the payment, and the amount comes from
            // the stored payment rather than the value computed above. If parentId or studentId
            // fails to parse, those links are skipped, but the ledger link on the next lines is
            // still added.
            if (long.TryParse(receipt["parentId"], out long groupId)) { store.AddRelation(groupId, receipt.Id, "group-payment", amountValue, "مدفوع", "2026-02"); store.AddRelation(groupId, studentPayment.Id, "group-payment", amountValue, "مدفوع", "2026-02"); }
            if (long.TryParse(receipt["studentId"], out long studentId)) store.AddRelation(studentId, studentPayment.Id, "student-payment", amountValue, "مدفوع", "2026-02");
            store.AddRelation(receipt.Id, studentPayment.Id, "group-payment-ledger", amountValue, "مدفوع", "");
        }
        // Passes the stored version of each payment built in this run, looked up by code, so cash
        // links get persisted Ids.
        LinkPaymentsToCash(store, studentPayments.Select(value => canonical[value["code"]]).ToList());
        var monthly = store.GetRecords("monthly-groups").Where(DemoDataSeeder.IsDemo).OrderBy(x => x["code"]).ToList();
        var formations = store.GetRecords("formations").Where(DemoDataSeeder.IsDemo).OrderBy(x => x["code"]).ToList();
        // There is one late receipt per group, dated Day+20 onward for monthly groups and Day+24
        // onward for formations, with fee or 1200 and amount or 2800 as fallbacks.
        var monthlyReceipts = monthly.Select((g, i) => R(("code", $"DEMO-MON-{i + 1:000}"), ("parentId", g.Id.ToString(Inv)), ("date", Day.AddDays(20 + i).ToString("yyyy-MM-dd", Inv)), ("group", Display(g)), ("amount", Value(g, "fee", "1200")), ("receipt", $"MON-REC-{i + 1:000}"), ("period", "2026-02"), ("status", "مدفوع"))).ToList();
        var formationReceipts = formations.Select((g, i) => R(("code", $"DEMO-FRM-{i + 1:000}"), ("parentId", g.Id.ToString(Inv)), ("date", Day.AddDays(24 + i).ToString("yyyy-MM-dd", Inv)), ("group", Display(g)), ("amount", Value(g, "amount", "2800")), ("receipt", $"FRM-REC-{i + 1:000}"), ("period", "قسط 1"), ("status", "مدفوع"))).ToList();
        merged += DemoDataSeeder.Merge(store, "late:monthly-groups", monthlyReceipts);
        merged += DemoDataSeeder.Merge(store, "late:formations", formationReceipts);
        return merged;
    }

    /// <summary>
    /// Adds insurance for up to 40 demo students, extra payments for up to 4 teachers, archive
    /// documents for up to 10 students, and weekday attendance for every demo employee.
    /// </summary>
    private static int SeedPeopleOperations(DataStore store)
    {
        int merged = 0;
        var allStudents = store.GetRecords("students");
        var students = allStudents.Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var teachers = store.GetRecords("teachers").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var employees = store.GetRecords("employees").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var insurance = students.Take(40).Select((student, index) => R(("code", $"DEMO-INS-{index + 1:000}"), ("parentId", student.Id.ToString(Inv)), ("date", Day.AddMonths(-5).ToString("yyyy-MM-dd", Inv)), ("student", Display(student)), ("expiry", Day.AddMonths(7).ToString("yyyy-MM-dd", Inv)), ("status", "ساري"))).ToList();
        merged += DemoDataSeeder.Merge(store, "student-insurance", insurance);
        // The records are read back after merging so that each student can be related to the
        // stored insurance record's Id and expiry.
        var insuranceLookup = store.GetRecords("student-insurance").Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        foreach (var studentWithIndex in students.Take(40).Select((item, i) => (item, i)))
        {
            var student = studentWithIndex.item;
            var record = insuranceLookup[$"DEMO-INS-{studentWithIndex.i + 1:000}"];
            student["insurance"] = record["expiry"];
            store.AddRelation(student.Id, record.Id, "student-insurance", 0m, "ساري", "");
        }
        // Writes back the students whose insurance field was set above, with the users' own.
        store.SetRecords("students", allStudents);
        // Amounts rise by 400 per teacher: 2800, 3200, 3600 and 4000. Dates step back one day
        // each, from Day.
        var teacherExtras = teachers.Take(4).Select((teacher, index) => R(("code", $"DEMO-TEX-{index + 1:000}"), ("parentId", teacher.Id.ToString(Inv)), ("date", Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)), ("person", Display(teacher)), ("type", "حصص إضافية"), ("amount", (2800 + index * 400).ToString(Inv)), ("status", "مدفوع"))).ToList();
        merged += DemoDataSeeder.Merge(store, "teachers:دفعات إضافية", teacherExtras);
        foreach (var receipt in teacherExtras)
        {
            var saved = FindCode(store, "teachers:دفعات إضافية", receipt["code"]);
            // First throws unless the saved record's parentId matches one of the demo teachers
            // loaded above.
            var teacher = teachers.First(item => item.Id.ToString(Inv) == saved["parentId"]);
            store.AddRelation(teacher.Id, saved.Id, "teachers-detail", N(saved["amount"]), "مدفوع", "حصص إضافية");
        }
        var archiveDocs = students.Take(10).Select((student, index) => R(("code", $"DEMO-STDOC-{index + 1:000}"), ("parentId", student.Id.ToString(Inv)), ("date", Day.AddMonths(-4).AddDays(index).ToString("yyyy-MM-dd", Inv)), ("student", Display(student)), ("type", index % 2 == 0 ? "نسخة شهادة مدرسية" : "ترخيص ولي"), ("details", "وثيقة محلية ضمن ملف التلميذ"), ("status", "مؤرشف"))).ToList();
        merged += DemoDataSeeder.Merge(store, "student-archive", archiveDocs);
        // Each archive entry mirrors the student-archive document at the same index and keeps its
        // code as reference. Even indexes are school certificates and odd indexes are guardian
        // permits.
        merged += DemoDataSeeder.Merge(store, "archive", archiveDocs.Select((item, index) => R(("code", $"DEMO-ARC-{index + 1:000}"), ("date", item["date"]), ("student", item["student"]), ("type", item["type"]), ("reference", item["code"]), ("note", item["details"]))));
        var attendance = new List<DataRecord>();
        foreach (var employeeWithIndex in employees.Select((i, index) => (i, index))) { var employee = employeeWithIndex.i; int employeeIndex = employeeWithIndex.index;
            // Offsets 0–19 cover twenty days back from Day, with Fridays skipped. The code keeps
            // offset+1, so skipped Fridays leave gaps in each employee's numbering.
            foreach (int offset in Enumerable.Range(0, 20)) { var date = Day.AddDays(-offset); if (date.DayOfWeek == DayOfWeek.Friday) continue;
                // Only the third employee (index 2) gets an excused absence, at offset 7. Offsets
                // 0, 6, 12 and 18 record an 08:10 arrival.
                attendance.Add(R(("code", $"DEMO-EATT-{employeeIndex + 1:000}-{offset + 1:00}"), ("parentId", employee.Id.ToString(Inv)), ("date", date.ToString("yyyy-MM-dd", Inv)), ("person", Display(employee)), ("type", "حضور يومي"), ("status", offset == 7 && employeeIndex == 2 ? "غياب مبرر" : "حاضر"), ("note", offset % 6 == 0 ? "دخول 08:10" : "دخول 08:00"))); } }
        merged += DemoDataSeeder.Merge(store, "employees:الحضور", attendance);
        return merged;
    }
    /// <summary>
    /// Seeds 24 reception visits, six events, payment and fixed notifications, and ten SMS
    /// messages, and relates each stored reception record to its student.
    /// </summary>
    private static int SeedReceptionAndCommunication(DataStore store)
    {
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(x => x["code"]).ToList();
        var groups = store.GetRecords("rotations").Where(DemoDataSeeder.IsDemo).OrderBy(x => x["code"]).ToList();
        // students and groups are reused by modulo, so both lists must be non-empty or the modulo
        // throws. Dates run from Day-40 (index 0) to Day+6 (index 23). Times cycle 08:30–14:30,
        // and indexes 0, 10 and 20 need follow-up.
        var reception = Enumerable.Range(0, 24).Select(index => { var student = students[index % students.Count]; var group = groups[index % groups.Count]; return R(("code", $"DEMO-REC-{index+1:000}"), ("date", Day.AddDays(-40 + index * 2).ToString("yyyy-MM-dd", Inv)), ("time", $"{8 + index % 7:00}:30"), ("visitor", Display(student) + " / " + student["parent"]), ("phone", student["parentPhone"]), ("studentId", student.Id.ToString(Inv)), ("group", Display(group)), ("answer", new[] { "معلومات التسجيل", "ملف التلميذ", "برنامج الفوج", "تسوية مالية", "شهادة/وثيقة", "شكوى" }[index % 6]), ("status", index % 10 == 0 ? "بحاجة متابعة" : "مكتمل"), ("agent", new[] { "سالمي كريم", "زروقي ليلى", "حداد يوسف" }[index % 3]), ("note", "متابعة استقبال تجريبية")); }).ToList();
        int merged = DemoDataSeeder.Merge(store, "reception", reception);
        var receptionLookup = store.GetRecords("reception").Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        // This loops over every stored demo reception record, not only this run's list. The
        // relation's status is copied from each record.
        foreach (var item in receptionLookup.Values)
        {
            if (!long.TryParse(item["studentId"], out long studentId)) continue;
            store.AddRelation(studentId, item.Id, "student-reception", 0m, item["status"], "");
        }
        var events = new[] {
            ("اجتماع أولياء تلاميذ الرابعة متوسط", -4, "17:00", "قاعة الاجتماعات", "المدير العام"),
            ("اختبار تجريبي لشهادة التعليم المتوسط", 3, "09:00", "القاعات 1-4", "مسؤول البيداغوجيا"),
            ("جرد شهري للمخزون", 6, "15:00", "مخزن اللوازم", "مسؤولة المالية"),
            ("تكوين داخلي للأساتذة", 10, "10:00", "القاعة 7", "المدير الإداري"),
            ("حملة تجديد ملفات التأمين", 14, "08:30", "الاستقبال", "مسؤول التسجيل"),
            ("مجلس التنسيق البيداغوجي", -12, "18:00", "قاعة الاجتماعات", "المدير العام")
        }.Select((item, index) => R(("code", $"DEMO-EVT-{index+1:000}"), ("title", item.Item1), ("date", Day.AddDays(item.Item2).ToString("yyyy-MM-dd", Inv)), ("time", item.Item3), ("place", item.Item4), ("responsible", item.Item5), ("status", item.Item2 < 0 ? "منجز" : "مبرمج"), ("note", "حدث مدرسي تجريبي"))).ToList();
        merged += DemoDataSeeder.Merge(store, "events", events);
        // At most six late rotation payments become notifications. The first two have high
        // priority, only the first is marked read, and each keeps its source code.
        var notifications = store.GetRecords("late:rotations").Where(DemoDataSeeder.IsDemo).Take(6).Select((item, index) => R(("code", $"DEMO-NOT-PAY-{index+1:000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("type", "تأخر دفع"), ("message", "متابعة دفع " + item["student"] + " في " + item["group"]), ("priority", index < 2 ? "عالية" : "متوسطة"), ("status", index == 0 ? "مقروء" : "جديد"), ("sourceModule", "late:rotations"), ("sourceCode", item["code"]))).ToList();
        notifications.Add(R(("code", "DEMO-NOT-STOCK-001"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("type", "مخزون"), ("message", "أوراق A4 اقتربت من الحد الأدنى"), ("priority", "متوسطة"), ("status", "جديد")));
        notifications.Add(R(("code", "DEMO-NOT-TEACH-001"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("type", "مستحقات"), ("message", "دفعة أستاذ معلقة وتحتاج اعتماد المالية"), ("priority", "عالية"), ("status", "جديد")));
        notifications.Add(R(("code", "DEMO-NOT-EVENT-001"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("type", "حدث"), ("message", "اختبار تجريبي مبرمج خلال ثلاثة أيام"), ("priority", "عادية"), ("status", "مقروء")));
        merged += DemoDataSeeder.Merge(store, "notifications", notifications);
        // The recipient falls back to a fixed number when parentPhone is missing or equals the
        // compared sentinel. Subject and source alternate by index parity, and every third message
        // (index 0, 3, 6, 9) stays new.
        var sms = students.Take(10).Select((student, index) => R(("code", $"DEMO-SMS-{index+1:000}"), ("date", Day.AddDays(-8 + index).ToString("yyyy-MM-dd", Inv)), ("recipient", student.TryGetValue("parentPhone", out var phone) && phone != "0000000000" ? phone : "0770000000"), ("subject", index % 2 == 0 ? "موعد اختبار" : "تذكير دفع"), ("message", "تذكير تجريبي من الياسمين للتلميذ " + Display(student)), ("status", index % 3 == 0 ? "جديد" : "مرسل"), ("error", ""), ("source", index % 2 == 0 ? "late:monthly-groups" : "late:rotations"), ("note", "رسالة اختبارية"))).ToList();
        merged += DemoDataSeeder.Merge(store, "sms", sms);
        return merged;
    }
}
