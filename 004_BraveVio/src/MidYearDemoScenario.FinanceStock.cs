/*
 * Seeds demo finance, cashbox and stock records into a DataStore and wires them together with
 * relations, returning how many rows the merges changed. Each section follows the same order:
 * build rows with fixed DEMO- codes, merge them, then read the demo rows back from the store so
 * relations can use their stored Ids. SeedFinance also calls LinkExpenseToCash so that each charge
 * and each staff payment gets a matching cash-out movement. SeedFinance then calls
 * SeedFundingTransfer. SeedStockAndSales seeds articles, purchases, sales, invoices and losses.
 * Two lookups throw if a cashbox code they need is missing: the First call in LinkExpenseToCash
 * and the REG lookup in SeedFundingTransfer.
 */
namespace BraveVio;

/// <summary>بيانات تجريبية مرتبطة بالمالية والمحاسبة والمخزون والمطبوعات والمراجع.</summary>
internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Returns the sum of Merge results for charges, credits, credit movements, supplies,
    /// withdrawals and transfers; cash movements created through LinkExpenseToCash are not counted.
    /// </summary>
    private static int SeedFinance(DataStore store)
    {
        int changed = 0;
        // مصاريف مدفوعة ومرتبطة بالصناديق وليست سجلات يدوية معزولة.
        var charges = new[]
        {
            ("إيجار مقر المدرسة","إيجار",85000m,"MAIN"),
            ("فاتورة الكهرباء والغاز","خدمات",18500m,"FIN"),
            ("اشتراك الهاتف الداخلي","خدمات",6500m,"FIN"),
            ("مواد نظافة","تشغيل",9200m,"ADM"),
            ("صيانة أجهزة الإعلام الآلي","صيانة",14500m,"FIN"),
            ("مستلزمات مكتبية","تشغيل",11800m,"ADM"),
            ("صيانة أجهزة التدفئة","صيانة",17000m,"MAIN"),
            ("طباعة مطويات مدرسية","إشهار",7600m,"ADM")
        }.Select((item, index) => R(("code", $"DEMO-CHG-{index + 1:000}"), ("date", Day.AddDays(-index * 4).ToString("yyyy-MM-dd", Inv)), ("title", item.Item1), ("type", item.Item2), ("amount", item.Item3.ToString(Inv)), ("reference", $"CHG-{index + 1:000}"), ("responsible", index % 2 == 0 ? "finance" : "director"), ("cashboxCode", item.Item4), ("status", "مدفوع"), ("note", "مصروف تشغيلي معتمد"))).ToList();
        // Re-reading through GetRecords after the merge gives the stored records, whose Ids the
        // cash links need.
        changed += DemoDataSeeder.Merge(store, "charges", charges);
        foreach (DataRecord charge in store.GetRecords("charges").Where(DemoDataSeeder.IsDemo))
        {
            LinkExpenseToCash(store, charge, charge["cashboxCode"], "مصروف", charge["title"]);
        }

        // أرصدة تمثل تمكيناً أو قروضاً ولها عملية طرف ثانٍ مسددة جزئياً.
        var credits = Enumerable.Range(0, 6).Select(index =>
        {
            // Index 0 gives amount 10000 and paid 5000, so 5000 remains. Index 1 gives 12500,
            // fully paid, so 0 remains and the record takes the paid status.
            decimal amount = 10000m + index * 2500m;
            decimal paid = index % 2 == 0 ? amount / 2 : amount;
            return R(("code", $"DEMO-CRD-{index + 1:000}"), ("date", Day.AddMonths(-2).AddDays(index).ToString("yyyy-MM-dd", Inv)), ("name", index % 2 == 0 ? $"ولي تلميذ تجريبي {index + 1}" : $"مورد تجريبي {index + 1}"), ("type", index % 2 == 0 ? "دين ولي" : "سلفة مورد"), ("amount", amount.ToString(Inv)), ("paid", paid.ToString(Inv)), ("remaining", (amount - paid).ToString(Inv)), ("due", Day.AddDays(20 + index).ToString("yyyy-MM-dd", Inv)), ("status", paid == amount ? "مسدد" : "قيد التحصيل"));
        }).ToList();
        changed += DemoDataSeeder.Merge(store, "credits", credits);
        // Each credit yields two movements. The first is a grant with balance equal to the amount.
        // The second is a repayment whose amount is the paid value and whose balance is the
        // remaining value. Ordering by code keeps the DEMO-CRDM numbering tied to the same credit
        // on every run.
        var credMoves = store.GetRecords("credits").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).SelectMany((credit, index) => new[]
        {
            R(("code", $"DEMO-CRDM-{index + 1:000}-01"), ("date", credit["date"]), ("credit", credit["name"]), ("parentId", credit.Id.ToString(Inv)), ("type", "منح مبلغ"), ("amount", credit["amount"]), ("balance", credit["amount"]), ("status", "معتمد")),
            R(("code", $"DEMO-CRDM-{index + 1:000}-02"), ("date", Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)), ("credit", credit["name"]), ("parentId", credit.Id.ToString(Inv)), ("type", "استرجاع مبلغ"), ("amount", credit["paid"]), ("balance", credit["remaining"]), ("status", "معتمد"))
        }).ToList();
        changed += DemoDataSeeder.Merge(store, "credit-movements", credMoves);
        foreach (DataRecord move in store.GetRecords("credit-movements").Where(DemoDataSeeder.IsDemo))
        {
            // The relation links a movement to its credit only when parentId parses as a number;
            // otherwise the movement is skipped.
            if (long.TryParse(move["parentId"], out long creditId)) store.AddRelation(creditId, move.Id, "credit-movement", N(move["amount"]), move["type"], "");
        }

        // ربط دفعات الرواتب المحلية بالصندوق دون تكرار الصفوف الموجودة.
        foreach (DataRecord payment in store.GetRecords("teachers:دفعات الأساتذة").Where(DemoDataSeeder.IsDemo).ToList().Where(item => item["status"] == "مدفوع"))
        {
            // Only demo teacher payments whose status equals the paid value are linked. Extra
            // teacher payments and employee payments below are linked regardless of status, all to
            // the FIN cashbox.
            LinkExpenseToCash(store, payment, "FIN", "راتب أستاذ", payment["person"]);
        }
        foreach (DataRecord payment in store.GetRecords("teachers:دفعات إضافية").Where(DemoDataSeeder.IsDemo)) LinkExpenseToCash(store, payment, "FIN", "دفعة أستاذ إضافية", payment["person"]);
        foreach (DataRecord payment in store.GetRecords("employees:الدفعات").Where(DemoDataSeeder.IsDemo)) LinkExpenseToCash(store, payment, "FIN", "راتب موظف", payment["person"]);

        // Supplies come to 15000, 20000, 25000 and 30000. Withdrawals come to 8000, 11000 and
        // 14000. Both leave balance empty.
        var supplies = Enumerable.Range(0, 4).Select(index => R(("code", $"DEMO-SUP-{index + 1:000}"), ("date", Day.AddDays(-index * 6).ToString("yyyy-MM-dd", Inv)), ("type", "تغذية"), ("amount", (15000 + index * 5000).ToString(Inv)), ("balance", ""), ("responsible", "finance"), ("note", "مرجع تاريخي لحركة صندوق موثقة في نظام الصناديق"))).ToList();
        var withdrawals = Enumerable.Range(0, 3).Select(index => R(("code", $"DEMO-WDR-{index + 1:000}"), ("date", Day.AddDays(-index * 8).ToString("yyyy-MM-dd", Inv)), ("type", "سحب"), ("amount", (8000 + index * 3000).ToString(Inv)), ("balance", ""), ("responsible", "finance"), ("note", "مرجع تاريخي لحركة صندوق موثقة في نظام الصناديق"))).ToList();
        changed += DemoDataSeeder.Merge(store, "cash-supplies", supplies);
        changed += DemoDataSeeder.Merge(store, "cash-withdrawals", withdrawals);
        changed += SeedFundingTransfer(store);
        return changed;
    }

    /// <summary>
    /// Creates one cash-out movement for a source record in the cashbox whose code is boxCode. It
    /// then adds a relation from the box and a relation from the source to that movement.
    /// </summary>
    private static void LinkExpenseToCash(DataStore store, DataRecord source, string boxCode, string kind, string label)
    {
        // The movement code is derived from the source code, so the same source always produces
        // the same movement code. A source status containing the given substring yields a pending
        // status; any other status yields the approved one.
        DataRecord move = R(("code", "DEMO-CASH-OUT-" + source["code"]), ("date", source["date"]), ("type", "صرف"), ("amount", source["amount"]), ("reference", source["code"]), ("reason", kind + ": " + label), ("user", "finance"), ("sourceModule", kind), ("sourceId", source.Id.ToString(Inv)), ("status", source["status"].Contains("معل", StringComparison.OrdinalIgnoreCase) ? "بانتظار الاعتماد" : "معتمد"));
        // Searches all cashboxes, not only demo ones, and First throws when no box has this code.
        DataRecord box = store.GetRecords("cashboxes").First(item => item["code"] == boxCode);
        move["cashboxId"] = box.Id.ToString(Inv); move["cashbox"] = box["name"];
        // The Merge result is discarded, so these movements do not add to the caller's change
        // count.
        DemoDataSeeder.Merge(store, "cashbox-movements", [move]);
        // The movement is fetched again by code so the relations use the stored record's Id.
        DataRecord saved = FindCode(store, "cashbox-movements", move["code"]);
        store.AddRelation(box.Id, saved.Id, "cashbox-movement", N(saved["amount"]), "صرف", saved["reason"]);
        store.AddRelation(source.Id, saved.Id, "service-cashbox-movement", N(saved["amount"]), saved["status"], kind);
    }
    private static int SeedFundingTransfer(DataStore store)
    {
        // ToDictionary throws if two demo cashboxes share a code. The REG lookups below throw if
        // no demo cashbox has that code.
        var boxes = store.GetRecords("cashboxes").Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        var specs = new[]
        {
            ("DEMO-CBT-005","TR-DEMO-005","FIN",400000m,"ترحيل تحصيلات الدراسة لتغطية الرواتب والتشغيل"),
            ("DEMO-CBT-006","TR-DEMO-006","MAIN",50000m,"تمويل المصاريف العامة من التحصيلات"),
            ("DEMO-CBT-007","TR-DEMO-007","ADM",30000m,"تمويل التشغيل الإداري من التحصيلات")
        };
        // Every transfer leaves REG. Dates step back one day per row from Day minus one.
        // References start at TR-REF-005 because of index + 5.
        var rows = specs.Select((spec, index) => R(("code", spec.Item1), ("number", spec.Item2), ("date", Day.AddDays(-1 - index).ToString("yyyy-MM-dd", Inv)), ("fromId", boxes["REG"].Id.ToString(Inv)), ("toId", boxes[spec.Item3].Id.ToString(Inv)), ("from", boxes["REG"]["name"]), ("to", boxes[spec.Item3]["name"]), ("amount", spec.Item4.ToString(Inv)), ("reference", $"TR-REF-{index + 5:000}"), ("reason", spec.Item5), ("requestedBy", "finance"), ("approvedBy", "director"), ("approvedAt", Day.AddHours(12).ToString("O", Inv)), ("status", "معتمد"))).ToList();
        int changed = DemoDataSeeder.Merge(store, "cashbox-transfers", rows);
        foreach (var spec in specs)
        {
            DataRecord transfer = FindCode(store, "cashbox-transfers", spec.Item1);
            // Each transfer gets an outgoing relation from REG and an incoming relation to its
            // target box, both carrying the spec amount rather than the stored amount.
            store.AddRelation(boxes["REG"].Id, transfer.Id, "cashbox-transfer-out", spec.Item4, "معتمد", spec.Item5);
            store.AddRelation(boxes[spec.Item3].Id, transfer.Id, "cashbox-transfer-in", spec.Item4, "معتمد", spec.Item5);
        }
        return changed;
    }
    private static int SeedStockAndSales(DataStore store)
    {
        int changed = 0;
        // An article is marked below minimum when quantity is at most the minimum. For example,
        // the paper rows give 8 ≤ 10 and fall below, while the ink rows give 6 > 3 and stay
        // available.
        var articles = new[]
        {
            ("كتاب الرياضيات الرابعة متوسط","كتب",42,900m,1250m,10),("كتاب الفيزياء الرابعة متوسط","كتب",35,850m,1200m,10),("كراس 96 صفحة","أدوات مدرسية",120,70m,100m,25),("قلم أزرق","أدوات مدرسية",180,20m,35m,40),("أوراق A4 - رزمة","مكتبي",8,650m,850m,10),("حبر طابعة أسود","مكتبي",6,2800m,3400m,3),("بطاقة تلميذ PVC","بطاقات",90,55m,100m,20),("حافظة ملفات","مكتبي",55,90m,140m,15),("آلة حاسبة علمية","وسائل تعليمية",14,1300m,1750m,5),("قميص مخبري","وسائل تعليمية",18,1600m,2100m,5)
        }.Select((item, index) => R(("code", $"DEMO-ART-{index + 1:000}"), ("barcode", $"6130000{index + 1:000}"), ("name", item.Item1), ("category", item.Item2), ("quantity", item.Item3.ToString(Inv)), ("buyPrice", item.Item4.ToString(Inv)), ("salePrice", item.Item5.ToString(Inv)), ("minimum", item.Item6.ToString(Inv)), ("status", item.Item3 <= item.Item6 ? "تحت الحد الأدنى" : "متاح"))).ToList();
        changed += DemoDataSeeder.Merge(store, "articles", articles);
        // Ordering by code makes positions stable, so the loss specs below can address articles by
        // index; index 0 is DEMO-ART-001.
        var savedArticles = store.GetRecords("articles").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).ToList();
        // Three purchase documents are requested with the flag true and six sale documents with
        // false, all drawing on the saved articles.
        changed += SeedDocuments(store, "purchases", 3, savedArticles, true);
        changed += SeedDocuments(store, "sales", 6, savedArticles, false);
        // Only the first four demo sales by code receive invoices. Each invoice copies the sale's
        // total, paid, remaining and status, with stamp and tax set to 0.
        var demoSales = store.GetRecords("sales").Where(DemoDataSeeder.IsDemo).OrderBy(item => item["code"]).Take(4).ToList();
        var invoices = demoSales.Select((sale, index) => R(("code", $"DEMO-INV-{index + 1:000}"), ("number", $"FAC-2026-{index + 1:000}"), ("date", sale["date"]), ("customer", sale["customer"]), ("supplier", "مدرسة الأمل النموذجية"), ("method", "نقداً"), ("stamp", "0"), ("total", sale["total"]), ("tax", "0"), ("paid", sale["paid"]), ("remaining", sale["remaining"]), ("status", sale["status"]), ("sourceSaleId", sale.Id.ToString(Inv)), ("note", "فاتورة محلية مرتبطة بعملية البيع"))).ToList();
        changed += DemoDataSeeder.Merge(store, "invoices", invoices);
        foreach (DataRecord bill in store.GetRecords("invoices").Where(DemoDataSeeder.IsDemo))
        {
            // Links each invoice to its sale when sourceSaleId parses.
            if (long.TryParse(bill["sourceSaleId"], out long saleId)) store.AddRelation(saleId, bill.Id, "sale-invoice", N(bill["total"]), bill["status"], "");
        }
        var lossSpecs = new[] { (0, 2m, "تلف غلاف"), (3, 5m, "كسر أثناء الاستعمال"), (4, 1m, "رزمة رطبة") };
        // Loss value is quantity times the article's buyPrice. Article 0 gives 2 × 900 = 1800,
        // article 3 gives 5 × 20 = 100, and article 4 gives 1 × 650 = 650. Indexing throws if
        // fewer than five demo articles are stored.
        var losses = lossSpecs.Select((item, index) => { var article = savedArticles[item.Item1]; return R(("code", $"DEMO-LOSS-{index + 1:000}"), ("date", Day.AddDays(-10 - index).ToString("yyyy-MM-dd", Inv)), ("article", article["name"]), ("articleId", article.Id.ToString(Inv)), ("quantity", item.Item2.ToString(Inv)), ("value", (item.Item2 * N(article["buyPrice"])).ToString(Inv)), ("reason", item.Item3), ("responsible", "office"), ("status", "معتمد")); }).ToList();
        changed += DemoDataSeeder.Merge(store, "losses", losses);
        foreach (DataRecord loss in store.GetRecords("losses").Where(DemoDataSeeder.IsDemo))
        {
            // Each parsed loss is related to its article with the loss value and reason.
            if (long.TryParse(loss["articleId"], out long articleId)) store.AddRelation(articleId, loss.Id, "article-loss", N(loss["value"]), "معتمد", loss["reason"]);
        }
        return changed;
    }
}
