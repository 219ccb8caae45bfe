/*
 * Registers a student against a target group by writing a registration record and linking it to
 * the student and the target through relations. It then builds a matching payment record, posts it
 * through FinancialWorkflow.PostStudentPayment, and sets the registration's status from whether
 * that post succeeded. When store.OnlineNeedsAtomic is set, Create re-runs itself inside
 * store.RunAtomic and returns the result it captured there. The registrations list is saved twice:
 * once so the record exists before the relations and payment refer to it, and once to keep the
 * payment-dependent status fields.
 */
using System.Globalization;

namespace BraveVio;

internal static class RegistrationWorkflow
{
    internal static RegistrationWorkflowResult? Create(DataStore store, DataRecord student, DataRecord target, string targetModule, decimal amount, decimal discount, string date, string registeredBy, string source)
    {
        if (store.OnlineNeedsAtomic)
        {
            RegistrationWorkflowResult? onlineResult = null;
            // The lambda assigns the inner call's result to onlineResult, so the outer call can
            // return it after RunAtomic completes.
            store.RunAtomic(() => onlineResult = Create(store, student, target, targetModule, amount, discount, date, registeredBy, source));
            return onlineResult;
        }
        using var call = store.BeginOnlineCall(nameof(RegistrationWorkflow), nameof(Create), new { student, target, targetModule, amount, discount, date, registeredBy, source });
        // A negative amount becomes 0, and the discount is then held between 0 and the amount, so
        // net is never negative.
        amount = Math.Max(0, amount);
        discount = Math.Clamp(discount, 0, amount);
        var net = decimal.Round(amount - discount, 2);
        // Example: amount 100 with discount 130 clamps the discount to 100, so net is 0 and
        // nothing is written or posted.
        if (net <= 0 || string.IsNullOrWhiteSpace(targetModule)) return null;
        var registration = new DataRecord();
        registration["student"] = WorkspaceUi.Display(student);
        registration["studentId"] = student.Id.ToString(CultureInfo.InvariantCulture);
        registration["group"] = WorkspaceUi.Display(target);
        registration["targetId"] = target.Id.ToString(CultureInfo.InvariantCulture);
        registration["targetModule"] = targetModule;
        registration["date"] = NormalizeDate(date);
        // The "0.##" format drops trailing zeros, so 150.50 is stored as "150.5".
        registration["amount"] = amount.ToString("0.##", CultureInfo.InvariantCulture);
        registration["discount"] = discount.ToString("0.##", CultureInfo.InvariantCulture);
        registration["netAmount"] = net.ToString("0.##", CultureInfo.InvariantCulture);
        registration["registeredBy"] = registeredBy;
        registration["status"] = "مسجل - الدفع قيد المعالجة";
        var registrations = store.GetRecords("registrations");
        // Inserting at index 0 keeps the newest registration first in the list.
        registrations.Insert(0, registration);
        store.SetRecords("registrations", registrations);
        store.AddRelation(student.Id, registration.Id, "student-registration", net, registration["status"], source);
        store.AddRelation(registration.Id, target.Id, "registration-target", net, "نشط", targetModule);
        // The student-group link has amount 0, because the money is already carried by the other
        // two relations.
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

        // The returned flag chooses between the paid and pending branches below, and the
        // relation's status follows the same choice.
        var paid = FinancialWorkflow.PostStudentPayment(store, student, payment, "رسوم تسجيل جديد", null);
        if (paid)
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
        // The registration object is the same instance that sits in the list, so this save stores
        // the status fields changed above.
        store.SetRecords("registrations", registrations);
        return new RegistrationWorkflowResult(registration, student, payment, net);
    }

    /// <summary>
    /// The value is parsed with the current culture, and anything unparseable is replaced with
    /// today's date; either way the result is yyyy-MM-dd.
    /// </summary>
    private static string NormalizeDate(string value)
    {
        return DateTime.TryParse(value, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
