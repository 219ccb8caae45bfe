/*
 * Validates and books cashbox money operations inside the store's atomic block: single deposits or
 * withdrawals, transfers between two boxes, and a decision on transfers still awaiting approval.
 * Each entry point opens an online call scope and checks input and rights through the shared
 * private helpers. It then prepends the new or changed record to its collection, adds box
 * relations for movements and transfers, and appends an audit entry. The record is captured in a
 * local inside the lambda and returned after RunAtomic completes. EnsureCategoryDefaults seeds the
 * category list that PostMovement matches against.
 */
namespace BraveVio;

/// <summary>Validates cashbox movements and transfers before any relation or disk write.</summary>
internal static class CashboxOnlineWorkflow
{
    /// <summary>
    /// Only the two listed types pass. "صرف" is the outgoing type, which maps to direction "خروج"
    /// and is balance-checked; the other is incoming.
    /// </summary>
    internal static DataRecord PostMovement(DataStore store, DataRecord proposed, long cashboxId, string type, string user)
    {
        DataRecord posted = null!;
        store.RunAtomic(() =>
        {
            using var call = store.BeginOnlineCall(nameof(CashboxOnlineWorkflow), nameof(PostMovement), new { proposed, cashboxId, type, user });
            if (proposed.Id != 0) throw new InvalidOperationException("الحركة المالية الجديدة يجب أن تكون بلا معرف سابق.");
            if (type is not ("إيداع" or "صرف")) throw new InvalidOperationException("نوع حركة الصندوق غير صالح.");
            decimal amount = Money(proposed["amount"]);
            var box = Box(store, cashboxId);
            var direction = type == "صرف" ? "خروج" : "دخول";
            // Picks the first active category with the matching direction whose code equals the
            // proposed categoryKey or whose name equals the proposed category. For example, a
            // withdrawal with categoryKey "rent" matches the seeded outgoing "rent" entry,
            // provided it is still active.
            var category = store.GetRecords("cashbox-categories").FirstOrDefault(c => c["status"] == "نشط" && c["direction"] == direction && (c["code"] == proposed["categoryKey"] || c["name"] == proposed["category"]));
            // When no category matches, the fixed keys are used: "external-expenses" for
            // withdrawals and "external" for deposits. This key also drives the permission check
            // below.
            var category_key = category?["code"] ?? (type == "صرف" ? "external-expenses" : "external");
            if (!SecondaryWorkflowService.CanOperateBox(box, user, type == "صرف", category_key)) throw new InvalidOperationException("لا توجد صلاحية لهذه الحركة في الصندوق المحدد.");
            // Only withdrawals need cover. Deposits never read the balance.
            if (type == "صرف" && SecondaryWorkflowService.BoxBalance(store, box) < amount) throw new InvalidOperationException("رصيد الصندوق لا يكفي للصرف.");
            // The collector fields are always the posting user. The reference and reason are
            // copied unchanged from the proposal. The date is re-emitted in canonical yyyy-MM-dd
            // form.
            var record = new DataRecord { ["date"] = Date(proposed["date"]), ["amount"] = Format(amount), ["code"] = "CBM-" + Guid.NewGuid().ToString("N"), ["cashboxId"] = box.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["cashbox"] = box["name"], ["type"] = type, ["status"] = "معتمد", ["user"] = user, ["collectorUser"] = user, ["collectorName"] = PermissionRuntime.CurrentDisplayName, ["collectedOn"] = Date(proposed["date"]), ["category"] = category?["name"] ?? (type == "صرف" ? "مصاريف خارجية" : "مدفوعات خارجية"), ["categoryKey"] = category_key, ["sourceModule"] = category_key, ["reference"] = proposed["reference"], ["reason"] = proposed["reason"] };
            // Inserting at index 0 keeps the newest movement first in the stored list.
            var records = store.GetRecords("cashbox-movements"); records.Insert(0, record); store.SetRecords("cashbox-movements", records);
            store.AddRelation(box.Id, record.Id, "cashbox-movement", amount, type, record["reason"]);
            store.AppendAudit(user, type, "cashboxes", box["name"] + " • " + Format(amount)); posted = record; });
        return posted;
    }

