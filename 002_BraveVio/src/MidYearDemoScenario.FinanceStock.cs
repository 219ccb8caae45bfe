/*
 * Seeds demo finance and stock records into a DataStore and wires them together with relations,
 * adding up the change counts that DemoDataSeeder.Merge returns. SeedFinance merges operating
 * charges, credits with their movements, cash supplies and withdrawals, and funding transfers. It
 * routes charges and already-stored teacher and employee payments through LinkExpenseToCash, which
 * records a cashbox outflow and relates it to both the cashbox and the source record.
 * SeedStockAndSales merges articles, then purchase and sales documents, then invoices built from
 * stored sales and losses built from stored articles. Each relation step reads records back from
 * the store after merging, so it uses their stored Ids.
 */
using System.Linq;

namespace BraveVio;

internal static partial class MidYearDemoScenario
{
    /// <summary>
    /// Returns the sum of Merge counts for every finance collection, including the transfers from
    /// SeedFundingTransfer; the cash links made by LinkExpenseToCash are not counted.
    /// </summary>
    private static int SeedFinance(DataStore store)
    {
        int changed = 0;

        // Each tuple is title, type, amount and cashbox code; the position sets code, date and
        // responsible, so index 2 becomes DEMO-CHG-003, dated Day minus 8 days, with responsible
        // "finance" because the index is even.
        var charges = new[]
        {
            ("إيجار مقر المدرسة", "إيجار", 85000m, "MAIN"),
            ("فاتورة الكهرباء والغاز", "خدمات", 18500m, "FIN"),
            ("اشتراك الهاتف الداخلي", "خدمات", 6500m, "FIN"),
            ("مواد نظافة", "تشغيل", 9200m, "ADM"),
            ("صيانة أجهزة الإعلام الآلي", "صيانة", 14500m, "FIN"),
            ("مستلزمات مكتبية", "تشغيل", 11800m, "ADM"),
            ("صيانة أجهزة التدفئة", "صيانة", 17000m, "MAIN"),
            ("طباعة مطويات مدرسية", "إشهار", 7600m, "ADM")
        }.Select((item, index) => R(
            ("code", $"DEMO-CHG-{index + 1:000}"),
            ("date", Day.AddDays(-index * 4).ToString("yyyy-MM-dd", Inv)),
            ("title", item.Item1),
            ("type", item.Item2),
            ("amount", item.Item3.ToString(Inv)),
            ("reference", $"CHG-{index + 1:000}"),
            ("responsible", index % 2 == 0 ? "finance" : "director"),
            ("cashboxCode", item.Item4),
            ("status", "مدفوع"),
            ("note", "مصروف تشغيلي معتمد"))).ToList();
        changed += DemoDataSeeder.Merge(store, "charges", charges);

        // Reads the charges back after merging so each cash link carries the stored record's Id;
        // every demo charge is linked, not just the ones merged in this call.
        foreach (var expense in store.GetRecords("charges").Where(DemoDataSeeder.IsDemo))
        {
            LinkExpenseToCash(store, expense, expense["cashboxCode"], "مصروف", expense["title"]);
        }

        var credits = Enumerable.Range(0, 6).Select(index =>
        {
            // Even indexes are half paid and odd ones fully paid: index 0 gives amount 10000, paid
            // 5000, remaining 5000; index 1 gives 12500 paid in full, remaining 0 and the settled
            // status.
            decimal amount = 10000m + index * 2500m;
            decimal paid = index % 2 == 0 ? amount / 2m : amount;
            return R(
                ("code", $"DEMO-CRD-{index + 1:000}"),
                ("date", Day.AddMonths(-2).AddDays(index).ToString("yyyy-MM-dd", Inv)),
                ("name", index % 2 == 0 ? $"ولي تلميذ تجريبي {index + 1}" : $"مورد تجريبي {index + 1}"),
                ("type", index % 2 == 0 ? "دين ولي" : "سلفة مورد"),
                ("amount", amount.ToString(Inv)),
                ("paid", paid.ToString(Inv)),
                ("remaining", (amount - paid).ToString(Inv)),
                ("due", Day.AddDays(20 + index).ToString("yyyy-MM-dd", Inv)),
                ("status", paid == amount ? "مسدد" : "قيد التحصيل"));
        }).ToList();
        changed += DemoDataSeeder.Merge(store, "credits", credits);

        // Sorting by the zero-padded code keeps movement numbering stable; each credit yields two
        // movements, a grant whose balance is the full amount and a repayment whose amount is the
        // paid value and whose balance is the remaining value.
        var movements = store.GetRecords("credits").Where(DemoDataSeeder.IsDemo).ToList().OrderBy(item => item["code"]).SelectMany((credit, index) => new[]
        {
            R(("code", $"DEMO-CRDM-{index + 1:000}-01"),
                ("date", credit["date"]),
                ("credit", credit["name"]),
                ("parentId", credit.Id.ToString(Inv)),
                ("type", "منح مبلغ"),
                ("amount", credit["amount"]),
                ("balance", credit["amount"]),
                ("status", "معتمد")),
            R(("code", $"DEMO-CRDM-{index + 1:000}-02"),
                ("date", Day.AddDays(-index).ToString("yyyy-MM-dd", Inv)),
                ("credit", credit["name"]),
                ("parentId", credit.Id.ToString(Inv)),
                ("type", "استرجاع مبلغ"),
                ("amount", credit["paid"]),
                ("balance", credit["remaining"]),
                ("status", "معتمد"))
        }).ToList();
        changed += DemoDataSeeder.Merge(store, "credit-movements", movements);
        foreach (var move in store.GetRecords("credit-movements").Where(DemoDataSeeder.IsDemo))
        {
            // The parent credit Id is stored as text in the movement, so it is parsed back before
            // it is used as a relation endpoint; movements whose parentId does not parse get no
            // relation.
            if (long.TryParse(move["parentId"], out long parentId))
            {
                store.AddRelation(parentId, move.Id, "credit-movement", N(move["amount"]), move["type"]);
            }
        }

        // Only teacher payments carrying the same paid status label the charges use are linked to
        // the FIN cashbox; the extra teacher payments and the employee payments below are linked
        // whatever their status. These payment records must already be in the store, or the loops
        // do nothing.
        foreach (var payment in store.GetRecords("teachers:دفعات الأساتذة").Where(DemoDataSeeder.IsDemo).ToList().Where(item => item["status"] == "مدفوع"))
        {
            LinkExpenseToCash(store, payment, "FIN", "راتب أستاذ", payment["person"]);
        }
        foreach (var payment in store.GetRecords("teachers:دفعات إضافية").Where(DemoDataSeeder.IsDemo))
        {
            LinkExpenseToCash(store, payment, "FIN", "دفعة أستاذ إضافية", payment["person"]);
        }
        foreach (var payment in store.GetRecords("employees:الدفعات").Where(DemoDataSeeder.IsDemo))
        {
            LinkExpenseToCash(store, payment, "FIN", "راتب موظف", payment["person"]);
        }

        // Supplies get amounts 15000, 20000, 25000 and 30000, and withdrawals get 8000, 11000 and
        // 14000; both leave balance empty and get no cashbox links or relations here.
        var supplies = Enumerable.Range(0, 4).Select(index => R(
            ("code", $"DEMO-SUP-{index + 1:000}"),
            ("date", Day.AddDays(-index * 6).ToString("yyyy-MM-dd", Inv)),
            ("type", "تغذية"),
            ("amount", (15000 + index * 5000).ToString(Inv)),
            ("balance", ""),
            ("responsible", "finance"),
            ("note", "مرجع تاريخي لحركة صندوق موثقة في نظام الصناديق"))).ToList();
        var withdrawals = Enumerable.Range(0, 3).Select(index => R(
            ("code", $"DEMO-WDR-{index + 1:000}"),
            ("date", Day.AddDays(-index * 8).ToString("yyyy-MM-dd", Inv)),
            ("type", "سحب"),
            ("amount", (8000 + index * 3000).ToString(Inv)),
            ("balance", ""),
            ("responsible", "finance"),
            ("note", "مرجع تاريخي لحركة صندوق موثقة في نظام الصناديق"))).ToList();
        changed += DemoDataSeeder.Merge(store, "cash-supplies", supplies);
        changed += DemoDataSeeder.Merge(store, "cash-withdrawals", withdrawals);

        changed += SeedFundingTransfer(store);
        return changed;
    }

