/*
 * Seeds linked demo data into a DataStore: purchase or sale documents with their lines, payments
 * and cash movements, plus school service records such as badges, photos, library books and loans,
 * rules, vouchers, gate permissions and room bookings. Each group follows the same pattern: build
 * records with fixed DEMO- codes, pass them to DemoDataSeeder.Merge, re-read that module's demo
 * records so store-assigned Ids are available, then add relations from those Ids. Later steps read
 * records written by earlier ones, so parents must be merged before children are built. Both
 * seeding methods return the sum of the Merge results, and cash movements do not add to that sum.
 */
namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Returns the Merge count summed over documents, lines and payments. The purchase flag picks
    /// code prefixes, the counterparty field, the price column and the cash link direction.
    /// Articles must be non-empty whenever any demo documents exist, or the modulo below divides by
    /// zero.
    /// </summary>
    private static int SeedDocuments(DataStore store, string module, int count, IReadOnlyList<DataRecord> articles, bool purchase)
    {
        var added = DemoDataSeeder.Merge(store, module, Enumerable.Range(0, count).Select(index =>
        {
            // Totals grow linearly with index. For a purchase with count 3 they are 28000, 40500
            // and 53000.
            var total = purchase ? 28000m + index * 12500m : 6500m + index * 2300m;
            // Only the last document is left part paid. In the example above the third is paid
            // 48000, so remaining is 5000 and its status is the partial one. With count 1, the
            // single document is the partial one.
            var paid = index == count - 1 ? total - (purchase ? 5000m : 1500m) : total;
            // Codes are zero-padded to three digits so ordering by code below follows index order
            // up to 999. Each date lies 3 + 5×index days before Day.
            return R(("code", $"DEMO-{(purchase ? "PUR" : "SAL")}-{index + 1:000}"),
                ("number", $"{(purchase ? "ACH" : "VTE")}-2026-{index + 1:000}"), ("date", Day.AddDays(-3 - index * 5).ToString("yyyy-MM-dd", Inv)),
                (purchase ? "supplier" : "customer", purchase ? $"مورد اللوازم {index + 1}" : $"ولي تلميذ {index + 1}"),
                ("total", total.ToString(Inv)), ("discount", index == 1 ? "500" : "0"), ("paid", paid.ToString(Inv)),
                ("remaining", (total - paid).ToString(Inv)), ("status", paid == total ? "مسدد" : "دفع جزئي"),
                ("note", purchase ? "شراء مخزون موثق" : "بيع لوازم مدرسية موثق"));
        }));
        // Re-reading instead of using the built records gives store Ids for parentId links. It
        // also includes demo documents that were already in the store, so the loop covers every
        // demo document and not only those just added.
        var documents = store.GetRecords(module).Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var rows = new List<DataRecord>();
        foreach (var (document, index) in documents.Select((item, i) => (item, i)))
        {
            // Each document gets exactly two lines.
            for (var line = 0; line < 2; line++)
            {
                // Articles are taken in a cycle: document 0 uses articles 0 and 1, document 1 uses
                // 2 and 3, wrapping at articles.Count.
                var article = articles[(index * 2 + line) % articles.Count];
                var quantity = purchase ? 8 + line * 4 : 2 + line;
                var price = N(article[purchase ? "buyPrice" : "salePrice"]);
                rows.Add(R(("code", $"DEMO-{(purchase ? "PURL" : "SALL")}-{index + 1:000}-{line + 1:00}"),
                    ("parentId", document.Id.ToString(Inv)), ("articleId", article.Id.ToString(Inv)),
                    ("article", article["name"]), ("quantity", quantity.ToString(Inv)), ("price", price.ToString(Inv)),
                    ("total", (quantity * price).ToString(Inv)), ("status", "معتمد"), ("note", "بند مستند تجريبي")));
            }
        }
        // Lines live in a module named after the parent module, with a "lines:" prefix.
        added += DemoDataSeeder.Merge(store, "lines:" + module, rows);
        // Relations are added for every demo line read back, including lines that were already
        // stored. Rows whose ids do not parse as long are skipped.
        foreach (var line in store.GetRecords("lines:" + module).Where(DemoDataSeeder.IsDemo))
        {
            // Each line gets two incoming links, one from its document and one from its article,
            // both weighted by the line total.
            if (long.TryParse(line["parentId"], out var parent)) store.AddRelation(parent, line.Id, "document-line", N(line["total"]), "معتمد");
            if (long.TryParse(line["articleId"], out var article)) store.AddRelation(article, line.Id, purchase ? "article-purchase-line" : "article-sale-line", N(line["total"]), "معتمد");
        }
        // One payment per document, dated like its document, with amount equal to the document's
        // paid value. The underpayment on the last document therefore carries through to its
        // payment and cash movement.
        var payments = documents.Select((document, index) => R(
            ("code", $"DEMO-{(purchase ? "PURP" : "SALP")}-{index + 1:000}"), ("parentId", document.Id.ToString(Inv)),
            ("date", document["date"]), ("document", document["number"]), ("amount", document["paid"]),
            ("method", "نقداً"), ("reference", $"DOC-PAY-{index + 1:000}"), ("status", "معتمد"),
            ("note", purchase ? "دفعة مورد" : "تحصيل بيع"))).ToList();
        added += DemoDataSeeder.Merge(store, "document-payments:" + module, payments);
        foreach (var payment in store.GetRecords("document-payments:" + module).Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(payment["parentId"], out var parent)) store.AddRelation(parent, payment.Id, "document-payment", N(payment["amount"]), "معتمد");
            // Purchases are routed to the expense side and sales to the income side, both against
            // the cashbox with code FIN.
            if (purchase) LinkExpenseToCash(store, payment, "FIN", "دفعة شراء", payment["document"]);
            else LinkIncomeToCash(store, payment, "FIN", "تحصيل بيع", payment["document"]);
        }
        return added;
    }

    /// <summary>
    /// Creates a deposit movement in the cashbox whose code is boxCode and links it to both the box
    /// and the source. Source must carry code, date and amount fields. First throws if no cashbox
    /// has that code.
    /// </summary>
    private static void LinkIncomeToCash(DataStore store, DataRecord source, string boxCode, string kind, string label)
    {
        var box = store.GetRecords("cashboxes").First(item => item["code"] == boxCode);
        // The movement code is derived from the source code, so repeated runs produce the same
        // code for the same source.
        var movement = R(("code", "DEMO-CASH-IN-" + source["code"]), ("date", source["date"]), ("cashboxId", box.Id.ToString(Inv)),
            ("cashbox", box["name"]), ("type", "إيداع"), ("amount", source["amount"]), ("reference", source["code"]),
            ("reason", kind + ": " + label), ("user", "finance"), ("sourceModule", kind),
            ("sourceId", source.Id.ToString(Inv)), ("status", "معتمد"));
        // This Merge result is not returned, so cash movements are not counted in the caller's
        // total.
        DemoDataSeeder.Merge(store, "cashbox-movements", [movement]);
        // The stored record is looked up again by code to get its Id, which is the same whether
        // Merge inserted it now or earlier.
        var recorded = FindCode(store, "cashbox-movements", movement["code"]);
        store.AddRelation(box.Id, recorded.Id, "cashbox-movement", N(recorded["amount"]), "إيداع", recorded["reason"]);
        store.AddRelation(source.Id, recorded.Id, "service-cashbox-movement", N(recorded["amount"]), "معتمد", kind);
    }

    private static int SeedSchoolServices(DataStore store)
    {
        var added = 0;
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var staff = store.GetRecords("employees").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // At most the first 20 students by code, followed by all demo staff. Their order sets
        // badge, photo and permission numbering.
        var people = students.Take(20).Concat(staff).ToList();
        // Every fifth person, at index 0, 5, 10 and so on, gets the alternate badge type.
        var badges = people.Select((person, index) => R(
            ("code", $"DEMO-BADGE-{index + 1:000}"), ("personId", person.Id.ToString(Inv)), ("snapshot", person["fullName"]),
            ("type", index % 5 == 0 ? "فقدان" : "نشط"), ("reason", "بداية الفصل"), ("area", "الاستقبال"), ("status", "مفعّلة"))).ToList();
        added += DemoDataSeeder.Merge(store, "badges", badges);
        foreach (var badge in store.GetRecords("badges").Where(DemoDataSeeder.IsDemo)) if (long.TryParse(badge["personId"], out var person)) store.AddRelation(person, badge.Id, "person-badge", 0, "مفعّلة");
        // Only the first 12 people get photos, dated 3 days apart going back from Day.
        var photos = people.Take(12).Select((person, index) => R(
            ("code", $"DEMO-PHOTO-{index + 1:000}"), ("personId", person.Id.ToString(Inv)), ("file", person["code"] + ".jpg"),
            ("source", "ماسحة ضوئية"), ("result", "مقبولة"), ("date", Day.AddDays(-index * 3).ToString("yyyy-MM-dd", Inv)), ("status", "محفوظة"))).ToList();
        added += DemoDataSeeder.Merge(store, "photo-scanner", photos);
        foreach (var photo in store.GetRecords("photo-scanner").Where(DemoDataSeeder.IsDemo)) if (long.TryParse(photo["personId"], out var person)) store.AddRelation(person, photo.Id, "person-photo", 0, photo["status"]);
        // Eight fixed catalogue rows of title, author and copy count. The title field is the name
        // plus a suffix, and the category repeats the name.
        var books = new[] { ("أساسيات الرياضيات","لجنة التأليف المدرسي",8), ("التجارب الفيزيائية المبسطة","أحمد سالم",6), ("قواعد اللغة العربية","محمد البشير",10), ("قاموس فرنسي عربي","مجموعة مؤلفين",5), ("تعلم الإنجليزية للمبتدئين","دار المعرفة",7), ("مبادئ البرمجة","سمير قاسم",4), ("قصص علمية للشباب","نادية أمين",9), ("التحضير لشهادة التعليم المتوسط","فريق تربوي",12) }.Select((row, index) =>
            R(("code", $"DEMO-BOOK-{index + 1:000}"), ("title", row.Item1 + " - طبعة مدرسية"), ("category", row.Item1), ("author", row.Item2), ("quantity", row.Item3.ToString(Inv)), ("location", $"الرف {index + 1}"), ("status", "متاح"))).ToList();
        added += DemoDataSeeder.Merge(store, "library", books);
        // Loans cover the first six demo books by code. Students are assigned cyclically, so the
        // student list must be non-empty if any demo books exist. Each due date is 15 days after
        // its loan date: loan 0 runs from Day to Day+11. Only loan 0 gets a different status.
        var loans = store.GetRecords("library").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).Take(6).Select((book, index) => R(
            ("code", $"DEMO-LOAN-{index + 1:000}"), ("bookId", book.Id.ToString(Inv)), ("studentId", students[index % students.Count].Id.ToString(Inv)),
            ("student", students[index % students.Count]["fullName"]), ("date", Day.AddDays(-index * 4).ToString("yyyy-MM-dd", Inv)),
            ("dueDate", Day.AddDays(11 - index * 4).ToString("yyyy-MM-dd", Inv)), ("status", index == 0 ? "متأخر" : "مستعار"), ("note", "إعارة داخل المؤسسة"))).ToList();
        added += DemoDataSeeder.Merge(store, "library-loans", loans);
        foreach (var loan in store.GetRecords("library-loans").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(loan["bookId"], out var book)) store.AddRelation(book, loan.Id, "book-loan", 0, loan["status"]);
            if (long.TryParse(loan["studentId"], out var student)) store.AddRelation(student, loan.Id, "student-loan", 0, loan["status"]);
        }
        var rules = new[] { ("الالتزام بالمواعيد", "الحضور قبل بداية الحصة بعشر دقائق.", "انضباط"), ("تسديد المستحقات", "تسدد مستحقات الفوج في أول عشرة أيام من الشهر.", "مالية"),
            ("تأجيل الحصة", "يُبلّغ الاستقبال قبل 24 ساعة من الغياب المتوقع.", "حصص"), ("المحافظة على التجهيزات", "كل تلف متعمد يبلّغ للإدارة ويعالج وفق المحضر.", "ممتلكات"),
            ("استلام التلميذ", "لا يغادر التلميذ القاصر إلا مع الولي أو بترخيص مكتوب.", "أمن"), ("استعمال المكتبة", "مدة الإعارة خمسة عشر يوماً قابلة للتجديد مرة واحدة.", "مكتبة") }
            .Select((row, index) => R(("code", $"DEMO-RULE-{index + 1:000}"), ("title", row.Item1), ("category", row.Item3), ("notice", row.Item2),
                ("audience", "جميع الأطراف"), ("publish", Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)), ("status", "منشورة"))).ToList();
        added += DemoDataSeeder.Merge(store, "internal-rules", rules);
        // Vouchers copy the up to eight demo student payments with the highest codes, keeping the
        // payment's Id in sourceId for the relation below.
        var receipts = store.GetRecords("student-payments").Where(DemoDataSeeder.IsDemo).OrderByDescending(item => item["code"]).Take(8).Select((receipt, index) => R(
            ("code", $"DEMO-VOUCHER-{index + 1:000}"), ("sourceCode", receipt["code"]), ("sourceId", receipt.Id.ToString(Inv)),
            ("person", receipt["student"]), ("date", receipt["date"]), ("amount", receipt["amount"]), ("reason", receipt["forTheYear"]),
            ("printBy", "الإدارة المالية"), ("user", "finance"), ("status", "مطبوعة"))).ToList();
        added += DemoDataSeeder.Merge(store, "vouchers", receipts);
        foreach (var voucher in store.GetRecords("vouchers").Where(DemoDataSeeder.IsDemo)) if (long.TryParse(voucher["sourceId"], out var source)) store.AddRelation(source, voucher.Id, "payment-voucher", N(voucher["amount"]), "معتمد");
        // Each person yields an entry row and an exit row. Codes 2i+1 and 2i+2 keep them unique
        // and consecutive: person 0 gets 001 and 002.
        var permissions = people.SelectMany((student, index) => new[]
        {
            R(("code", $"DEMO-PERM-{(index * 2 + 1):000}"), ("personId", student.Id.ToString(Inv)), ("name", student["fullName"]), ("type", "تلميذ"), ("direction", "دخول"), ("time", "08:25"), ("gate", "الباب الرئيسي"), ("status", "مسموح")),
            R(("code", $"DEMO-PERM-{(index * 2 + 2):000}"), ("personId", student.Id.ToString(Inv)), ("name", student["fullName"]), ("type", "تلميذ"), ("direction", "خروج"), ("time", "17:10"), ("gate", "الباب الرئيسي"), ("status", "مسموح"))
        }).ToList();
        added += DemoDataSeeder.Merge(store, "access-control", permissions);
        foreach (var permission in store.GetRecords("access-control").Where(DemoDataSeeder.IsDemo)) if (long.TryParse(permission["personId"], out var person)) store.AddRelation(person, permission.Id, "person-access", 0, permission["direction"]);
        var bookings = new List<DataRecord>();
        var rooms = store.GetRecords("rooms").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Demo rows from the three scheduling modules are joined in this fixed order and numbered
        // across all of them, so booking codes run continuously. Rooms are assigned round-robin,
        // which needs at least one demo room whenever any source row exists.
        foreach (var (source, index) in new[] { "rotations", "monthly-groups", "formations" }.SelectMany(module => store.GetRecords(module).Where(DemoDataSeeder.IsDemo).Select(row => (module, row))).ToList().Select((row, i) => (row, i)))
        {
            var room = rooms[index % rooms.Count];
            bookings.Add(R(("code", $"DEMO-BOOKING-{index + 1:000}"), ("roomId", room.Id.ToString(Inv)), ("room", room["name"]),
                ("groupId", source.row["parentId"]), ("group", source.row["group"]), ("day", source.row["day"]), ("time", source.row["time"]),
                ("teacher", source.row["teacher"]), ("source", source.module), ("status", "معتمد")));
        }
        added += DemoDataSeeder.Merge(store, "room-bookings", bookings);
        foreach (var booking in store.GetRecords("room-bookings").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(booking["roomId"], out var room)) store.AddRelation(room, booking.Id, "room-booking", 0, "معتمد");
            // The group link uses the source row's parentId, not the source row's own Id.
            if (long.TryParse(booking["groupId"], out var group)) store.AddRelation(group, booking.Id, "group-room-booking", 0, "معتمد");
        }
        return added;
    }
}
