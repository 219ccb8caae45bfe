/*
 * Seeds demo data for purchase and sale documents (each with lines, a payment and a cash movement)
 * and for school services: badges, photo scans, library books and loans, internal rules, receipt
 * vouchers, gate access entries and room bookings. Each batch is built as records keyed by a
 * zero-padded "DEMO-" code and passed to DemoDataSeeder.Merge. The store is then read again,
 * filtered with IsDemo, so that child records and relations use persisted Ids and not the
 * in-memory ones. Parents are therefore always merged before their children, and relations are
 * added after both exist. Each seeding method returns the sum of the values Merge returns.
 */
namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Builds count parent documents, two lines per document and one payment per document. The
    /// purchase flag switches code prefixes, party field, amounts, price column and the kind of
    /// cash link. The articles list must be non-empty, because line picking takes a modulo by its
    /// Count.
    /// </summary>
    private static int SeedDocuments(DataStore store, string module, int count, IReadOnlyList<DataRecord> articles, bool purchase)
    {
        var parents = Enumerable.Range(0, count).Select(index =>
        {
            // Finish with a genuine supplier or parent balance instead of
            // leaving the calculated remaining amount at its default zero.
            var total = purchase ? 28000m + index * 12500m : 6500m + index * 2300m;
            // Only the last document is left partly paid. With count 3 and purchase, index 2 has
            // total 53000 and paid 48000, so remaining is 5000 and its status differs from the
            // settled ones.
            var paid = index == count - 1 ? total - (purchase ? 5000m : 1500m) : total;
            // Dates step back five days per document, starting three days before Day. The discount
            // of 500 on the second document is stored as a field and is not taken off total.
            return R(("code", $"DEMO-{(purchase ? "PUR" : "SAL")}-{index + 1:000}"),
                ("number", $"{(purchase ? "ACH" : "VTE")}-2026-{index + 1:000}"),
                ("date", Day.AddDays(-3 - index * 5).ToString("yyyy-MM-dd", Inv)),
                (purchase ? "supplier" : "customer", purchase ? $"مورد اللوازم {index + 1}" : $"ولي تلميذ {index + 1}"),
                ("total", total.ToString(Inv)),
                ("discount", index == 1 ? "500" : "0"),
                ("paid", paid.ToString(Inv)),
                ("remaining", (total - paid).ToString(Inv)),
                ("status", paid == total ? "مسدد" : "دفع جزئي"),
                ("note", purchase ? "شراء مخزون موثق" : "بيع لوازم مدرسية موثق"));
        }).ToList();
        var changed = DemoDataSeeder.Merge(store, module, parents);
        // Reading back gives the stored Ids needed for parentId. Ordering by code lines up with
        // index only while the three-digit padding holds, so up to 999 documents. Any other demo
        // records already in the module are included too.
        var persistedParents = store.GetRecords(module).Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        var lines = new List<DataRecord>();
        foreach (var (document, index) in persistedParents.Select((item, position) => (item, position)))
            for (var offset = 0; offset < 2; offset++)
            {
                // Articles are used round-robin, two per document. Document 1, offset 1 takes
                // article (1 * 2 + 1) % Count, which is article 3 when there are at least four.
                var article = articles[(index * 2 + offset) % articles.Count];
                var quantity = purchase ? 8 + offset * 4 : 2 + offset;
                var price = N(article[purchase ? "buyPrice" : "salePrice"]);
                lines.Add(R(("code", $"DEMO-{(purchase ? "PURL" : "SALL")}-{index + 1:000}-{offset + 1:00}"),
                    ("parentId", document.Id.ToString(Inv)), ("articleId", article.Id.ToString(Inv)),
                    ("article", article["name"]), ("quantity", quantity.ToString(Inv)),
                    ("price", price.ToString(Inv)), ("total", (quantity * price).ToString(Inv)),
                    ("status", "معتمد"), ("note", "بند مستند تجريبي")));
            }
        // Lines go into a separate module named by prefixing "lines:" to the document module, so
        // purchase and sale lines stay apart.
        changed += DemoDataSeeder.Merge(store, "lines:" + module, lines);
        // Each demo line is linked twice, once to its document and once to its article, both
        // carrying the line total. A parentId or articleId that does not parse is skipped.
        foreach (var line in store.GetRecords("lines:" + module).Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(line["parentId"], out var parentId)) store.AddRelation(parentId, line.Id, "document-line", N(line["total"]), "معتمد", "");
            if (long.TryParse(line["articleId"], out var articleId)) store.AddRelation(articleId, line.Id, purchase ? "article-purchase-line" : "article-sale-line", N(line["total"]), "معتمد", "");
        }
        // The payment amount copies the document's paid field, so the last document's payment is
        // smaller than its total.
        var payments = persistedParents.Select((document, index) => R(("code", $"DEMO-{(purchase ? "PURP" : "SALP")}-{index + 1:000}"),
            ("parentId", document.Id.ToString(Inv)), ("date", document["date"]), ("document", document["number"]),
            ("amount", document["paid"]), ("method", "نقداً"), ("reference", $"DOC-PAY-{index + 1:000}"), ("status", "معتمد"), ("note", purchase ? "دفعة مورد" : "تحصيل بيع"))).ToList();
        changed += DemoDataSeeder.Merge(store, "document-payments:" + module, payments);
        foreach (var payment in store.GetRecords("document-payments:" + module).Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(payment["parentId"], out var parentId)) store.AddRelation(parentId, payment.Id, "document-payment", N(payment["amount"]), "معتمد", "");
            // Every payment is tied to the cashbox with code "FIN", and that cashbox must already
            // exist.
            if (purchase) LinkExpenseToCash(store, payment, "FIN", "دفعة شراء", payment["document"]);
            else LinkIncomeToCash(store, payment, "FIN", "تحصيل بيع", payment["document"]);
        }
        return changed;
    }

    /// <summary>
    /// Creates one cash deposit movement for a source record and links it both to the cashbox and
    /// to the source. First throws when no cashbox has the given code. The source must carry code,
    /// date and amount fields.
    /// </summary>
    private static void LinkIncomeToCash(DataStore store, DataRecord source, string boxCode, string kind, string label)
    {
        var box = store.GetRecords("cashboxes").First(item => item["code"] == boxCode);
        // The movement code is derived from the source code, so each source maps to a single
        // movement code across merges.
        var movement = R(("code", "DEMO-CASH-IN-" + source["code"]), ("date", source["date"]),
            ("cashboxId", box.Id.ToString(Inv)), ("cashbox", box["name"]),
            ("type", "إيداع"), ("amount", source["amount"]), ("reference", source["code"]),
            ("reason", kind + ": " + label), ("user", "finance"), ("sourceModule", kind),
            ("sourceId", source.Id.ToString(Inv)), ("status", "معتمد"));
        DemoDataSeeder.Merge(store, "cashbox-movements", [movement]);
        // The movement is read back by code so that both relations use its stored Id.
        var saved = FindCode(store, "cashbox-movements", movement["code"]);
        store.AddRelation(box.Id, saved.Id, "cashbox-movement", N(saved["amount"]), "إيداع", saved["reason"]);
        store.AddRelation(source.Id, saved.Id, "service-cashbox-movement", N(saved["amount"]), "معتمد", kind);
    }

    /// <summary>
    /// Seeds the school service modules from demo students, employees, rooms, groups and student
    /// payments that are already stored. Students and employees are ordered by full name, so
    /// indexes and codes follow that order.
    /// </summary>
    private static int SeedSchoolServices(DataStore store)
    {
        var changed = 0;
        var students = store.GetRecords("students").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["fullName"]).ToList();
        var employees = store.GetRecords("employees").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["fullName"]).ToList();
        // Holders are the first 20 students followed by all employees. Badge, scan and access
        // numbering continue across that joined list.
        var holders = students.Take(20).Concat(employees).ToList();
        // Holders at index 2 and 17 get the suspended status and every other holder an active one.
        var badges = holders.Select((person, index) => R(("code", $"DEMO-BADGE-{index + 1:000}"), ("personId", person.Id.ToString(Inv)),
            ("personName", person["fullName"]), ("cardNumber", $"CARD-MY-{index + 1:000}"), ("class", person["class"]),
            ("issueDate", Day.AddDays(-55).ToString("yyyy-MM-dd", Inv)), ("expiry", Day.AddDays(139).ToString("yyyy-MM-dd", Inv)),
            ("status", index is 2 or 17 ? "موقوفة" : "مفعّلة"), ("note", "بطاقة تجريبية موثّقة"))).ToList();
        changed += DemoDataSeeder.Merge(store, "badges", badges);
        foreach (var badge in store.GetRecords("badges").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(badge["personId"], out var personId)) store.AddRelation(personId, badge.Id, "person-badge", 0m, "مفعّلة", "");
        // Only the first 12 holders get scans, dated three days apart going back from Day.
        var scans = holders.Take(12).Select((person, index) => R(("code", $"DEMO-PHOTO-SCAN-{index + 1:000}"), ("personId", person.Id.ToString(Inv)),
            ("person", person["fullName"]), ("type", person["personType"]), ("scannedAt", Day.AddDays(-index * 3).ToString("yyyy-MM-dd", Inv) + " 08:20"),
            ("source", "ماسح سطح المكتب"), ("photo", $"photos/{person["personType"]}-{index + 1:000}.png"), ("status", "مراجع"), ("note", "صورة تجريبية جاهزة للربط"))).ToList();
        changed += DemoDataSeeder.Merge(store, "photo-scanner", scans);
        foreach (var scan in store.GetRecords("photo-scanner").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(scan["personId"], out var personId)) store.AddRelation(personId, scan.Id, "person-photo", 0m, scan["status"], "");
        // Available copies equal copies minus index % 4. Book 6 (index 5) has 4 copies, so 4 - 1 =
        // 3 are available.
        var books = new[] { ("أساسيات الرياضيات", "لجنة التأليف المدرسي", 8), ("التجارب الفيزيائية المبسطة", "أحمد سالم", 6), ("قواعد اللغة العربية", "محمد البشير", 10), ("قاموس فرنسي عربي", "مجموعة مؤلفين", 5), ("تعلم الإنجليزية للمبتدئين", "دار المعرفة", 7), ("مبادئ البرمجة", "سمير قاسم", 4), ("قصص علمية للشباب", "نادية أمين", 9), ("التحضير لشهادة التعليم المتوسط", "فريق تربوي", 12) }
            .Select((item, index) => R(("code", $"DEMO-BOOK-{index + 1:000}"), ("title", item.Item1), ("author", item.Item2), ("isbn", $"DZ-BOOK-{index + 1:000}"), ("copies", item.Item3.ToString(Inv)), ("availableCopies", (item.Item3 - (index % 4)).ToString(Inv)), ("category", index < 3 ? "دعم" : "عام"), ("shelf", $"رف {index + 1:00}"), ("status", "فعال"), ("note", "نسخ تجريبية موثقة"))).ToList();
        changed += DemoDataSeeder.Merge(store, "library", books);
        // The first six books by code are each lent to the student at the same index, which needs
        // at least six demo students. Due dates are Day + 11 - 7 * index: index 0 is due in 11
        // days, while index 2 is 3 days past due, matching its overdue status.
        var loans = store.GetRecords("library").Where(DemoDataSeeder.IsDemo).OrderBy(book => book["code"]).ToList().Take(6).Select((book, index) => R(("code", $"DEMO-LOAN-{index + 1:000}"), ("bookId", book.Id.ToString(Inv)),
            ("book", book["title"]), ("studentId", students[index].Id.ToString(Inv)),
            ("student", students[index]["fullName"]), ("loanDate", Day.AddDays(-(index + 3)).ToString("yyyy-MM-dd", Inv)), ("dueDate", Day.AddDays(11 - index * 7).ToString("yyyy-MM-dd", Inv)),
            ("returnedDate", index < 2 ? Day.AddDays(-(index + 1)).ToString("yyyy-MM-dd", Inv) : ""), ("status", index < 2 ? "مرجعة" : index == 2 ? "متأخرة" : "معارة"), ("note", "حركة إعارة تجريبية"))).ToList();
        changed += DemoDataSeeder.Merge(store, "library-loans", loans);
        foreach (var loan in store.GetRecords("library-loans").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(loan["bookId"], out var bookId)) store.AddRelation(bookId, loan.Id, "book-loan", 0m, loan["status"], "");
            if (long.TryParse(loan["studentId"], out var studentId)) store.AddRelation(studentId, loan.Id, "student-loan", 0m, loan["status"], "");
        }
        // Six rules are merged, with no relations and effective dates 90 to 95 days back.
        var rules = new[] { ("الالتزام بالمواعيد", "الحضور قبل بداية الحصة بعشر دقائق.", "انضباط"), ("تسديد المستحقات", "تسدد مستحقات الفوج في أول عشرة أيام من الشهر.", "مالية"), ("تأجيل الحصة", "يُبلّغ الاستقبال قبل 24 ساعة من الغياب المتوقع.", "حصص"), ("المحافظة على التجهيزات", "كل تلف متعمد يبلّغ للإدارة ويعالج وفق المحضر.", "ممتلكات"), ("استلام التلميذ", "لا يغادر التلميذ القاصر إلا مع الولي أو بترخيص مكتوب.", "أمن"), ("استعمال المكتبة", "مدة الإعارة خمسة عشر يوماً قابلة للتجديد مرة واحدة.", "مكتبة") }
            .Select((item, index) => R(("code", $"DEMO-RULE-{index + 1:000}"), ("title", item.Item1), ("body", item.Item2), ("category", item.Item3), ("effectiveDate", Day.AddDays(-90 - index).ToString("yyyy-MM-dd", Inv)), ("status", "معتمدة"), ("note", "نص داخلي تجريبي")));
        changed += DemoDataSeeder.Merge(store, "internal-rules", rules);
        // The eight latest demo student payments are used, sorted by their date strings. A date
        // that is not ten characters long is replaced with Day minus index before the time is
        // appended.
        var receipts = store.GetRecords("student-payments").Where(DemoDataSeeder.IsDemo).OrderByDescending(item => item["date"]).Take(8)
            .Select((payment, index) => R(("code", $"DEMO-REC-{index + 1:000}"), ("date", (payment["date"].Length == 10 ? payment["date"] : Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)) + " 10:00"),
                ("number", $"RC-2026-{index + 1:000}"), ("sourceId", payment.Id.ToString(Inv)), ("source", payment["source"]), ("student", payment["student"]),
                ("amount", payment["amount"]), ("method", payment["method"]), ("printer", index % 2 == 0 ? "طابعة المكتب" : "طابعة الاستقبال"),
                ("printStatus", "طُبع"), ("status", "معتمد"), ("note", "سند دفع أو استيفاء مطابق للحركة"))).ToList();
        changed += DemoDataSeeder.Merge(store, "vouchers", receipts);
        foreach (var receipt in store.GetRecords("vouchers").Where(DemoDataSeeder.IsDemo))
            if (long.TryParse(receipt["sourceId"], out var sourceId)) store.AddRelation(sourceId, receipt.Id, "payment-voucher", N(receipt["amount"]), "معتمد", "");
        // Each holder gets an entry and an exit record, with the exit dated one day before the
        // entry. Holder 0 enters on Day and exits on Day minus one.
        var accessPeople = holders.SelectMany((person, index) => new[] { ("دخول", 0), ("خروج", 1) }.Select(direction => R(("code", $"DEMO-ACCESS-{index + 1:000}-{direction.Item2 + 1}"), ("personId", person.Id.ToString(Inv)), ("person", person["fullName"]), ("gate", index % 2 == 0 ? "البوابة الرئيسية" : "بوابة الإدارة"), ("controller", "حارس التجريبية"), ("direction", direction.Item1), ("accessTime", Day.AddDays(-(index + direction.Item2)).ToString("yyyy-MM-dd", Inv) + (direction.Item1 == "دخول" ? " 07:40" : " 15:20")), ("result", "مسموح"), ("reason", "دخول رسمي موثق"), ("status", "مغلق")))).ToList();
        changed += DemoDataSeeder.Merge(store, "access-control", accessPeople);
        foreach (var access in store.GetRecords("access-control").Where(DemoDataSeeder.IsDemo)) if (long.TryParse(access["personId"], out var personId)) store.AddRelation(personId, access.Id, "person-access", 0m, access["direction"], "");
        var rooms = store.GetRecords("rooms").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["name"]).ToList();
        var bookings = new List<DataRecord>();
        // Up to eight demo groups are taken from each of the three sources, in that order, and the
        // booking index runs on across sources.
        var sourceGroups = new[] { "rotations", "monthly-groups", "formations" }
            .SelectMany(source => store.GetRecords(source).Where(DemoDataSeeder.IsDemo).Take(8).Select(group => (source, group))).ToList();
        foreach (var (entry, index) in sourceGroups.Select((item, position) => (item, position)))
        {
            // Rooms are assigned in a cycle. An empty rooms list with any groups present causes a
            // division by zero.
            var room = rooms[index % rooms.Count];
            // groupId copies the group's parentId field rather than the group record's own Id, and
            // the group relation below uses that value.
            bookings.Add(R(("code", $"DEMO-BOOKING-{index + 1:000}"), ("roomId", room.Id.ToString(Inv)), ("room", room["name"]), ("groupId", entry.group["parentId"]), ("group", entry.group["group"]),
                ("day", entry.group["day"]), ("time", entry.group["time"]), ("teacher", entry.group["teacher"]), ("source", entry.source), ("status", "معتمد")));
        }
        changed += DemoDataSeeder.Merge(store, "room-bookings", bookings);
        foreach (var booking in store.GetRecords("room-bookings").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(booking["roomId"], out var roomId)) store.AddRelation(roomId, booking.Id, "room-booking", 0m, "معتمد", "");
            if (long.TryParse(booking["groupId"], out var groupId)) store.AddRelation(groupId, booking.Id, "group-room-booking", 0m, "معتمد", "");
        }
        return changed;
    }
}