    /// <summary>
    /// Builds one outgoing cashbox movement from a source record, reusing its date, amount and
    /// code. A source status containing the fragment "معل" makes the movement pending approval, and
    /// any other status makes it approved.
    /// </summary>
    private static void LinkExpenseToCash(DataStore store, DataRecord source, string boxCode, string kind, string label)
    {
        var movement = R(
            ("code", "DEMO-CASH-OUT-" + source["code"]),
            ("date", source["date"]),
            ("type", "صرف"),
            ("amount", source["amount"]),
            ("reference", source["code"]),
            ("reason", kind + ": " + label),
            ("user", "finance"),
            ("sourceModule", kind),
            ("sourceId", source.Id.ToString(Inv)),
            ("status", source["status"].Contains("معل", StringComparison.OrdinalIgnoreCase) ? "بانتظار الاعتماد" : "معتمد"));
        // First throws if no cashbox has this code; unlike SeedFundingTransfer, this lookup does
        // not filter to demo cashboxes.
        var box = store.GetRecords("cashboxes").First(item => item["code"] == boxCode);
        movement["cashboxId"] = box.Id.ToString(Inv);
        movement["cashbox"] = box["name"];
        DemoDataSeeder.Merge(store, "cashbox-movements", new[] { movement });

        // The movement is fetched again by code after Merge so that both relations use its stored
        // Id.
        var saved = FindCode(store, "cashbox-movements", movement["code"]);
        store.AddRelation(box.Id, saved.Id, "cashbox-movement", N(saved["amount"]), "صرف", saved["reason"]);
        store.AddRelation(source.Id, saved.Id, "service-cashbox-movement", N(saved["amount"]), saved["status"], kind);
    }

