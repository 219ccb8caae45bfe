/*
 * Records student and group tuition payments, their cashbox deposits, cancellations and moves
 * between groups, and keeps three linked record lists in step: the canonical student-payments
 * list, per-module group-payment mirror lists, and cashbox movements, plus relation entries that
 * tie them together. Each posting, cancelling, transferring and movement method first checks
 * store.OnlineNeedsAtomic, reruns itself inside store.RunAtomic when it is set, and otherwise
 * opens a BeginOnlineCall scope for its work. PostGroupPayment saves a group-payment row, builds
 * or updates a linked student payment and passes it to PostStudentPayment. PostStudentPayment
 * assigns codes, picks a collection cashbox, upserts the deposit movement and refreshes the group
 * mirror. CancelStudentPayment and TransferStudentPayment later edit those same linked records,
 * and CashTotals sums approved movements. Most writes read a whole list, change it and set the
 * whole list back.
 */
namespace BraveVio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal static class FinancialWorkflow
{
    /// <summary>
    /// Module key of the canonical payment list. Movements made for a payment store this key as
    /// sourceModule, and CancelStudentPayment and TransferStudentPayment use it to find them.
    /// </summary>
    internal const string StudentPaymentsKey = "student-payments";
    /// <summary>
    /// Module key of the movement list that UpsertCashboxMovement writes and CashTotals reads.
    /// </summary>
    internal const string CashboxMovementsKey = "cashbox-movements";