    /// <summary>
    /// Administrator-only. The transfer is written directly with status "معتمد", so it never passes
    /// through DecideTransfer. The record is kept only after the distinct-box, active-box,
    /// allowed-target and source-balance checks all pass.
    /// </summary>
    internal static DataRecord PostTransfer(DataStore store, DataRecord proposed, long sourceId, long targetId, string user)
    {
        DataRecord posted = null!;
        store.RunAtomic(() =>
        {
            using var call = store.BeginOnlineCall(nameof(CashboxOnlineWorkflow), nameof(PostTransfer), new { proposed, sourceId, targetId, user });
            RequireManager();
            if (proposed.Id != 0 || sourceId == targetId) throw new InvalidOperationException("التحويل يتطلب صندوقين مختلفين وحركة جديدة.");
            var source = Box(store, sourceId); var target = Box(store, targetId); decimal amount = Money(proposed["amount"]);
            // The target rule runs before the balance check, so a disallowed target fails even
            // when funds suffice.
            AllowedTarget(source, target); if (SecondaryWorkflowService.BoxBalance(store, source) < amount) throw new InvalidOperationException("رصيد الصندوق المصدر لا يكفي للتحويل.");
            var record = new DataRecord { ["date"] = Date(proposed["date"]), ["amount"] = Format(amount), ["code"] = "CBT-" + Guid.NewGuid().ToString("N"), ["number"] = "CBT-" , ["fromId"] = source.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["toId"] = target.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["from"] = source["name"], ["to"] = target["name"], ["requestedBy"] = user, ["approvedBy"] = user, ["approvedAt"] = DateTime.UtcNow.ToString("O"), ["status"] = "معتمد", ["reference"] = proposed["reference"], ["reason"] = proposed["reason"] };
            // The number becomes the same GUID-based value as the code, e.g. "CBT-" followed by 32
            // hex digits.
            record["number"] = record["code"];
            var records = store.GetRecords("cashbox-transfers"); records.Insert(0, record); store.SetRecords("cashbox-transfers", records);
            // Both relations carry the full amount. The out side is on the source box and the in
            // side is on the target box.
            store.AddRelation(source.Id, record.Id, "cashbox-transfer-out", amount, "معتمد", ""); store.AddRelation(target.Id, record.Id, "cashbox-transfer-in", amount, "معتمد", "");
            store.AppendAudit(user, "تحويل بين الصناديق", "cashboxes", $"{source["name"]} ← {target["name"]} • {Format(amount)}"); posted = record; });
        return posted;
    }

    /// <summary>
    /// Acts only on transfers whose stored status is "بانتظار الاعتماد". Approval re-validates both
    /// boxes, the target rule and the source balance against current data. Rejection skips those
    /// checks.
    /// </summary>
    internal static DataRecord DecideTransfer(DataStore store, DataRecord transfer, string decision, string user)
    {
        DataRecord posted = null!;
        store.RunAtomic(() => { using var call = store.BeginOnlineCall(nameof(CashboxOnlineWorkflow), nameof(DecideTransfer), new { transfer, decision, user });
            RequireManager(); if (decision is not ("معتمد" or "مرفوض")) throw new InvalidOperationException("قرار التحويل غير صالح.");
            // The stored copy is looked up by Id in a freshly read list. Changes to it are
            // therefore saved when that same list is written back. The caller's object is not used
            // beyond its Id.
            var records = store.GetRecords("cashbox-transfers"); var record = records.FirstOrDefault(r => r.Id == transfer.Id) ?? throw new InvalidOperationException("التحويل غير موجود."); if (record["status"] != "بانتظار الاعتماد") throw new InvalidOperationException("سبق حسم هذا التحويل."); decimal amount = Money(record["amount"]);
            if (decision == "معتمد") { var source = Box(store, long.Parse(record["fromId"], System.Globalization.CultureInfo.InvariantCulture)); var target = Box(store, long.Parse(record["toId"], System.Globalization.CultureInfo.InvariantCulture)); AllowedTarget(source, target); if (SecondaryWorkflowService.BoxBalance(store, source) < amount) throw new InvalidOperationException("رصيد الصندوق المصدر لا يكفي للاعتماد."); }
            // The approver and timestamp are set for both outcomes, so a rejected transfer also
            // records who decided it.
            record["status"] = decision; record["approvedBy"] = user; record["approvedAt"] = DateTime.UtcNow.ToString("O"); store.SetRecords("cashbox-transfers", records); store.AppendAudit(user, decision == "معتمد" ? "اعتماد تحويل" : "رفض تحويل", "cashboxes", record["number"]); posted = record; });
        return posted;
    }