    /// <summary>
    /// Moves money from the REG cashbox into FIN, MAIN and ADM: 400000, 50000 and 30000, 480000 in
    /// total.
    /// </summary>
    private static int SeedFundingTransfer(DataStore store)
    {
        // ToDictionary throws if two demo cashboxes share a code, and the indexers below throw if
        // REG or a target code is missing.
        var boxes = store.GetRecords("cashboxes").Where(DemoDataSeeder.IsDemo).ToDictionary(item => item["code"]);
        var specs = new[]
        {
            ("DEMO-CBT-005", "TR-DEMO-005", "FIN", 400000m, "ترحيل تحصيلات الدراسة لتغطية الرواتب والتشغيل"),
            ("DEMO-CBT-006", "TR-DEMO-006", "MAIN", 50000m, "تمويل المصاريف العامة من التحصيلات"),
            ("DEMO-CBT-007", "TR-DEMO-007", "ADM", 30000m, "تمويل التشغيل الإداري من التحصيلات")
        };
        // Index 0 gives date Day minus 1 and reference TR-REF-005, matching the 005 in the spec's
        // own code and number.
        var transfers = specs.Select((spec, index) => R(
            ("code", spec.Item1),
            ("number", spec.Item2),
            ("date", Day.AddDays(-1 - index).ToString("yyyy-MM-dd", Inv)),
            ("fromId", boxes["REG"].Id.ToString(Inv)),
            ("toId", boxes[spec.Item3].Id.ToString(Inv)),
            ("from", boxes["REG"]["name"]),
            ("to", boxes[spec.Item3]["name"]),
            ("amount", spec.Item4.ToString(Inv)),
            ("reference", $"TR-REF-{index + 5:000}"),
            ("reason", spec.Item5),
            ("requestedBy", "finance"),
            ("approvedBy", "director"),
            ("approvedAt", Day.AddHours(12).ToString("O", Inv)),
            ("status", "معتمد"))).ToList();
        int changed = DemoDataSeeder.Merge(store, "cashbox-transfers", transfers);
        foreach (var spec in specs)
        {
            var saved = FindCode(store, "cashbox-transfers", spec.Item1);
            // Each transfer is related twice, as an outflow from REG and as an inflow to its
            // target box, both carrying the spec amount.
            store.AddRelation(boxes["REG"].Id, saved.Id, "cashbox-transfer-out", spec.Item4, "معتمد", spec.Item5);
            store.AddRelation(boxes[spec.Item3].Id, saved.Id, "cashbox-transfer-in", spec.Item4, "معتمد", spec.Item5);
        }
        return changed;
    }

