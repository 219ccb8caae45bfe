/*
 * Prepares and settles payments against stored late-payment records. Each TryPrepare method finds
 * the student and the target (a group, or an extra session for supplemental debts) from ids saved
 * on the record first, then falls back to names or the current selection. It then checks or
 * repairs the links and builds a LatePaymentRequest. The supplemental path writes to the store
 * while preparing: it may create an extra-session row, add relations and save the session id back
 * onto the late record. Reconcile runs after payments exist and uses the request's Target and
 * PeriodKey to pick which payments count.
 */
using System.Globalization;

namespace BraveVio;

/// <summary>
/// Uses the late-payment record as the source of truth. The mutable student/group
/// selections may have changed after the warning was created, so resolve persisted
/// relations first—while selections remain a strict fallback for repair cases.
/// </summary>
internal static class LatePaymentWorkflow
{
    /// <summary>
    /// Stops at the first failed check, setting an error and leaving request null. The target must
    /// be among the student's "student-group" relations in groupModule, compared by Id.
    /// </summary>
    internal static bool TryPrepareStandard(DataStore store, string groupModule, DataRecord selectedGroup,
        DataRecord lateRecord, out LatePaymentRequest request, out string error)
    {
        request = null;
        if (lateRecord == null) { error = "حدد تلميذاً متأخراً في الدفع أولاً."; return false; }
        var student = ResolveStudent(store, lateRecord);
        if (student == null) { error = "سجل التأخر لا يرتبط بتلميذ موجود. شغّل فحص الترابط قبل الدفع."; return false; }
        var target = ResolveGroup(store, groupModule, selectedGroup, lateRecord);
        if (target == null)
        {
            error = "سجل التأخر لا يرتبط بالفوج/الدورة المحددة.";
            return false;
        }
        var enrolled = store.GetRelated(student.Id, "student-group", groupModule, true).Any(item => item.Id == target.Id);
        if (!enrolled)
        {
            error = "التلميذ غير منضم إلى هذا الفوج. لا يمكن إنشاء وصل بلا علاقة تسجيل صحيحة.";
            return false;
        }
        // The period key is stored on the request so that Reconcile can later match payments by
        // their period or month field.
        var periodKey = PeriodKey(groupModule, lateRecord, target);
        var amount = FinancialWorkflow.Number(lateRecord["amount"]);
        request = new LatePaymentRequest(student, target, groupModule, periodKey, amount,
            "تأخر الدفع • " + WorkspaceUi.Display(target) + " • " + PeriodLabel(lateRecord, periodKey));
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Unlike the standard path, this one writes to the store before it returns. It resolves or
    /// creates the extra session, adds the enrollment relation if it is absent, links the source
    /// group and saves the session id onto the late record.
    /// </summary>
    internal static bool TryPrepareSupplemental(DataStore store, string storageKey, DataRecord sourceGroup,
        DataRecord lateRecord, out LatePaymentRequest request, out string error)
    {
        request = null;
        if (lateRecord == null) { error = "حدد تلميذاً عليه باقي حصة إضافية أولاً."; return false; }
        var student = ResolveStudent(store, lateRecord);
        if (student == null) { error = "سجل الحصة الإضافية لا يرتبط بتلميذ موجود."; return false; }
        var existing = ResolveExtraSession(store, sourceGroup, lateRecord);
        // CreateBackingExtraSession returns null when the late amount is zero or less, which leads
        // to the error below.
        var extra = existing ?? CreateBackingExtraSession(store, storageKey, sourceGroup, student, lateRecord);
        if (extra == null) { error = "تعذر العثور على الحصة الإضافية الأصلية لهذا السجل أو إصلاح رابطها."; return false; }
        var extraEnrollment = store.GetRelated(student.Id, "student-group", "extra-sessions", true);
        // The enrollment relation is added only when absent, with a zero amount, so repeated calls
        // do not duplicate it.
        if (!extraEnrollment.Any(item => item.Id == extra.Id))
            store.AddRelation(student.Id, extra.Id, "student-group", 0m, "حاضر", "استحقاق حصة إضافية");
        // The group link carries the late amount, the unpaid status and the record's date.
        if (sourceGroup != null)
        {
            store.AddRelation(sourceGroup.Id, extra.Id, "group-extra-session",
                FinancialWorkflow.Number(lateRecord["amount"]), "غير مسدد", lateRecord["date"]);
        }
        PersistSupplementalLink(store, storageKey, lateRecord, extra);
        var amount = FinancialWorkflow.Number(lateRecord["amount"]);
        // The key EXTRA-{id} has the same form PeriodKey gives the extra-sessions module, and
        // Reconcile filters payments by it.
        request = new LatePaymentRequest(student, extra, "extra-sessions", $"EXTRA-{extra.Id}", amount,
            "باقي حصة إضافية • " + lateRecord["date"] + " • " + WorkspaceUi.Display(sourceGroup));
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Applies the matching payments to the late record: the record is removed once
    /// settled, otherwise only its remaining balance is kept.
    /// </summary>
    internal static decimal Reconcile(DataStore store, string storageKey, DataRecord lateRecord,
        LatePaymentRequest request, IEnumerable<DataRecord> createdPayments)
    {
        // The whole routine is rerun inside store.RunAtomic, and the inner call's result comes
        // back through the captured local.
        if (store.OnlineNeedsAtomic)
        {
            decimal onlineResult = 0;
            store.RunAtomic(() =>
            {
                onlineResult = Reconcile(store, storageKey, lateRecord, request, createdPayments);
            });
            return onlineResult;
        }
        using var onlineCall = store.BeginOnlineCall(nameof(LatePaymentWorkflow), nameof(Reconcile),
            new { storageKey, lateRecord, request, createdPayments });
        // Only payments whose groupId equals the target id count. When PeriodKey is set, a
        // payment's period or month must also equal it, ignoring case. Example: payments of 1000
        // and 300 for the target, with only the first in the period, give processed = 1000.
        var processed = createdPayments.Where(payment => payment["groupId"] == request.Target.Id.ToString(CultureInfo.InvariantCulture))
            .Where(payment => string.IsNullOrWhiteSpace(request.PeriodKey) ||
                              payment["period"].Equals(request.PeriodKey, StringComparison.OrdinalIgnoreCase) ||
                              payment["month"].Equals(request.PeriodKey, StringComparison.OrdinalIgnoreCase))
            .Sum(payment => FinancialWorkflow.Number(payment["amount"]));
        // With nothing matched, the store is left untouched and the record's current amount is
        // returned.
        if (processed <= 0) return FinancialWorkflow.Number(lateRecord["amount"]);

        var records = store.GetRecords(storageKey);
        var stored = records.FirstOrDefault(item => item.Id == lateRecord.Id);
        // A record already removed from storage counts as settled.
        if (stored is null) return 0m;
        // The balance comes from the stored amount, not the caller's copy, and never goes below
        // zero. A leftover of 0.001 or less counts as fully paid and deletes the row. Example:
        // stored 1500 minus processed 1000 leaves 500, so paid becomes prior + 1000 and amount
        // "500".
        var remaining = Math.Max(0, FinancialWorkflow.Number(stored["amount"]) - processed);
        if (remaining <= 0.001m)
        {
            store.SetRecords(storageKey, records.Where(item => item.Id != stored.Id));
            return 0m;
        }
        var priorPaid = FinancialWorkflow.Number(stored["paid"]);
        stored["paid"] = (priorPaid + processed).ToString("0.##", CultureInfo.InvariantCulture);
        stored["amount"] = remaining.ToString("0.##", CultureInfo.InvariantCulture);
        stored["status"] = "باقي دفع جزئي";
        stored["lastPaymentDate"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        store.SetRecords(storageKey, records);
        return remaining;
    }

    /// <summary>
    /// Tries the numeric studentId first. Otherwise it takes the first student whose display name
    /// equals the record's student name, or whose code equals studentCode when that code is not
    /// blank. Returns null when nothing matches.
    /// </summary>
    private static DataRecord ResolveStudent(DataStore store, DataRecord record)
    {
        var students = store.GetRecords("students");
        if (long.TryParse(record["studentId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) &&
            students.FirstOrDefault(item => item.Id == id) is { } byId) return byId;
        return students.FirstOrDefault(item =>
            WorkspaceUi.Display(item).Equals(record["student"], StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(record["studentCode"]) && item["code"].Equals(record["studentCode"], StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A group found by id is used only when nothing is selected or the selection is that same
    /// group. With a selection and no id match, the selection wins if the record's group name is
    /// blank or equals it. Otherwise it matches by name alone, so record id 7 with selection 9 can
    /// still return group 7 if the names match.
    /// </summary>
    private static DataRecord ResolveGroup(DataStore store, string moduleKey, DataRecord selectedGroup, DataRecord record)
    {
        var groups = store.GetRecords(moduleKey);
        var byId = long.TryParse(record["groupId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? groups.FirstOrDefault(item => item.Id == id)
            : null;
        if (byId is not null && (selectedGroup is null || selectedGroup.Id == byId.Id))
            return byId;
        if (selectedGroup is not null && byId is null && (string.IsNullOrWhiteSpace(record["group"]) ||
            record["group"].Equals(WorkspaceUi.Display(selectedGroup), StringComparison.OrdinalIgnoreCase)))
            return groups.FirstOrDefault(item => item.Id == selectedGroup.Id);
        return groups.FirstOrDefault(item =>
            WorkspaceUi.Display(item).Equals(record["group"], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries extraSessionId first. Otherwise it takes the first row for the same student (by id
    /// text or name) that has the same source group id when a group is given and the same date when
    /// the record has one.
    /// </summary>
    private static DataRecord ResolveExtraSession(DataStore store, DataRecord sourceGroup, DataRecord record)
    {
        var extras = store.GetRecords("extra-sessions");
        if (long.TryParse(record["extraSessionId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) &&
            extras.FirstOrDefault(item => item.Id == id) is { } byId)
            return byId;
        return extras.FirstOrDefault(item =>
            (item["studentId"] == record["studentId"] || item["student"].Equals(record["student"], StringComparison.OrdinalIgnoreCase)) &&
            (sourceGroup is null || item["sourceGroupId"] == sourceGroup.Id.ToString(CultureInfo.InvariantCulture)) &&
            (string.IsNullOrWhiteSpace(record["date"]) || item["date"] == record["date"]));
    }

    /// <summary>
    /// Repair path for a late record without an extra-session source row: it creates
    /// the minimum source row and never creates a payment row.
    /// </summary>
    private static DataRecord CreateBackingExtraSession(DataStore store, string storageKey,
        DataRecord sourceGroup, DataRecord student, DataRecord record)
    {
        var amount = FinancialWorkflow.Number(record["amount"]);
        if (amount <= 0) return null;
        var extra = new DataRecord
        {
            ["code"] = $"EXLATE-{record.Id:000000}",
            ["name"] = "حصة إضافية — " + WorkspaceUi.Display(student) + " — " + record["date"],
            ["date"] = string.IsNullOrWhiteSpace(record["date"]) ? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : record["date"],
            ["student"] = WorkspaceUi.Display(student),
            ["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture),
            ["studentCode"] = student["code"],
            ["sourceGroup"] = WorkspaceUi.Display(sourceGroup),
            ["sourceGroupId"] = sourceGroup?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["teacher"] = record["teacher"],
            ["subject"] = record["subject"],
            ["fee"] = amount.ToString("0.##", CultureInfo.InvariantCulture),
            ["amount"] = amount.ToString("0.##", CultureInfo.InvariantCulture),
            ["presence"] = "حاضر",
            ["status"] = "منجزة — في انتظار الدفع",
            ["note"] = "سجل أساس أُصلح آلياً من " + storageKey + "؛ لا يُنشأ التأخر يدوياً."
        };
        var extras = store.GetRecords("extra-sessions");
        // The new row is inserted at the front of the list before the whole list is saved back.
        extras.Insert(0, extra);
        store.SetRecords("extra-sessions", extras);
        return extra;
    }

    /// <summary>
    /// Saves the session link onto the stored late record. Teacher, tariff and paid are filled only
    /// when blank, so existing values stay. If the record is not stored, nothing changes.
    /// </summary>
    private static void PersistSupplementalLink(DataStore store, string storageKey, DataRecord record, DataRecord extra)
    {
        var records = store.GetRecords(storageKey);
        var stored = records.FirstOrDefault(item => item.Id == record.Id);
        if (stored is null) return;
        stored["extraSessionId"] = extra.Id.ToString(CultureInfo.InvariantCulture);
        stored["session"] = WorkspaceUi.Display(extra);
        stored["teacher"] = string.IsNullOrWhiteSpace(stored["teacher"]) ? extra["teacher"] : stored["teacher"];
        stored["tariff"] = string.IsNullOrWhiteSpace(stored["tariff"]) ? extra["fee"] : stored["tariff"];
        stored["paid"] = string.IsNullOrWhiteSpace(stored["paid"]) ? "0" : stored["paid"];
        store.SetRecords(storageKey, records);
        // The caller's record gets a case-insensitive copy of the saved values, so later reads of
        // lateRecord, such as amount and date, see the repaired fields.
        record.Values = new Dictionary<string, string>(stored.Values, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks sources in order: an explicit period wins; rotations use ROUND-n when roundNumber
    /// parses as an integer (3 gives ROUND-3) and otherwise fall through to month; formations share
    /// the single key FORMATION; extra sessions use EXTRA-{target id}.
    /// </summary>
    private static string PeriodKey(string moduleKey, DataRecord record, DataRecord target)
    {
        if (!string.IsNullOrWhiteSpace(record["period"])) return record["period"];
        if (moduleKey == "rotations" && int.TryParse(record["roundNumber"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var round)) return $"ROUND-{round}";
        if (moduleKey == "monthly-groups") return record["month"];
        if (moduleKey == "formations") return "FORMATION";
        if (moduleKey == "extra-sessions") return $"EXTRA-{target.Id}";
        return record["month"];
    }

    /// <summary>
    /// Uses the value WorkspaceUi.First returns for the listed fields when it is non-empty, and the
    /// period key otherwise.
    /// </summary>
    private static string PeriodLabel(DataRecord record, string fallback)
        => WorkspaceUi.First(record, "periodLabel", "month", "round", "date", "note") is { Length: > 0 } value ? value : fallback;
}