    /// <summary>
    /// The fixed sources and outlets of money that cashbox movements are booked under, added when
    /// missing, for the desktop's cashbox workspace and the Android client alike.
    /// </summary>
    internal static void EnsureCategoryDefaults(DataStore store)
    {
        // Seeding happens only when no online store is attached.
        if (store.Online is not null) return;
        var categories = store.GetRecords("cashbox-categories").ToList();
        DataRecord Category(string code, string name, string direction, bool fixedItem, string note) => new()
        {
            ["code"] = code, ["name"] = name, ["direction"] = direction,
            ["fixed"] = fixedItem ? "نعم" : "لا", ["status"] = "نشط", ["note"] = note
        };
        var defaults = new[]
        {
            Category("student-payments", "مدفوعات التلاميذ", "دخول", true, "مصدر ثابت لدفعات التلاميذ."),
            Category("registrations", "التسجيلات", "دخول", true, "مصدر ثابت لرسوم التسجيل."),
            Category("external", "مدفوعات خارجية", "دخول", true, "مصدر ثابت للمداخيل الخارجية."),
            Category("external-expenses", "مصاريف خارجية", "خروج", true, "مخرج ثابت للمصاريف."),
            Category("food", "التغذية", "خروج", false, ""), Category("cleaning", "التنظيف", "خروج", false, ""),
            Category("rent", "الكراء", "خروج", false, "")
        };
        bool changed = false;
        foreach (var item in defaults)
        {
            // Codes match case-insensitively, so an existing "FOOD" blocks adding "food". Existing
            // entries keep their name, status and note untouched.
            if (categories.Any(existing => existing["code"].Equals(item["code"], StringComparison.OrdinalIgnoreCase))) continue;
            categories.Add(item); changed = true;
        }
        // Writing back only when something was added avoids rewriting an unchanged list.
        if (changed) store.SetRecords("cashbox-categories", categories);
    }

    private static void RequireManager()
    {
        if (!PermissionRuntime.IsAdministrator) throw new InvalidOperationException("التحويل بين الصناديق متاح للمدير العام فقط.");
    }
    /// <summary>
    /// A box is usable when its status contains none of the three listed markers and is not exactly
    /// "لا". A missing box and an inactive box both raise the same error.
    /// </summary>
    private static DataRecord Box(DataStore store, long id) => store.GetRecords("cashboxes").FirstOrDefault(b => b.Id == id && !b["status"].Contains("معطل") && !b["status"].Contains("متوقف") && !b["status"].Contains("مغلق") && b["status"] != "لا") ?? throw new InvalidOperationException("الصندوق غير موجود أو غير نشط.");
    private static void AllowedTarget(DataRecord source, DataRecord target)
    {
        // Targets may be separated by commas, semicolons or line breaks. Blanks are dropped and
        // entries are trimmed. An empty list means any target is allowed.
        var allowed = new HashSet<string>(source["transferTargets"].Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
        // A target passes if either its code or its numeric Id is listed. For example, "MAIN; 7"
        // admits a box whose code is "main" or whose Id is 7.
        if (allowed.Count > 0 && !allowed.Contains(target["code"]) && !allowed.Contains(target.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))) throw new InvalidOperationException("الوجهة غير مسموحة لهذا الصندوق.");
    }
    private static decimal Money(string value)
    {
        // Amounts must be positive with at most two decimals. "12.50" passes as 12.50, while
        // "12.345" fails because rounding to 2 places changes it. Input is parsed with invariant
        // culture, so "12,5" is read with the comma as a group separator.
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0 || amount != decimal.Round(amount, 2)) throw new InvalidOperationException("أدخل مبلغاً موجباً بمنزلتين عشريتين كحد أقصى.");
        return amount;
    }
    /// <summary>
    /// Trailing zeros are dropped, so 12.50 is stored as "12.5" and 100.00 as "100".
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Only exact yyyy-MM-dd input is accepted. For example, "2024-2-5" fails, while a valid date
    /// is returned in the same format.
    /// </summary>
    private static string Date(string value) { if (!DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)) throw new InvalidOperationException("أدخل تاريخاً صحيحاً بالشكل YYYY-MM-DD."); return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
}