    /// <summary>
    /// Returns true only when a deposit movement was written to an active cashbox. It returns false
    /// after saving the payment with an invalid-amount status when the amount is not positive, or
    /// with a pending status when no box could be found. The group argument is optional; without
    /// it, no group relation is added and no mirror is made.
    /// </summary>
    internal static bool PostStudentPayment(DataStore store, DataRecord student, DataRecord payment,
        string sourceLabel, DataRecord? group = null)
    {
        // The lambda cannot return a value, so the nested call's result is carried out through the
        // captured local.
        if (store.OnlineNeedsAtomic)
        {
            var onlineResult = false;
            store.RunAtomic(() =>
                onlineResult = PostStudentPayment(store, student, payment, sourceLabel, group));
            return onlineResult;
        }
        // The scope is disposed when the method leaves, so it also covers every early return
        // below.
        using var operation = store.BeginOnlineCall(
            nameof(FinancialWorkflow),
            nameof(PostStudentPayment),
            new { student, payment, sourceLabel, group });
        // Number returns 0 for blank or unreadable text, so a missing amount takes this branch.
        // The payment is still saved, but no relation or movement is made.
        var amount = Number(payment["amount"]);
        if (amount <= 0)
        {
            payment["status"] = "غير معتمد - مبلغ غير صالح";
            PersistPayment(store, payment);
            return false;
        }
        payment["student"] = WorkspaceUi.Display(student);
        payment["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture);
        payment["date"] = Date(payment["date"]);
        // A blank status, or the pending no-cashbox status left by an earlier failed post, becomes
        // paid. Any other status, including a cancelled one, is kept, so a retried post clears
        // only the pending mark.
        payment["status"] = string.IsNullOrWhiteSpace(payment["status"])
                            || payment["status"] == "معلّق - لا يوجد صندوق تحصيل نشط" ? "مدفوع" : payment["status"];
        payment["kind"] = string.IsNullOrWhiteSpace(payment["kind"]) ? "نقدي" : payment["kind"];
        payment["source"] = sourceLabel;
        // The collector name falls back from collectorName to collectedBy to collectorUser. All
        // three name fields are then written with the same value, so later readers agree on who
        // collected.
        var collectorUser = payment["collectorUser"].Trim();
        var collectorName = string.IsNullOrWhiteSpace(payment["collectorName"])
            ? payment["collectedBy"].Trim()
            : payment["collectorName"].Trim();
        if (string.IsNullOrWhiteSpace(collectorName)) collectorName = collectorUser;
        payment["collectorUser"] = collectorUser;
        payment["collectorName"] = collectorName;
        payment["collectedBy"] = collectorName;
        // Group fields are only written when a group is given; otherwise any values already on the
        // payment stay.
        if (group is not null)
        {
            payment["group"] = WorkspaceUi.Display(group);
            payment["groupId"] = group.Id.ToString(CultureInfo.InvariantCulture);
        }
        // The first save gives a new record its Id. The PAY-/REC- codes are made from that Id,
        // which is why the record is saved a second time after they are set. For example, Id 42
        // gives "PAY-000042". Whether it needs them is read before that save, which fills a
        // blank code with the store's own numbering.
        var needsCode = string.IsNullOrWhiteSpace(payment["code"]);
        PersistPayment(store, payment);
        if (needsCode)
        {
            payment["code"] = $"PAY-{payment.Id:000000}";
            payment["receipt"] = string.IsNullOrWhiteSpace(payment["receipt"]) ? $"REC-{payment.Id:000000}" : payment["receipt"];
            PersistPayment(store, payment);
        }
        // Relations use the amount parsed at the start, not a value re-read after saving.
        store.AddRelation(student.Id, payment.Id, "student-payment", amount, payment["status"], sourceLabel);
        if (group is not null) store.AddRelation(group.Id, payment.Id, "group-payment", amount, payment["status"], sourceLabel);
        var reason = "دفع التلميذ: " + WorkspaceUi.Display(student) + " • " + payment["group"];
        // The movement code is fixed per payment, so a repeat post updates the same movement
        // through UpsertCashboxMovement's code lookup instead of adding a second one; Id 42 gives
        // "PAY-CASH-000042". The preferred box code comes from the studentPaymentCashbox setting,
        // default "REG". The source module is "registrations" when the origin module or the source
        // label points to registration, and the student-payments key otherwise. A status
        // containing the cancelled stem gives the movement a cancelled status; any other status
        // gives it the approved one.
        var movement = UpsertCashboxMovement(store,
            $"PAY-CASH-{payment.Id:000000}", payment["date"],
            ResolveCollectionBoxCode(store, collectorUser,
                store.Data.Settings.GetValueOrDefault("studentPaymentCashbox", "REG"),
                payment["originModule"].Equals("registrations", StringComparison.OrdinalIgnoreCase)
                || sourceLabel.Contains("تسجيل", StringComparison.OrdinalIgnoreCase) ? "registrations" : StudentPaymentsKey), "إيداع", amount,
            payment["receipt"],
            reason, string.IsNullOrWhiteSpace(collectorName) ? sourceLabel : collectorName,
            StudentPaymentsKey, payment.Id,
            payment["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase) ? "ملغى" : "معتمد", collectorUser);
        // Null here means no active box matched the resolved code, or the amount or type was
        // refused. The payment is kept as pending and still mirrored to its group list, but it has
        // no cashbox link.
        if (movement is null)
        {
            payment["status"] = "معلّق - لا يوجد صندوق تحصيل نشط";
            PersistPayment(store, payment);
            MirrorStudentPayment(store, payment, group, sourceLabel);
            return false;
        }
        // The payment keeps the box name, box Id and movement Id so it can be traced to its cash
        // entry without searching movements.
        payment["cashbox"] = movement["cashbox"];
        payment["cashboxId"] = movement["cashboxId"];
        payment["cashboxMovementId"] = movement.Id.ToString(CultureInfo.InvariantCulture);
        PersistPayment(store, payment);
        store.AddRelation(payment.Id, movement.Id, "payment-cashbox-movement", amount, movement["status"], sourceLabel);
        MirrorStudentPayment(store, payment, group, sourceLabel);
        return true;
    }

    /// <summary>
    /// Returns the linked student payment when its post succeeded and null otherwise. The
    /// group-payment row and its relation are saved either way.
    /// </summary>
    internal static DataRecord? PostGroupPayment(DataStore store, DataRecord group, DataRecord student,
        DataRecord groupPayment, string groupModule, string sourceLabel)
    {
        if (store.OnlineNeedsAtomic)
        {
            DataRecord? onlineResult = null;
            store.RunAtomic(() =>
                onlineResult = PostGroupPayment(store, group, student, groupPayment, groupModule, sourceLabel));
            return onlineResult;
        }
        using var operation = store.BeginOnlineCall(
            nameof(FinancialWorkflow),
            nameof(PostGroupPayment),
            new { group, student, groupPayment, groupModule, sourceLabel });
        // The amount is not checked here; PostStudentPayment later refuses a non-positive one.
        var amount = Number(groupPayment["amount"]);
        groupPayment["student"] = WorkspaceUi.Display(student);
        groupPayment["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture);
        groupPayment["group"] = WorkspaceUi.Display(group);
        groupPayment["parentId"] = group.Id.ToString(CultureInfo.InvariantCulture);
        groupPayment["date"] = Date(groupPayment["date"]);
        groupPayment["status"] = string.IsNullOrWhiteSpace(groupPayment["status"]) ? "مدفوع" : groupPayment["status"];
        // Mirror lists are keyed per group module; for example, module "monthly-groups" gives
        // "group-payments:monthly-groups".
        var groupPaymentsKey = $"group-payments:{groupModule}";
        var needsCode = string.IsNullOrWhiteSpace(groupPayment["code"]);
        Persist(store, groupPaymentsKey, groupPayment);
        if (needsCode)
        {
            groupPayment["code"] = $"GPAY-{groupPayment.Id:000000}";
            groupPayment["receipt"] = string.IsNullOrWhiteSpace(groupPayment["receipt"]) ? $"REC-{groupPayment.Id:000000}" : groupPayment["receipt"];
            Persist(store, groupPaymentsKey, groupPayment);
        }
        store.AddRelation(group.Id, groupPayment.Id, "group-payment", amount, groupPayment["status"], sourceLabel);
        var payments = store.GetRecords(StudentPaymentsKey);
        // The linked student payment is found by the originModule/originId pair that points back
        // at this group-payment row. Reposting the same group payment therefore updates it instead
        // of creating a duplicate.
        var studentPayment = payments.FirstOrDefault(item => item["originModule"] == groupPaymentsKey
                                                             && item["originId"] == groupPayment.Id.ToString(CultureInfo.InvariantCulture));
        if (studentPayment is null)
        {
            studentPayment = new DataRecord();
            payments.Insert(0, studentPayment);
        }
        studentPayment["date"] = groupPayment["date"];
        studentPayment["student"] = WorkspaceUi.Display(student);
        studentPayment["group"] = WorkspaceUi.Display(group);
        studentPayment["amount"] = groupPayment["amount"];
        studentPayment["kind"] = "دفع فوج";
        studentPayment["status"] = groupPayment["status"];
        studentPayment["receipt"] = groupPayment["receipt"];
        studentPayment["originModule"] = groupPaymentsKey;
        studentPayment["originId"] = groupPayment.Id.ToString(CultureInfo.InvariantCulture);
        // The list is stored with the new or updated entry before it is posted, so
        // PostStudentPayment works on a record that is already in the list.
        store.SetRecords(StudentPaymentsKey, payments);
        return PostStudentPayment(store, student, studentPayment, sourceLabel, group) ? studentPayment : null;
    }

    /// <summary>
    /// Throws InvalidOperationException when the reason is blank, the payment is not in the stored
    /// list, it is already cancelled, a linked cashbox is missing, or a box's balance cannot cover
    /// the deposits to be reversed. All checks run before any write, so a refusal leaves every
    /// record unchanged.
    /// </summary>
    internal static void CancelStudentPayment(DataStore store, DataRecord payment, string reason)
    {
        if (store.OnlineNeedsAtomic) { store.RunAtomic(() => CancelStudentPayment(store, payment, reason)); return; }
        using var operation = store.BeginOnlineCall(nameof(FinancialWorkflow), nameof(CancelStudentPayment), new { payment, reason });
        // Validation and every write run inside a single RunAtomic block, so the payment, its
        // movements and its mirror change together.
        store.RunAtomic(() =>
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("اكتب سبب إلغاء الوصل.");
            // Work is done on the stored copy rather than the caller's object, which is only
            // updated at the end.
            var current = store.GetRecords(StudentPaymentsKey).FirstOrDefault(p => p.Id == payment.Id) ?? throw new InvalidOperationException("الوصل غير موجود.");
            if (current["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("الوصل ملغى بالفعل.");
            var movements = store.GetRecords(CashboxMovementsKey);
            var originalMovements = movements.Where(item => item["sourceModule"] == StudentPaymentsKey
                                                            && item["sourceId"] == current.Id.ToString(CultureInfo.InvariantCulture)).ToList();
            // Approved deposits are grouped by box, and each box must hold the sum it would give
            // back. For example, deposits of 300 and 200 into one box need a balance of at least
            // 500.
            foreach (var deposits in originalMovements.Where(m => m["type"] == "إيداع" && m["status"] == "معتمد").GroupBy(m => m["cashboxId"]))
            {
                var cashbox = store.GetRecords("cashboxes").FirstOrDefault(b => b.Id.ToString(CultureInfo.InvariantCulture) == deposits.Key)
                              ?? throw new InvalidOperationException("صندوق الوصل غير موجود.");
                if (SecondaryWorkflowService.BoxBalance(store, cashbox) < deposits.Sum(m => Number(m["amount"])))
                    throw new InvalidOperationException("رصيد الصندوق لا يكفي لإرجاع مبلغ الوصل؛ أعد المبلغ إلى الصندوق أولاً.");
            }
            current["status"] = "ملغى";
            current["cancellationReason"] = reason;
            current["cancelledAt"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
            PersistPayment(store, current);
            // Every linked movement of any type is marked cancelled and keeps its original reason
            // with the cancel reason appended. Nothing is deleted, and CashTotals stops counting
            // these movements because it only sums approved ones.
            foreach (var movement in originalMovements)
            {
                movement["status"] = "ملغى";
                movement["reason"] = movement["reason"] + " • إلغاء: " + reason;
            }
            if (originalMovements.Count > 0) store.SetRecords(CashboxMovementsKey, movements);
            // The mirror is reached through originModule/originId. A blank module, an unparsable
            // Id or a missing row just skips this step.
            if (!string.IsNullOrWhiteSpace(current["originModule"])
                && long.TryParse(current["originId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mirrorId))
            {
                var mirrors = store.GetRecords(current["originModule"]);
                var mirror = mirrors.FirstOrDefault(item => item.Id == mirrorId);
                if (mirror is not null)
                {
                    mirror["status"] = "ملغى";
                    mirror["cancellationReason"] = reason;
                    store.SetRecords(current["originModule"], mirrors);
                }
            }
            // Copying the result onto the caller's instance lets whoever holds that object see the
            // cancellation without reloading.
            payment["status"] = current["status"];
            payment["cancellationReason"] = reason;
            payment["cancelledAt"] = current["cancelledAt"];
        });
    }

    /// <summary>
    /// يحوّل وصل دفعة التلميذ بدقة إلى الفوج الجديد مع الحفاظ على سجل التحصيل
    /// ودوره في السجل الفردي والصندوق. تمنع الحركة المرتبطة تلقائياً من التكرار.
    /// </summary>
    internal static bool TransferStudentPayment(DataStore store, DataRecord payment,
        DataRecord targetGroup, string targetModuleKey, string sourceLabel,
        StudentPaymentPeriod? targetPeriod = null)
    {
        if (store.OnlineNeedsAtomic)
        {
            var onlineResult = false;
            store.RunAtomic(() =>
                onlineResult = TransferStudentPayment(store, payment, targetGroup, targetModuleKey, sourceLabel, targetPeriod));
            return onlineResult;
        }
        using var operation = store.BeginOnlineCall(
            nameof(FinancialWorkflow),
            nameof(TransferStudentPayment),
            new { payment, targetGroup, targetModuleKey, sourceLabel, targetPeriod });
        // Returns false with nothing changed when either Id is not positive, the module key is
        // blank, or the payment is not a tuition payment.
        if (payment.Id <= 0 || targetGroup.Id <= 0 || string.IsNullOrWhiteSpace(targetModuleKey)
            || !StudentPaymentService.IsTuitionPayment(payment))
            return false;
        var amount = Number(payment["amount"]);
        if (targetPeriod is not null)
        {
            // With a target period, the amount must be positive and no more than the period's due.
            // The remainder is max(0, due − amount); for example, due 1500 and amount 1000 store
            // "500". The day is set to "1" only for the monthly-groups module.
            if (!targetPeriod.IsPayable || amount <= 0 || amount > targetPeriod.Due) return false;
            payment["period"] = targetPeriod.Key;
            payment["periodLabel"] = targetPeriod.Label;
            payment["roundNumber"] = targetPeriod.RoundNumber?.ToString(CultureInfo.InvariantCulture) ?? "";
            payment["month"] = targetPeriod.Month;
            payment["sessions"] = "";
            payment["sessionsTotal"] = targetPeriod.TotalSessions.ToString(CultureInfo.InvariantCulture);
            payment["sessionsCompleted"] = targetPeriod.CompletedSessions.ToString(CultureInfo.InvariantCulture);
            payment["day"] = targetModuleKey == "monthly-groups" ? "1" : "";
            payment["tariff"] = targetPeriod.Tariff.ToString("0.##", CultureInfo.InvariantCulture);
            payment["paidBefore"] = targetPeriod.Paid.ToString("0.##", CultureInfo.InvariantCulture);
            payment["remainingAfter"] = Math.Max(0, targetPeriod.Due - amount).ToString("0.##", CultureInfo.InvariantCulture);
        }
        // The relation to the old group is removed only when the stored groupId parses.
        if (long.TryParse(payment["groupId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var oldGroupId))
            store.RemoveRelation(oldGroupId, payment.Id, "group-payment");
        var oldModuleKey = payment["originModule"];
        var newModuleKey = $"group-payments:{targetModuleKey}";
        DataRecord? mirror = null;
        // Three cases follow. If the mirror is in the same module list, it is edited in place. If
        // it is in another list, it is cloned, its Id is cleared, it is put at the front of the
        // new list and removed from the old one. If there is no usable mirror, a fresh one is
        // built below.
        if (!string.IsNullOrWhiteSpace(oldModuleKey)
            && long.TryParse(payment["originId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mirrorId))
        {
            var oldMirrors = store.GetRecords(oldModuleKey);
            var existing = oldMirrors.FirstOrDefault(item => item.Id == mirrorId);
            if (existing is not null && oldModuleKey.Equals(newModuleKey, StringComparison.OrdinalIgnoreCase))
            {
                mirror = existing;
                UpdateMirrorGroup(mirror, targetGroup);
                TransferPeriodFields(payment, mirror);
                store.SetRecords(oldModuleKey, oldMirrors);
            }
            else if (existing is not null)
            {
                mirror = existing.Clone();
                mirror.Id = 0;
                UpdateMirrorGroup(mirror, targetGroup);
                TransferPeriodFields(payment, mirror);
                var destination = store.GetRecords(newModuleKey);
                destination.Insert(0, mirror);
                store.SetRecords(newModuleKey, destination);
                oldMirrors.Remove(existing);
                store.SetRecords(oldModuleKey, oldMirrors);
            }
        }
        if (mirror is null)
        {
            mirror = new DataRecord();
            mirror["canonicalPaymentId"] = payment.Id.ToString(CultureInfo.InvariantCulture);
            // The code and canonicalPaymentId come from the payment Id, the same keys
            // MirrorStudentPayment uses, so a later post finds this mirror instead of adding
            // another.
            mirror["code"] = $"GPAY-{payment.Id:000000}";
            mirror["date"] = payment["date"];
            mirror["student"] = payment["student"];
            mirror["studentId"] = payment["studentId"];
            mirror["amount"] = payment["amount"];
            mirror["receipt"] = payment["receipt"];
            mirror["period"] = payment["period"];
            mirror["periodLabel"] = payment["periodLabel"];
            mirror["status"] = payment["status"];
            UpdateMirrorGroup(mirror, targetGroup);
            TransferPeriodFields(payment, mirror);
            var destination = store.GetRecords(newModuleKey);
            destination.Insert(0, mirror);
            store.SetRecords(newModuleKey, destination);
        }
        payment["group"] = WorkspaceUi.Display(targetGroup);
        payment["groupId"] = targetGroup.Id.ToString(CultureInfo.InvariantCulture);
        payment["groupModule"] = targetModuleKey;
        payment["originModule"] = newModuleKey;
        // The payment now points at the mirror in its new list, which is what CancelStudentPayment
        // follows to cancel the mirror.
        payment["originId"] = mirror.Id.ToString(CultureInfo.InvariantCulture);
        PersistPayment(store, payment);
        store.AddRelation(targetGroup.Id, payment.Id, "group-payment", amount, payment["status"], sourceLabel);
        store.AddRelation(targetGroup.Id, mirror.Id, "group-payment", amount, payment["status"], sourceLabel);
        store.AddRelation(mirror.Id, payment.Id, "group-payment-ledger", amount, payment["status"], sourceLabel);
        var movements = store.GetRecords(CashboxMovementsKey);
        // Only the first movement linked to the payment is touched, and only its reason text
        // changes. Its box, amount and status stay as they were, so the money remains in the box
        // where it was collected.
        var movement = movements.FirstOrDefault(item => item["sourceModule"] == StudentPaymentsKey
                                                        && item["sourceId"] == payment.Id.ToString(CultureInfo.InvariantCulture));
        if (movement is not null)
        {
            movement["reason"] = "دفع التلميذ: " + payment["student"] + " • " + payment["group"];
            store.SetRecords(CashboxMovementsKey, movements);
        }
        return true;
    }

    /// <summary>
    /// Copies the eleven period-related fields unchanged, blanks included, so the mirror matches
    /// the payment's period exactly.
    /// </summary>
    private static void TransferPeriodFields(DataRecord source, DataRecord target)
    {
        foreach (var key in new[] { "period", "periodLabel", "roundNumber", "month", "sessions", "sessionsTotal", "sessionsCompleted", "day", "tariff", "paidBefore", "remainingAfter" })
            target[key] = source[key];
    }

    /// <summary>
    /// Returns null when the amount is not positive, the type is neither deposit nor withdrawal, or
    /// no box with that code (ignoring case) is free of the disabled mark. Otherwise it finds the
    /// movement by code, ignoring case, or creates one at the front of the list, and overwrites
    /// every field, so the code is the upsert key.
    /// </summary>
    internal static DataRecord? UpsertCashboxMovement(DataStore store, string code, string date, string boxCode, string type,
        decimal amount, string reference, string reason, string user, string sourceModule = "", long sourceId = 0,
        string status = "معتمد", string actorUser = "")
    {
        if (store.OnlineNeedsAtomic)
        {
            DataRecord? onlineResult = null;
            store.RunAtomic(() =>
                onlineResult = UpsertCashboxMovement(store, code, date, boxCode, type, amount, reference, reason, user, sourceModule, sourceId, status, actorUser));
            return onlineResult;
        }
        using var operation = store.BeginOnlineCall(
            nameof(FinancialWorkflow),
            nameof(UpsertCashboxMovement),
            new { code, date, boxCode, type, amount, reference, reason, user, sourceModule, sourceId, status, actorUser });
        if (amount <= 0 || type is not ("إيداع" or "صرف")) return null;
        var box = store.GetRecords("cashboxes").FirstOrDefault(item => item["code"].Equals(boxCode, StringComparison.OrdinalIgnoreCase)
                                                                      && !item["status"].Contains("معطل", StringComparison.OrdinalIgnoreCase));
        if (box is null) return null;
        var movements = store.GetRecords(CashboxMovementsKey);
        var movement = movements.FirstOrDefault(item => item["code"].Equals(code, StringComparison.OrdinalIgnoreCase));
        if (movement is null)
        {
            movement = new DataRecord();
            movements.Insert(0, movement);
        }
        movement["code"] = code;
        movement["date"] = Date(date);
        movement["cashboxId"] = box.Id.ToString(CultureInfo.InvariantCulture);
        movement["cashbox"] = box["name"];
        movement["type"] = type;
        // Amounts are stored with up to two decimals and no trailing zeros: 1250.50 gives "1250.5"
        // and 100 gives "100".
        movement["amount"] = amount.ToString("0.##", CultureInfo.InvariantCulture);
        movement["reference"] = reference;
        movement["reason"] = reason;
        movement["user"] = user;
        movement["collectorUser"] = actorUser;
        movement["collectorName"] = user;
        movement["collectedOn"] = movement["date"];
        movement["status"] = status;
        movement["sourceModule"] = sourceModule;
        // A sourceId of 0 is stored as empty, and the source relation below is skipped in that
        // case.
        movement["sourceId"] = sourceId > 0 ? sourceId.ToString(CultureInfo.InvariantCulture) : "";
        store.SetRecords(CashboxMovementsKey, movements);
        store.AddRelation(box.Id, movement.Id, "cashbox-movement", amount, type, reason);
        if (sourceId > 0)
            store.AddRelation(sourceId, movement.Id, "service-cashbox-movement", amount, status, sourceModule);
        return movement;
    }

    /// <summary>
    /// Returns "" when no usable box exists. Usable boxes are those not marked disabled that accept
    /// the source module. When a collector is given, only boxes listing them in depositUsers or as
    /// custodian are considered; the preferred code wins among those, otherwise the first is used.
    /// For example, with REG listing u1 and MAIN having custodian u2, collector u2 gets MAIN even
    /// if REG is preferred. A collector tied to no box gets "" unless they are an administrator,
    /// who falls through to the general choice.
    /// </summary>
    private static string ResolveCollectionBoxCode(DataStore store, string collectorUser, string preferredCode, string sourceModule)
    {
        var registered = store.GetRecords("cashboxes")
            .Where(box => !box["status"].Contains("معطل", StringComparison.OrdinalIgnoreCase) && AcceptsSource(box, sourceModule))
            .ToList();
        if (registered.Count == 0) return "";
        if (!string.IsNullOrWhiteSpace(collectorUser))
        {
            var candidates = registered.Where(box => SplitUsers(box["depositUsers"]).Contains(collectorUser)
                                                    || box["custodian"].Equals(collectorUser, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count > 0)
                return candidates.FirstOrDefault(box => box["code"].Equals(preferredCode, StringComparison.OrdinalIgnoreCase))?["code"] ?? candidates[0]["code"];
            if (!PermissionRuntime.IsAdministrator) return "";
        }
        return registered.FirstOrDefault(box => box["code"].Equals(preferredCode, StringComparison.OrdinalIgnoreCase))?["code"] ?? registered[0]["code"];
    }

    /// <summary>
    /// An empty receiveSources list means the box accepts every source.
    /// </summary>
    private static bool AcceptsSource(DataRecord box, string sourceModule)
    {
        var sources = SplitUsers(box["receiveSources"]);
        return sources.Count == 0 || sources.Contains(sourceModule);
    }

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims entries and drops empty ones. For
    /// example, "a; B\nc" gives a set where "b" also matches because of the case-insensitive
    /// comparer.
    /// </summary>
    private static HashSet<string> SplitUsers(string value)
        => new(value.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Incoming is the total of approved deposits and Outgoing the total of approved withdrawals;
    /// no net figure is computed.
    /// </summary>
    internal static FinancialTotals CashTotals(DataStore store)
    {
        // Cash totals count approved movements only.
        var movements = store.GetRecords(CashboxMovementsKey)
            .Where(record => record["status"].Equals("معتمد", StringComparison.OrdinalIgnoreCase));
        return new FinancialTotals(
            movements.Where(record => record["type"] == "إيداع").Sum(record => Number(record["amount"])),
            movements.Where(record => record["type"] == "صرف").Sum(record => Number(record["amount"])));
    }

    /// <summary>
    /// The invariant culture is tried first and the current culture second; anything else gives 0.
    /// Because NumberStyles.Any allows thousands separators, "1,5" parses invariantly as 15 before
    /// the current culture is ever tried.
    /// </summary>
    internal static decimal Number(string value)
        => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var invariant)
            ? invariant : decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var current) ? current : 0;

    /// <summary>
    /// Parses with the current culture and writes yyyy-MM-dd. A blank or unreadable date quietly
    /// becomes today's date.
    /// </summary>
    private static string Date(string value)
        => DateTime.TryParse(value, out var date) ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static void PersistPayment(DataStore store, DataRecord payment) => Persist(store, StudentPaymentsKey, payment);

    /// <summary>
    /// Does nothing without a group or a groupModule on the payment. Otherwise it finds the mirror
    /// by canonicalPaymentId or adds one at the front, copies the payment's fields onto it, and
    /// points the payment's originModule/originId at it. It then saves the payment again and links
    /// the group, mirror and payment through relations.
    /// </summary>
    private static void MirrorStudentPayment(DataStore store, DataRecord payment,
        DataRecord? group, string sourceLabel)
    {
        if (group is null || string.IsNullOrWhiteSpace(payment["groupModule"])) return;
        var moduleKey = $"group-payments:{payment["groupModule"]}";
        var mirrors = store.GetRecords(moduleKey);
        var mirror = mirrors.FirstOrDefault(item => item["canonicalPaymentId"] == payment.Id.ToString(CultureInfo.InvariantCulture));
        if (mirror is null) { mirror = new DataRecord(); mirrors.Insert(0, mirror); }
        mirror["code"] = $"GPAY-{payment.Id:000000}";
        mirror["canonicalPaymentId"] = payment.Id.ToString(CultureInfo.InvariantCulture);
        mirror["parentId"] = group.Id.ToString(CultureInfo.InvariantCulture);
        mirror["groupId"] = group.Id.ToString(CultureInfo.InvariantCulture);
        mirror["studentId"] = payment["studentId"];
        mirror["date"] = payment["date"];
        mirror["student"] = payment["student"];
        mirror["group"] = payment["group"];
        mirror["period"] = payment["period"];
        mirror["periodLabel"] = payment["periodLabel"];
        mirror["roundNumber"] = payment["roundNumber"];
        mirror["sessions"] = payment["sessions"];
        mirror["amount"] = payment["amount"];
        mirror["receipt"] = payment["receipt"];
        mirror["method"] = payment["method"];
        mirror["status"] = payment["status"];
        mirror["note"] = payment["note"];
        store.SetRecords(moduleKey, mirrors);
        payment["originModule"] = moduleKey;
        payment["originId"] = mirror.Id.ToString(CultureInfo.InvariantCulture);
        PersistPayment(store, payment);
        var amount = Number(payment["amount"]);
        store.AddRelation(group.Id, mirror.Id, "group-payment", amount, payment["status"], sourceLabel);
        store.AddRelation(mirror.Id, payment.Id, "group-payment-ledger", amount, payment["status"], sourceLabel);
    }

    /// <summary>
    /// Keeps parentId and groupId equal, as PostStudentPayment's mirror code does, together with
    /// the group's display name.
    /// </summary>
    private static void UpdateMirrorGroup(DataRecord mirror, DataRecord group)
    {
        mirror["parentId"] = group.Id.ToString(CultureInfo.InvariantCulture);
        mirror["groupId"] = group.Id.ToString(CultureInfo.InvariantCulture);
        mirror["group"] = WorkspaceUi.Display(group);
    }

    /// <summary>
    /// Matches an existing row by Id only when the record's Id is positive; a record with Id 0 is
    /// always inserted at the front. On a match, the stored object is kept and its values are
    /// replaced by a case-insensitive copy of the incoming values, so it does not share a
    /// dictionary with the caller's record.
    /// </summary>
    private static void Persist(DataStore store, string module, DataRecord record)
    {
        var records = store.GetRecords(module);
        var existing = records.FirstOrDefault(item => item.Id == record.Id && record.Id > 0);
        if (existing is null) records.Insert(0, record); else existing.Values = new Dictionary<string, string>(record.Values, StringComparer.OrdinalIgnoreCase);
        store.SetRecords(module, records);
    }
}

/// <summary>
/// Pair of approved deposit and withdrawal sums returned by CashTotals.
/// </summary>
internal sealed record FinancialTotals(decimal Incoming, decimal Outgoing);
