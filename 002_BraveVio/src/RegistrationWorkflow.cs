/*
 * Registers a student in a target group and collects the fee in the same pass. Create checks the
 * amounts and saves the registration. It links student, registration and target through relations.
 * It then builds a cash payment record and passes it to FinancialWorkflow.PostStudentPayment,
 * whose outcome sets the registration's final status. When the store reports that online mode
 * needs atomic execution, the whole call is repeated inside store.RunAtomic.
 */
using System.Globalization;
using System.Text.Json;

namespace BraveVio;

/// <summary>
/// Payment holds the payment record even when posting it failed. NetAmount is amount minus discount
/// after both are clamped.
/// </summary>
internal sealed record RegistrationWorkflowResult(DataRecord Registration, DataRecord Student, DataRecord? Payment, decimal NetAmount);

internal static class RegistrationWorkflow
{
    /// <summary>
    /// ينشئ تسجيلًا ودفعة تشغيلية واحدة، وينفذ العملية كاملة دفعة واحدة عندما يتطلب الاتصال المباشر ذلك.
    /// التسجيل والدفعة والعلاقات تحفظ معًا.
    /// </summary>
    internal static RegistrationWorkflowResult? Create(DataStore store, DataRecord student, DataRecord target,
        string targetModule, decimal amount, decimal discount, string date, string registeredBy, string source)
    {
        if (store.OnlineNeedsAtomic)
        {
            RegistrationWorkflowResult? onlineResult = null;
            // The lambda captures the inner call's result, which is returned. It stays null if the
            // inner call returns null.
            store.RunAtomic(() => onlineResult = Create(store, student, target, targetModule, amount, discount,
                date, registeredBy, source));
            return onlineResult;
        }

        using var onlineCall = store.BeginOnlineCall(nameof(RegistrationWorkflow), nameof(Create),
            new { student, target, targetModule, amount, discount, date, registeredBy, source });
        // A negative amount becomes zero, and the discount is kept between zero and the amount.
        // Example: amount 5000 with discount 7000 gives discount 5000 and net 0, so nothing is
        // created and null is returned.
        amount = Math.Max(0, amount);
        discount = Math.Clamp(discount, 0, amount);
        var net = Math.Round(amount - discount, 2);
        if (net <= 0 || string.IsNullOrWhiteSpace(targetModule)) return null;

        var registration = new DataRecord();
        registration["student"] = WorkspaceUi.Display(student);
        registration["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture);
        registration["group"] = WorkspaceUi.Display(target);
        registration["targetId"] = target.Id.ToString(CultureInfo.InvariantCulture);
        registration["targetModule"] = targetModule;
        registration["date"] = NormalizeDate(date);
        // "0.##" drops trailing zeros, so 1500.50 is stored as "1500.5" and 2000 as "2000".
        registration["amount"] = amount.ToString("0.##", CultureInfo.InvariantCulture);
        registration["discount"] = discount.ToString("0.##", CultureInfo.InvariantCulture);
        registration["netAmount"] = net.ToString("0.##", CultureInfo.InvariantCulture);
        registration["registeredBy"] = registeredBy;
        // This status is provisional and is replaced once the payment attempt below has run.
        registration["status"] = "مسجل - الدفع قيد المعالجة";
        var registrations = store.GetRecords("registrations");
        registrations.Insert(0, registration);
        // The list is saved here, before the relations are added, and saved again at the end with
        // the updated status; both calls pass the same list.
        store.SetRecords("registrations", registrations);
        store.AddRelation(student.Id, registration.Id, "student-registration", net, registration["status"], source);
        store.AddRelation(registration.Id, target.Id, "registration-target", net, "نشط", targetModule);
        store.AddRelation(student.Id, target.Id, "student-group", 0, "نشط", "تسجيل جديد");

        var payment = new DataRecord();
        payment["date"] = registration["date"];
        payment["student"] = WorkspaceUi.Display(student);
        payment["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture);
        payment["group"] = WorkspaceUi.Display(target);
        payment["groupId"] = target.Id.ToString(CultureInfo.InvariantCulture);
        payment["groupModule"] = targetModule;
        payment["amount"] = net.ToString("0.##", CultureInfo.InvariantCulture);
        payment["kind"] = "رسوم التسجيل";
        payment["method"] = "نقداً";
        payment["status"] = "مدفوع";
        payment["receipt"] = registration["number"];
        payment["originModule"] = "registrations";
        payment["originId"] = registration.Id.ToString(CultureInfo.InvariantCulture);
        payment["collectorUser"] = registeredBy;
        payment["collectorName"] = PermissionRuntime.CurrentDisplayName;
        payment["collectedBy"] = PermissionRuntime.CurrentDisplayName;
        // The relation to the payment is added on both branches. Its status matches whether
        // posting succeeded.
        if (FinancialWorkflow.PostStudentPayment(store, student, payment, "رسوم تسجيل جديد", null))
        {
            registration["paymentStatus"] = "مدفوع";
            registration["status"] = "مسجل ومدفوع";
            store.AddRelation(registration.Id, payment.Id, "registration-payment", net, "مدفوع", source);
        }
        else
        {
            registration["paymentStatus"] = "معلق";
            registration["status"] = "مسجل - الدفع معلق";
            store.AddRelation(registration.Id, payment.Id, "registration-payment", net, "معلق", source);
        }
        store.SetRecords("registrations", registrations);

        return new RegistrationWorkflowResult(registration, student, payment, net);
    }

    /// <summary>
    /// DateTime.TryParse uses the current culture here. Input that cannot be parsed falls back to
    /// today's date, and the result is always stored as yyyy-MM-dd.
    /// </summary>
    private static string NormalizeDate(string value) =>
        DateTime.TryParse(value, out var date) ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
