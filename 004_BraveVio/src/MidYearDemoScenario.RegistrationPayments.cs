/*
 * Seeds the demo scenario's payment history. Each demo registration is marked paid and gets a
 * matching registration-fee payment. The first 40 demo students get five rounds of rotation fees,
 * with some rounds skipped or only partly paid. Every payment created here is then deposited into
 * the demo cashbox coded REG. Records are built in memory, merged into the store, then re-read by
 * code so that relations link the stored records. Late rows and reminders follow the same index
 * rules that chose the skipped and partial rounds.
 */
using BraveVio;

namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Returns the sum of the counts returned by the Merge calls made here; the cashbox merge
    /// inside LinkPaymentsToCash is not added.
    /// </summary>
    private static int SeedRegistrationAndTuitionPayments(DataStore store)
    {
        int d = 0;
        // Students, rotations and registrations are all sorted by code, so the i-th registration
        // pairs with the i-th student; this needs at least as many demo students as demo
        // registrations, or students[i] throws.
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(x => x["code"]).ToList();
        var rotations = store.GetRecords("rotations").Where(DemoDataSeeder.IsDemo).OrderBy(x => x["code"]).ToList();
        var allRegistrations = store.GetRecords("registrations");
        // The demo registrations are the same record objects held in allRegistrations, so the
        // in-place edits below are saved when the whole list is written back.
        var registrations = allRegistrations.Where(DemoDataSeeder.IsDemo).OrderBy(x => x["code"]).ToList();
        var registrationPayments = new List<DataRecord>();
        foreach (var item in registrations.Select((item, i) => (item, i)))
        {
            var r = item.item;
            int i = item.i;
            r["status"] = "مسجل ومدفوع";
            r["paymentStatus"] = "مدفوع";
            r["schoolYear"] = "2025/2026";
            var s = students[i];
            registrationPayments.Add(R(("code", $"DEMO-REGPAY-{(i + 1):000}"), ("date", r["date"]), ("student", Display(s)), ("studentId", s.Id.ToString(Inv)), ("group", r["group"]), ("amount", r["amount"]), ("kind", "رسوم التسجيل"), ("method", "نقداً"), ("receipt", $"REG-REC-{(i + 1):000}"), ("period", "تسجيل 2025/2026"), ("status", "مدفوع"), ("collectedBy", "سليم بن عمر"), ("collectorName", "سليم بن عمر"), ("collectorUser", "registration")));
        }
        // Writes back the full registrations list, not only the demo subset, so that non-demo
        // registrations are kept.
        store.SetRecords("registrations", allRegistrations);
        d += DemoDataSeeder.Merge(store, "student-payments", registrationPayments);
        // Re-reads the merged payments by code so the relations use the stored records;
        // ToDictionary throws if two demo payments share a code.
        var regPayments = store.GetRecords("student-payments").Where(DemoDataSeeder.IsDemo).Where(x => x["code"].StartsWith("DEMO-REGPAY-", StringComparison.OrdinalIgnoreCase)).ToDictionary(x => x["code"]);
        foreach (var item in registrations.Select((item, i) => (item, i)))
        {
            int i = item.i;
            var student = students[i];
            var payment = regPayments[$"DEMO-REGPAY-{(i + 1):000}"];
            store.AddRelation(student.Id, payment.Id, "student-payment", N(payment["amount"]), "مدفوع", "رسوم تسجيل");
            store.AddRelation(item.item.Id, payment.Id, "registration-payment", N(payment["amount"]), "مدفوع", "");
        }
        string[] months = { "2025-10", "2025-11", "2025-12", "2026-01", "2026-02" };
        var rotationPayments = new List<DataRecord>();
        var studentPayments = new List<DataRecord>();
        // Only the first 40 students pay rotation fees, assigned round-robin; for example, with 8
        // rotations, student index 9 gets rotations[1].
        foreach (var item in students.Take(40).Select((item, index) => (item, index)))
        {
            var student = item.item; int index = item.index;
            var rotation = rotations[index % rotations.Count];
            for (int m = 0; m < months.Length; m++)
            {
                // Every fifth student (index 0, 5, 10, …) skips round 5, and every eleventh (0,
                // 11, 22, 33) pays round 4 only partly; index 0 falls under both rules.
                bool unpaid = m == 4 && index % 5 == 0;
                bool partial = m == 3 && index % 11 == 0;
                if (unpaid) continue;
                var fee = N(rotation["fee"]);
                // A partial amount is the fee less 1000, but never below 500; a fee of 3000 gives
                // 2000 and a fee of 1200 gives 500.
                var amount = partial ? Math.Max(500, fee - 1000) : fee;
                // Round 1 codes carry no round suffix, and later rounds append it; for example,
                // index 6 in round 3 gives DEMO-SPAY-007-03.
                var studentPaymentCode = m == 0 ? $"DEMO-SPAY-{(index + 1):000}" : $"DEMO-SPAY-{(index + 1):000}-{(m + 1):00}";
                var groupPaymentCode = m == 0 ? $"DEMO-GPAY-{(index + 1):000}" : $"DEMO-GPAY-{(index + 1):000}-{(m + 1):00}";
                // The year and month are sliced from the "yyyy-MM" string, and the day runs from 5
                // to 22, which is valid in every month.
                var paymentDate = new DateTime(int.Parse(months[m][..4], Inv), int.Parse(months[m][5..], Inv), 5 + (index % 18));
                var roundLabel = $"الجولة {(m + 1)}";
                var status = partial ? "دفع جزئي" : "مدفوع";
                var payReceipt = $"REC-{(index + 1):000}-{(m + 1):00}";
                rotationPayments.Add(R(("code", groupPaymentCode), ("parentId", rotation.Id.ToString(Inv)), ("studentId", student.Id.ToString(Inv)), ("date", paymentDate.ToString("yyyy-MM-dd", Inv)), ("student", Display(student)), ("group", Display(rotation)), ("amount", amount.ToString("0.##", Inv)), ("receipt", payReceipt), ("period", $"ROUND-{(m + 1)}"), ("periodLabel", roundLabel), ("roundNumber", (m + 1).ToString(Inv)), ("status", status)));
                studentPayments.Add(R(("code", studentPaymentCode), ("date", paymentDate.ToString("yyyy-MM-dd", Inv)), ("student", Display(student)), ("studentId", student.Id.ToString(Inv)), ("group", Display(rotation)), ("groupId", rotation.Id.ToString(Inv)), ("kind", "دفع فوج"), ("amount", amount.ToString("0.##", Inv)), ("method", "نقداً"), ("receipt", payReceipt), ("period", $"ROUND-{(m + 1)}"), ("periodLabel", roundLabel), ("roundNumber", (m + 1).ToString(Inv)), ("status", status), ("collectedBy", "سليم بن عمر"), ("collectorName", "سليم بن عمر"), ("collectorUser", "registration")));
            }
        }
        d += DemoDataSeeder.Merge(store, "group-payments:rotations", rotationPayments);
        d += DemoDataSeeder.Merge(store, "student-payments", studentPayments);
        // This lookup also holds the registration payments, since all demo student-payments are
        // read; codes must be unique.
        var savedRotationPayments = store.GetRecords("group-payments:rotations").Where(DemoDataSeeder.IsDemo).ToDictionary(x => x["code"]);
        var savedStudentPayments = store.GetRecords("student-payments").Where(DemoDataSeeder.IsDemo).ToDictionary(x => x["code"]);
        foreach (var item in studentPayments)
        {
            var studentPayment = savedStudentPayments[item["code"]];
            // Rotation and student payment codes share the same suffix, so swapping the prefix
            // finds the matching group payment record, e.g. DEMO-SPAY-007-03 maps to DEMO-GPAY-007-03.
            var rotationPayment = savedRotationPayments[item["code"].Replace("DEMO-SPAY-", "DEMO-GPAY-", StringComparison.OrdinalIgnoreCase)];
            // Student and rotation are found by comparing invariant Id strings with the stored
            // payment's fields; First throws if none matches.
            var student = students.First(x => x.Id.ToString(Inv) == studentPayment["studentId"]);
            var rotation = rotations.First(x => x.Id.ToString(Inv) == studentPayment["groupId"]);
            var amount = N(studentPayment["amount"]);
            // Four relations per round payment: rotation to group payment, student to student
            // payment, rotation to student payment, and group payment to student payment as a
            // ledger link.
            store.AddRelation(rotation.Id, rotationPayment.Id, "group-payment", amount, studentPayment["status"], studentPayment["period"]);
            store.AddRelation(student.Id, studentPayment.Id, "student-payment", amount, studentPayment["status"], studentPayment["period"]);
            store.AddRelation(rotation.Id, studentPayment.Id, "group-payment", amount, studentPayment["status"], studentPayment["period"]);
            store.AddRelation(rotationPayment.Id, studentPayment.Id, "group-payment-ledger", amount, studentPayment["status"], "");
        }
        // Passes the stored versions of the registration payments and round payments, so the cash
        // movements point at persisted Ids.
        LinkPaymentsToCash(store, regPayments.Values.Concat(studentPayments.Select(x => savedStudentPayments[x["code"]])).ToList());
        var lateRows = new List<DataRecord>();
        foreach (var item in students.Take(40).Select((item, i) => (item, i)))
        {
            var student = item.item; int i = item.i;
            var rotation = rotations[i % rotations.Count];
            // These rules mirror the skip and partial rules above: skipped round-5 students owe
            // the full rotation fee, and partial round-4 payers owe a fixed 1000; because of the
            // else-if, index 0 gets only the round-5 row.
            if (i % 5 == 0)
                lateRows.Add(R(("code", $"DEMO-LATE-ROT-{(i + 1):000}"), ("student", Display(student)), ("studentId", student.Id.ToString(Inv)), ("group", Display(rotation)), ("groupId", rotation.Id.ToString(Inv)), ("month", "الجولة 5"), ("period", "ROUND-5"), ("periodLabel", "الجولة 5"), ("roundNumber", "5"), ("amount", rotation["fee"]), ("status", "متأخر - إشعار نشط")));
            else if (i % 11 == 0)
                lateRows.Add(R(("code", $"DEMO-LATE-ROT-P-{(i + 1):000}"), ("student", Display(student)), ("studentId", student.Id.ToString(Inv)), ("group", Display(rotation)), ("groupId", rotation.Id.ToString(Inv)), ("month", "الجولة 4"), ("period", "ROUND-4"), ("periodLabel", "الجولة 4"), ("roundNumber", "4"), ("amount", "1000"), ("status", "باقي دفع جزئي")));
        }
        d += DemoDataSeeder.Merge(store, "late:rotations", lateRows);
        // One reminder per late row, dated from Day; the rows at positions 0, 3, 6, … get the
        // first status and the rest get the second.
        var reminders = lateRows.Select((item, index) => R(("code", $"DEMO-REM-{(index + 1):000}"), ("date", Day.ToString("yyyy-MM-dd", Inv)), ("student", item["student"]), ("group", item["group"]), ("amount", item["amount"]), ("status", index % 3 == 0 ? "تم الاتصال بالولي" : "بانتظار المتابعة"), ("note", item["periodLabel"]))).ToList();
        d += DemoDataSeeder.Merge(store, "payment-reminders", reminders);
        return d;
    }
    /// <summary>
    /// Creates one deposit movement per payment in the demo cashbox coded REG, then writes that
    /// cashbox and movement back onto each stored payment and relates them.
    /// </summary>
    private static void LinkPaymentsToCash(DataStore store, IReadOnlyList<DataRecord> payments)
    {
        // The cashbox lookup ignores case; a missing REG cashbox throws at the next line.
        var boxes = store.GetRecords("cashboxes").Where(DemoDataSeeder.IsDemo).ToDictionary(x => x["code"], StringComparer.OrdinalIgnoreCase);
        var box = boxes["REG"];
        // The reason joins kind and student, and adds the group after a bullet only when the group
        // is not blank, so registration and round payments read alike.
        var items = payments.Select(payment => R(("code", "DEMO-CASH-" + payment["code"]), ("date", payment["date"]), ("cashboxId", box.Id.ToString(Inv)), ("cashbox", box["name"]), ("type", "إيداع"), ("amount", payment["amount"]), ("reference", payment["receipt"]), ("reason", payment["kind"] + ": " + payment["student"] + (string.IsNullOrWhiteSpace(payment["group"]) ? "" : " • " + payment["group"])), ("user", payment["collectedBy"]), ("collectorUser", payment["collectorUser"]), ("collectorName", payment["collectorName"]), ("collectedOn", payment["date"]), ("sourceModule", "student-payments"), ("sourceId", payment.Id.ToString(Inv)), ("status", "معتمد"))).ToList();
        DemoDataSeeder.Merge(store, "cashbox-movements", items);
        // Re-reads the merged movements so the relations and the payment fields use their stored
        // Ids; each movement's code is the payment code with DEMO-CASH- in front.
        var movements = store.GetRecords("cashbox-movements").Where(DemoDataSeeder.IsDemo).ToDictionary(x => x["code"]);
        var saved = store.GetRecords("student-payments");
        foreach (var payment in payments)
        {
            var movement = movements["DEMO-CASH-" + payment["code"]];
            // Finds the payment row inside the full student-payments list, so the edits below are
            // saved by the SetRecords call after the loop.
            var row = saved.First(x => x.Id == payment.Id);
            row["cashbox"] = box["name"];
            row["cashboxId"] = box.Id.ToString(Inv);
            row["cashboxMovementId"] = movement.Id.ToString(Inv);
            store.AddRelation(box.Id, movement.Id, "cashbox-movement", N(payment["amount"]), "إيداع", payment["kind"]);
            store.AddRelation(payment.Id, movement.Id, "payment-cashbox-movement", N(payment["amount"]), "معتمد", payment["kind"]);
        }
        // Saves the whole student-payments list, including non-demo rows, once all the cashbox
        // fields are set.
        store.SetRecords("student-payments", saved);
    }
}
