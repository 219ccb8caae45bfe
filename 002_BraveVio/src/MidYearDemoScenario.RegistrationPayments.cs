/*
 * Seeds the mid-year demo money trail: demo registrations become paid, each gets a
 * registration-fee payment, and up to 40 students get five monthly group rounds with a few skipped
 * or partial rounds. Records are built in memory, merged into the store by code, then read back so
 * relations use the Ids the store holds for each code. Every collected payment then gets a deposit
 * in the REG cashbox and is stamped with that movement. Late records for the skipped and partial
 * rounds follow, with one reminder each, and the merge counts are summed into the returned total.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Returns how many records the merges reported as changed; the cashbox merge inside
    /// LinkPaymentsToCash is not counted.
    /// </summary>
    private static int SeedRegistrationAndTuitionPayments(DataStore store)
    {
        int changed = 0;

        var students = store.GetRecords("students")
            .Where(DemoDataSeeder.IsDemo)
            .OrderBy(item => item["code"])
            .ToList();

        var rotations = store.GetRecords("rotations")
            .Where(DemoDataSeeder.IsDemo)
            .OrderBy(item => item["code"])
            .ToList();

        // The full list is kept because the demo registrations edited below are the same objects,
        // so writing this list back saves those edits without dropping non-demo registrations.
        var allRegistrations = store.GetRecords("registrations");
        var registrations = allRegistrations
            .Where(DemoDataSeeder.IsDemo)
            .OrderBy(item => item["code"])
            .ToList();

        // 1) Registration fee payments. Each registration is marked registered and paid.
        var studentPayments = new List<DataRecord>();

        // Registrations and students are paired by position in code order, so there must be at
        // least as many demo students as demo registrations or students[index] throws; index 0
        // yields DEMO-REGPAY-001 and REG-REC-001.
        foreach (var (registration, index) in registrations.Select((item, i) => (item, i)))
        {
            registration["status"] = "مسجل ومدفوع";
            registration["paymentStatus"] = "مدفوع";
            registration["schoolYear"] = "2025/2026";

            var student = students[index];
            studentPayments.Add(R(
                ("code", $"DEMO-REGPAY-{index + 1:000}"),
                ("date", registration["date"]),
                ("student", Display(student)),
                ("studentId", student.Id.ToString(Inv)),
                ("group", registration["group"]),
                ("amount", registration["amount"]),
                ("kind", "رسوم التسجيل"),
                ("method", "نقداً"),
                ("receipt", $"REG-REC-{index + 1:000}"),
                ("period", "تسجيل 2025/2026"),
                ("status", "مدفوع"),
                ("collectedBy", "بلقاسم نذير"),
                ("collectorName", "بلقاسم نذير"),
                ("collectorUser", "registration")));
        }

        store.SetRecords("registrations", allRegistrations);
        // The store is read back after the merge so relations use the saved payment Ids;
        // ToDictionary throws if two demo payments share a code.
        changed += DemoDataSeeder.Merge(store, "student-payments", studentPayments);

        var studentPaymentsByCode = store.GetRecords("student-payments")
            .Where(DemoDataSeeder.IsDemo)
            .Where(item => item["code"].StartsWith("DEMO-REGPAY-", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(item => item["code"]);

        // Each registration payment gets two links, one from the student and one from the
        // registration, both carrying the payment amount.
        foreach (var (registration, index) in registrations.Select((item, i) => (item, i)))
        {
            var student = students[index];
            var payment = studentPaymentsByCode[$"DEMO-REGPAY-{index + 1:000}"];
            store.AddRelation(student.Id, payment.Id, "student-payment", N(payment["amount"]), "مدفوع", "رسوم تسجيل");
            store.AddRelation(registration.Id, payment.Id, "registration-payment", N(payment["amount"]), "مدفوع", "");
        }

        // 2) Five monthly rounds, paid per student by the first 40 students.
        var roundMonths = new[] { "2025-10", "2025-11", "2025-12", "2026-01", "2026-02" };
        var groupPayments = new List<DataRecord>();
        var paymentLogs = new List<DataRecord>();

        foreach (var (student, index) in students.Take(40).Select((item, i) => (item, i)))
        {
            // Students cycle through the rotations in code order, so an empty rotation list throws
            // on the modulo.
            var group = rotations[index % rotations.Count];

            // "round" is the round index from 0 to 4, not a calendar day.
            for (int round = 0; round < roundMonths.Length; round++)
            {
                // Every fifth student has not paid the fifth round yet.
                bool skipsFifthRound = round == 4 && index % 5 == 0;
                // Indices 0, 11, 22 and 33 pay part of round 4; index 0 also skips round 5.
                bool partialPayment = round == 3 && index % 11 == 0;
                // Eight of the first 40 students (indices 0, 5, ..., 35) get no round-5 record at
                // all, so neither list nor any later link includes it.
                if (skipsFifthRound) continue;

                decimal full = N(group["fee"]);
                // Partial payments withhold 1000 but never go below 500: a fee of 3000 gives 2000,
                // a fee of 1200 gives 500.
                decimal amount = partialPayment ? Math.Max(500, full - 1000) : full;
                // The first round keeps the short code and later rounds add a two-digit suffix, so
                // student 1 has DEMO-SPAY-001, then DEMO-SPAY-001-02 through -05; group codes
                // mirror this so one can be derived from the other.
                string studentPaymentCode = round == 0 ? $"DEMO-SPAY-{index + 1:000}" : $"DEMO-SPAY-{index + 1:000}-{round + 1:00}";
                string groupPaymentCode = round == 0 ? $"DEMO-GPAY-{index + 1:000}" : $"DEMO-GPAY-{index + 1:000}-{round + 1:00}";
                // The day is 5 plus index mod 18, staying between 5 and 22 so it is valid in every
                // month; index 20 pays on day 7.
                DateTime date = new(int.Parse(roundMonths[round][..4], Inv), int.Parse(roundMonths[round][5..], Inv), 5 + index % 18);

                string roundCode = $"ROUND-{round + 1}";
                string roundLabel = $"الجولة {round + 1}";
                string status = partialPayment ? "دفع جزئي" : "مدفوع";
                string receipt = $"REC-{index + 1:000}-{round + 1:00}";

                // The group-side record, tied to the rotation through parentId.
                groupPayments.Add(R(
                    ("code", groupPaymentCode),
                    ("parentId", group.Id.ToString(Inv)),
                    ("studentId", student.Id.ToString(Inv)),
                    ("date", date.ToString("yyyy-MM-dd", Inv)),
                    ("student", Display(student)),
                    ("group", Display(group)),
                    ("amount", amount.ToString("0.##", Inv)),
                    ("receipt", receipt),
                    ("period", roundCode),
                    ("periodLabel", roundLabel),
                    ("roundNumber", (round + 1).ToString(Inv)),
                    ("status", status)));

                // The student-side log of the same payment, sharing receipt, date, amount and
                // status with its group record.
                paymentLogs.Add(R(
                    ("code", studentPaymentCode),
                    ("date", date.ToString("yyyy-MM-dd", Inv)),
                    ("student", Display(student)),
                    ("studentId", student.Id.ToString(Inv)),
                    ("group", Display(group)),
                    ("groupId", group.Id.ToString(Inv)),
                    ("kind", "دفع فوج"),
                    ("amount", amount.ToString("0.##", Inv)),
                    ("method", "نقداً"),
                    ("receipt", receipt),
                    ("period", roundCode),
                    ("periodLabel", roundLabel),
                    ("roundNumber", (round + 1).ToString(Inv)),
                    ("status", status),
                    ("collectedBy", "بلقاسم نذير"),
                    ("collectorName", "بلقاسم نذير"),
                    ("collectorUser", "registration")));
            }
        }

        changed += DemoDataSeeder.Merge(store, "group-payments:rotations", groupPayments);
        changed += DemoDataSeeder.Merge(store, "student-payments", paymentLogs);

        var groupPaymentsByCode = store.GetRecords("group-payments:rotations")
            .Where(DemoDataSeeder.IsDemo)
            .ToDictionary(item => item["code"]);
        var savedStudentPayments = store.GetRecords("student-payments")
            .Where(DemoDataSeeder.IsDemo)
            .ToDictionary(item => item["code"]);

        // Only rounds actually built are walked, so skipped fifth rounds create no links.
        foreach (var paymentLog in paymentLogs)
        {
            var savedStudentPayment = savedStudentPayments[paymentLog["code"]];
            // Swapping the prefix finds the matching group record because both codes share the
            // same student and round suffix.
            var groupPayment = groupPaymentsByCode[paymentLog["code"].Replace("DEMO-SPAY-", "DEMO-GPAY-", StringComparison.OrdinalIgnoreCase)];
            // Student and group are located by matching stored Id strings, so a payment whose ids
            // match no demo student or rotation makes First throw.
            var student = students.First(item => item.Id.ToString(Inv) == savedStudentPayment["studentId"]);
            var group = rotations.First(item => item.Id.ToString(Inv) == savedStudentPayment["groupId"]);
            decimal amount = N(savedStudentPayment["amount"]);

            // Four links per round: rotation to group record, student to log, rotation to log, and
            // group record to log as a ledger entry.
            store.AddRelation(group.Id, groupPayment.Id, "group-payment", amount, savedStudentPayment["status"], savedStudentPayment["period"]);
            store.AddRelation(student.Id, savedStudentPayment.Id, "student-payment", amount, savedStudentPayment["status"], savedStudentPayment["period"]);
            store.AddRelation(group.Id, savedStudentPayment.Id, "group-payment", amount, savedStudentPayment["status"], savedStudentPayment["period"]);
            store.AddRelation(groupPayment.Id, savedStudentPayment.Id, "group-payment-ledger", amount, savedStudentPayment["status"], "");
        }

        // Cash accounting: registration and group rounds are both demonstration income.
        LinkPaymentsToCash(store, studentPaymentsByCode.Values
            .Concat(paymentLogs.Select(item => savedStudentPayments[item["code"]]))
            .ToList());

        // Late fees are derived from late rounds, not attached to the registration fee.
        var lateRecords = students.Take(40).Select((student, index) =>
        {
            var group = rotations[index % rotations.Count];

            // The modulo-5 test runs first, so index 0, which also matches modulo 11, only gets a
            // round-5 late record; for 40 students this gives 8 round-5 and 3 round-4 records.
            if (index % 5 == 0)
            {
                // Current round late.
                return R(
                    ("code", $"DEMO-LATE-ROT-{index + 1:000}"),
                    ("student", Display(student)),
                    ("studentId", student.Id.ToString(Inv)),
                    ("group", Display(group)),
                    ("groupId", group.Id.ToString(Inv)),
                    ("month", "الجولة 5"),
                    ("period", "ROUND-5"),
                    ("periodLabel", "الجولة 5"),
                    ("roundNumber", "5"),
                    ("amount", group["fee"]),
                    ("status", "متأخر - إشعار نشط"));
            }
            else if (index % 11 == 0)
            {
                // Round 4 matches the partial-payment students above, keeping the ledger coherent.
                return R(
                    ("code", $"DEMO-LATE-ROT-P-{index + 1:000}"),
                    ("student", Display(student)),
                    ("studentId", student.Id.ToString(Inv)),
                    ("group", Display(group)),
                    ("groupId", group.Id.ToString(Inv)),
                    ("month", "الجولة 4"),
                    ("period", "ROUND-4"),
                    ("periodLabel", "الجولة 4"),
                    ("roundNumber", "4"),
                    ("amount", "1000"),
                    ("status", "باقي دفع جزئي"));
            }

            // Students with no late round return null, removed by the filter and cast that follow.
            return null;
        }).Where(item => item != null).Cast<DataRecord>().ToList();

        // The fixed remainder of 1000 equals the withheld amount whenever the fee is at least
        // 1500.
        changed += DemoDataSeeder.Merge(store, "late:rotations", lateRecords);

        // Reminders are numbered by their position in the late list, and every third one, starting
        // with the first, takes the first status value.
        var reminders = lateRecords.Select((item, index) => R(
            ("code", $"DEMO-REM-{index + 1:000}"),
            ("date", Day.ToString("yyyy-MM-dd", Inv)),
            ("student", item["student"]),
            ("group", item["group"]),
            ("amount", item["amount"]),
            ("status", index % 3 == 0 ? "تم الاتصال بالولي" : "بانتظار المتابعة"),
            ("note", item["periodLabel"]))).ToList();

        changed += DemoDataSeeder.Merge(store, "payment-reminders", reminders);

        return changed;
    }

    /// <summary>
    /// Builds one deposit movement per payment in the REG cashbox, then writes the cashbox name,
    /// cashbox Id and movement Id back onto the stored payment records.
    /// </summary>
    private static void LinkPaymentsToCash(DataStore store, IReadOnlyList<DataRecord> payments)
    {
        var cashboxes = store.GetRecords("cashboxes")
            .Where(DemoDataSeeder.IsDemo)
            .ToDictionary(item => item["code"], StringComparer.OrdinalIgnoreCase);

        // Lookup is case-insensitive; a missing REG cashbox throws here before anything is
        // written.
        var box = cashboxes["REG"];
        // Movement codes prefix the payment code, so DEMO-REGPAY-001 becomes
        // DEMO-CASH-DEMO-REGPAY-001 and can be matched after the merge.
        var movements = payments.Select(payment => R(
            ("code", "DEMO-CASH-" + payment["code"]),
            ("date", payment["date"]),
            ("cashboxId", box.Id.ToString(Inv)),
            ("cashbox", box["name"]),
            ("type", "إيداع"),
            ("amount", payment["amount"]),
            ("reference", payment["receipt"]),
            ("reason", payment["kind"] + ": " + payment["student"] + (string.IsNullOrWhiteSpace(payment["group"]) ? "" : " • " + payment["group"])),
            ("user", payment["collectedBy"]),
            ("collectorUser", payment["collectorUser"]),
            ("collectorName", payment["collectorName"]),
            ("collectedOn", payment["date"]),
            ("sourceModule", "student-payments"),
            ("sourceId", payment.Id.ToString(Inv)),
            ("status", "معتمد"))).ToList();

        // The change count from this merge is discarded.
        DemoDataSeeder.Merge(store, "cashbox-movements", movements);

        var savedMovements = store.GetRecords("cashbox-movements")
            .Where(DemoDataSeeder.IsDemo)
            .ToDictionary(item => item["code"]);
        // All student payments are loaded, not only demo ones, so the final write keeps every
        // record.
        var tuition = store.GetRecords("student-payments");

        foreach (var payment in payments)
        {
            var movement = savedMovements["DEMO-CASH-" + payment["code"]];
            // Payments are found by Id, so each passed payment must already be in the store or
            // First throws.
            var saved = tuition.First(item => item.Id == payment.Id);
            saved["cashbox"] = box["name"];
            saved["cashboxId"] = box.Id.ToString(Inv);
            saved["cashboxMovementId"] = movement.Id.ToString(Inv);

            // Two links per payment: cashbox to movement, and payment to movement, both tagged
            // with the payment kind.
            store.AddRelation(box.Id, movement.Id, "cashbox-movement", N(payment["amount"]), "إيداع", payment["kind"]);
            store.AddRelation(payment.Id, movement.Id, "payment-cashbox-movement", N(payment["amount"]), "معتمد", payment["kind"]);
        }

        // Saves the stamped cashbox fields; without this the edits made above are never stored.
        store.SetRecords("student-payments", tuition);
    }
}
