/*
 * Changes a student payment's note inside one atomic store operation. The canonical record in
 * student-payments is updated first. Then every group-payment copy linked to it by
 * canonicalPaymentId is updated, across the four group scopes, and an audit entry is written.
 */
using System.Globalization;

namespace BraveVio;

internal static class OnlineStudentWorkflow
{
    internal static DataRecord SetPaymentNote(DataStore store, DataRecord payment, string note, string user)
    {
        // The result is set inside the delegate and returned once RunAtomic finishes.
        DataRecord result = null!;
        store.RunAtomic(() =>
        {
            using var __ = store.BeginOnlineCall(nameof(OnlineStudentWorkflow), nameof(SetPaymentNote), new { payment, note, user });
            if (note.Length > 8000) throw new InvalidOperationException("الملاحظة طويلة جدًا.");
            var payments = store.GetRecords("student-payments");
            // The record is looked up by Id only, so the other fields on the passed object are
            // ignored. An unknown Id throws.
            var canonical = payments.FirstOrDefault(p => p.Id == payment.Id) ?? throw new InvalidOperationException("الوصل غير موجود.");
            canonical["note"] = note;
            store.SetRecords("student-payments", payments);
            foreach (var scope in new[] { "rotations", "monthly-groups", "formations", "extra-sessions" })
            {
                var key = "group-payments:" + scope;
                var copies = store.GetRecords(key);
                var rows = copies.Where(m => m["canonicalPaymentId"] == canonical.Id.ToString(CultureInfo.InvariantCulture)).ToArray();
                // A scope is rewritten only when it holds at least one linked copy.
                if (rows.Length > 0)
                {
                    foreach (var row in rows) row["note"] = note;
                    store.SetRecords(key, copies);
                }
            }
            store.AppendAudit(user, "ملاحظة وصل", "student-payments", canonical["receipt"]);
            result = canonical;
        });
        return result;
    }
}