    /// <summary>
    /// Returns the sum of Merge counts for articles, purchases, sales, invoices and losses; the
    /// relations it adds are not counted.
    /// </summary>
    private static int SeedStockAndSales(DataStore store)
    {
        int changed = 0;
        // Each tuple is name, category, quantity, buy price, sale price and minimum. The status is
        // under-minimum when quantity is at or below the minimum, so the paper reams (8 against
        // 10) are flagged and the printer ink (6 against 3) is not.
        var articles = new[]
        {
            ("كتاب الرياضيات الرابعة متوسط", "كتب", 42, 900m, 1250m, 10),
            ("كتاب الفيزياء الرابعة متوسط", "كتب", 35, 850m, 1200m, 10),
            ("كراس 96 صفحة", "أدوات مدرسية", 120, 70m, 100m, 25),
            ("قلم أزرق", "أدوات مدرسية", 180, 20m, 35m, 40),
            ("أوراق A4 - رزمة", "مكتبي", 8, 650m, 850m, 10),
            ("حبر طابعة أسود", "مكتبي", 6, 2800m, 3400m, 3),
            ("بطاقة تلميذ PVC", "بطاقات", 90, 55m, 100m, 20),
            ("حافظة ملفات", "مكتبي", 55, 90m, 140m, 15),
            ("آلة حاسبة علمية", "وسائل تعليمية", 14, 1300m, 1750m, 5),
            ("قميص مخبري", "وسائل تعليمية", 18, 1600m, 2100m, 5)
        }.Select((item, index) => R(
            ("code", $"DEMO-ART-{index + 1:000}"),
            ("barcode", $"6130000{index + 1:000}"),
            ("name", item.Item1),
            ("category", item.Item2),
            ("quantity", item.Item3.ToString(Inv)),
            ("buyPrice", item.Item4.ToString(Inv)),
            ("salePrice", item.Item5.ToString(Inv)),
            ("minimum", item.Item6.ToString(Inv)),
            ("status", item.Item3 <= item.Item6 ? "تحت الحد الأدنى" : "متاح"))).ToList();
        changed += DemoDataSeeder.Merge(store, "articles", articles);
        // Sorted by code so that a list position maps to an article: position 0 is DEMO-ART-001,
        // and the loss step needs at least five demo articles here.
        var savedArticles = store.GetRecords("articles").Where(DemoDataSeeder.IsDemo).ToList().OrderBy(item => item["code"]).ToList();

        changed += SeedDocuments(store, "purchases", 3, savedArticles, true);
        changed += SeedDocuments(store, "sales", 6, savedArticles, false);

        // Only the first four sales in code order get an invoice, and each copies that sale's
        // totals and status.
        var invoices = store.GetRecords("sales").Where(DemoDataSeeder.IsDemo).ToList()
            .OrderBy(item => item["code"]).Take(4).Select((sale, index) => R(
                ("code", $"DEMO-INV-{index + 1:000}"),
                ("number", $"FAC-2026-{index + 1:000}"),
                ("date", sale["date"]),
                ("customer", sale["customer"]),
                ("supplier", "مدرسة النموذج التجريبية"),
                ("method", "نقداً"),
                ("stamp", "0"),
                ("total", sale["total"]),
                ("tax", "0"),
                ("paid", sale["paid"]),
                ("remaining", sale["remaining"]),
                ("status", sale["status"]),
                ("sourceSaleId", sale.Id.ToString(Inv)),
                ("note", "فاتورة محلية مرتبطة بعملية البيع"))).ToList();
        changed += DemoDataSeeder.Merge(store, "invoices", invoices);
        foreach (var invoice in store.GetRecords("invoices").Where(DemoDataSeeder.IsDemo))
        {
            if (long.TryParse(invoice["sourceSaleId"], out long saleId))
                store.AddRelation(saleId, invoice.Id, "sale-invoice", N(invoice["total"]), invoice["status"]);
        }

        // Each tuple is article position, quantity and reason; the value is the quantity times the
        // article's buy price, so 2 × 900 = 1800, 5 × 20 = 100 and 1 × 650 = 650.
        var losses = new[] { (0, 2m, "تلف غلاف"), (3, 5m, "كسر أثناء الاستعمال"), (4, 1m, "رزمة رطبة") }
            .Select((item, index) =>
            {
                var article = savedArticles[item.Item1];
                return R(
                ("code", $"DEMO-LOSS-{index + 1:000}"),
                ("date", Day.AddDays(-10 - index).ToString("yyyy-MM-dd", Inv)),
                ("article", article["name"]),
                ("articleId", article.Id.ToString(Inv)),
                ("quantity", item.Item2.ToString(Inv)),
                ("value", (item.Item2 * N(article["buyPrice"])).ToString(Inv)),
                ("reason", item.Item3),
                ("responsible", "office"),
                ("status", "معتمد"));
            }).ToList();
        changed += DemoDataSeeder.Merge(store, "losses", losses);
        foreach (var loss in store.GetRecords("losses").Where(DemoDataSeeder.IsDemo))
        {
            // The loss is related to its article with the computed value; losses whose articleId
            // does not parse are skipped.
            if (long.TryParse(loss["articleId"], out long articleId))
                store.AddRelation(articleId, loss.Id, "article-loss", N(loss["value"]), "معتمد", loss["reason"]);
        }

        return changed;
    }
}
