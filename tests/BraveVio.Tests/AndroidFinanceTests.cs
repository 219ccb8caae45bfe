/*
 * Drives the Android client with scripted taps, typed field values and picks through Do, whose
 * returned text is the resulting screen, then checks both that text and the records left in Store.
 * Each test therefore covers the user path and its bookkeeping together. Most tests follow the
 * money into cashbox-movements by matching sourceModule, sourceId, reference or cashboxId. Box and
 * PayRound are shared helpers, and PayRound leaves the app on the receipt screen so later taps act
 * on that receipt. Two tests change state outside the UI: one inserts a transfer into the store,
 * the other switches the current culture.
 */
using System.Globalization;
using AndroidHost;
using BraveVio;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BraveVio.Tests;

/// <summary>
/// The Android client's money screens (payments, registration, payroll, cashboxes, expenses,
/// losses, credits, document payments, library loans), driven through the host in demo mode.
/// </summary>
[Collection(nameof(AndroidTests))]
public sealed class AndroidFinanceTests : AndroidSession
{
    /// <summary>
    /// Single throws if no box or more than one box carries the code, so a test fails at once
    /// rather than reading the wrong box.
    /// </summary>
    private DataRecord Box(string code) => Store.GetRecords("cashboxes").Single(box => box["code"] == code);

    /// <summary>Pays the open round of قدور سارة's rotation group (2500) and returns the receipt.</summary>
    private DataRecord PayRound()
    {
        Do("tap التلاميذ", "tap قدور سارة", "tap الدفع", "tap اختيار الفترة والدفع • فوج الرياضيات", "tap حفظ الدفع", "tap تأكيد");
        // The collectorUser filter ties the lookup to the user of the argument-less DemoLogIn, and
        // Single fails if the round was recorded twice or not at all.
        return Store.GetRecords("student-payments").Single(payment => payment["student"] == "قدور سارة" && payment["collectorUser"] == "director");
    }

    [Fact]
    public void StudentPaysAPeriodAndTheDepositReachesTheCashbox()
    {
        DemoLogIn();
        var payment = PayRound();
        // Render reads the current screen without another action, which is the receipt PayRound
        // ended on.
        var screen = _app.Render();
        Assert.Contains("الحالة: مدفوع كلياً", screen);
        Assert.Contains("رقم الوصل: REC-", screen);
        Assert.Equal("2500", payment["amount"]);
        // The deposit is found by its link back to the payment, the module name plus the payment
        // id as text, and its reference must equal the receipt number so both records agree.
        var deposit = Store.GetRecords("cashbox-movements").Single(row => row["sourceModule"] == "student-payments" && row["sourceId"] == payment.Id.ToString());
        Assert.Equal(("إيداع", "2500", "معتمد", payment["receipt"]), (deposit["type"], deposit["amount"], deposit["status"], deposit["reference"]));
        // Going back to the student's payment screen must list the same receipt, so the history is
        // read back from the store.
        Assert.Contains(payment["receipt"], Do("tap الرئيسية", "tap التلاميذ", "tap قدور سارة", "tap الدفع"));
    }

    [Fact]
    public void ReceiptIsCancelledWithAReasonAndRefusedWithoutOne()
    {
        DemoLogIn();
        var payment = PayRound();
        // No reason has been typed yet, so the cancel is refused and the payment keeps its paid
        // status, as the next assertion checks.
        Assert.Contains("اكتب سبب إلغاء الوصل.", Do("tap إلغاء الوصل", "tap إلغاء الوصل وحركة الصندوق"));
        Assert.Equal("مدفوع كلياً", Store.GetRecord(payment.Id)!["status"]);
        // After the message is dismissed, the reason is typed into field 1, and only then does the
        // cancellation go through.
        Assert.Contains("الحالة: ملغى", Do("tap حسنًا", "type 1 خطأ في المبلغ", "tap إلغاء الوصل وحركة الصندوق", "tap تأكيد"));
        Assert.Equal(("ملغى", "خطأ في المبلغ"), (Store.GetRecord(payment.Id)!["status"], Store.GetRecord(payment.Id)!["cancellationReason"]));
        // The linked deposit is marked cancelled rather than removed, and Single shows that
        // exactly one movement is still tied to the payment.
        Assert.Equal("ملغى", Store.GetRecords("cashbox-movements").Single(row => row["sourceId"] == payment.Id.ToString() && row["sourceModule"] == "student-payments")["status"]);
    }

    [Fact]
    public void PaymentMovesToAnotherGroup()
    {
        DemoLogIn();
        var payment = PayRound();
        var screen = Do("tap تحويل الوصل", "tap تحويل الدفع", "tap تأكيد");
        Assert.Contains("الفوج/الدورة: دورة التحضير لشهادة التعليم المتوسط", screen);
        var moved = Store.GetRecord(payment.Id)!;
        var course = Store.GetRecords("formations").Single(group => group["name"] == "دورة التحضير لشهادة التعليم المتوسط");
        // Record values are strings, so the course id is compared as text. The receipt keeps its
        // id and its 2500 amount while only groupId changes.
        Assert.Equal((course.Id.ToString(), "2500"), (moved["groupId"], moved["amount"]));
    }

    [Fact]
    public void NewStudentIsRegisteredWithAFee()
    {
        DemoLogIn();
        Do("tap الإستقبال", "tap تسجيل/تلميذ جديد", "type 3 جديدي", "type 4 كريم", "tap حفظ");
        var screen = Do("pick 1 فوج اللغة الفرنسية", "tap تأكيد التسجيل ودفع الرسوم", "tap تأكيد");
        Assert.Contains("الحالة: مسجل ومدفوع", screen);
        var student = Store.GetRecords("students").Single(row => row["lastName"] == "جديدي");
        var registration = Store.GetRecords("registrations").Single(row => row["studentId"] == student.Id.ToString());
        // The registration stores the 500 fee and today's date as yyyy-MM-dd. The deposit below is
        // matched through its reference to the registration number.
        Assert.Equal(("500", DateTime.Today.ToString("yyyy-MM-dd")), (registration["amount"], registration["date"]));
        Assert.Contains(Store.GetRecords("cashbox-movements"), row => row["type"] == "إيداع" && row["amount"] == "500" && row["reference"] == registration["number"]);
    }

    [Fact]
    public void TeacherIsPaidForAGroupPeriodFromTheSalaryBox()
    {
        DemoLogIn();
        var screen = Do("tap الأساتذة", "tap مرابط سمية", "tap دفع", "tap فوج الرياضيات", "tap صرف الأجر", "tap تأكيد");
        Assert.Contains("النوع: أجر أستاذ حسب الفوج", screen);
        var payment = Store.GetRecords("teachers:دفعات الأساتذة").Single(row => row["type"] == "أجر أستاذ حسب الفوج");
        Assert.Equal(("1200", "مدفوع"), (payment["amount"], payment["status"]));
        // The teacher's 1200 must leave box FIN as a withdrawal, checked against that box's id.
        Assert.Contains(Store.GetRecords("cashbox-movements"), row => row["type"] == "صرف" && row["amount"] == "1200" && row["cashboxId"] == Box("FIN").Id.ToString());
    }

    [Fact]
    public void DepositIntoTheSalaryBoxThenTheEmployeeIsPaid()
    {
        DemoLogIn();
        // The demo salary box holds 20900, less than the 32000 salary.
        Assert.Contains("صندوق الأجور متوقف أو رصيده غير كافٍ.", Do("tap الموظفون", "tap بوعلام حنان", "tap دفع الموظف", "tap صرف المتبقي", "tap تأكيد"));
        // The refusal message is dismissed first. Then 20000 is deposited into box FIN, bringing
        // 20900 to 40900, which covers the 32000 salary.
        Do("tap حسنًا", "tap الرئيسية", "tap الصناديق", "tap صندوق المالية", "tap إيداع", "tap إيداع",
            "pick 1 مدفوعات التلاميذ", "type 2 20000", "type 5 تموين صندوق الأجور", "tap حفظ واعتماد إيداع", "tap تأكيد");
        Assert.Contains(Store.GetRecords("cashbox-movements"), row => row["type"] == "إيداع" && row["amount"] == "20000" && row["cashboxId"] == Box("FIN").Id.ToString());
        var screen = Do("tap الرئيسية", "tap الموظفون", "tap بوعلام حنان", "tap دفع الموظف", "tap صرف المتبقي", "tap تأكيد");
        Assert.Contains("النوع: راتب ثابت", screen);
        // The salary payment is keyed by the current month as yyyy-MM, and Single requires one
        // record for that period.
        var salary = Store.GetRecords("employees:الدفعات").Single(row => row["periodKey"] == DateTime.Today.ToString("yyyy-MM"));
        Assert.Equal(("32000", "مدفوع"), (salary["amount"], salary["status"]));
        // A second payment of the remainder is refused because the period is already fully paid.
        Assert.Contains("تم سداد راتب هذه الفترة بالكامل.", Do("tap الرئيسية", "tap الموظفون", "tap بوعلام حنان", "tap دفع الموظف", "tap صرف المتبقي"));
    }

    [Fact]
    public void ManagerTransfersBetweenTwoCashboxesAndApprovesAPendingTransfer()
    {
        DemoLogIn("admin", "admin");
        // The admin transfer of 5000 from FIN to MAIN is stored already approved, as the next
        // assertions check.
        Do("tap الصناديق", "tap صندوق المالية", "tap تحويل", "tap تحويل", "type 2 5000", "type 5 تسوية", "tap تأكيد التحويل", "tap تأكيد");
        var transfer = Store.GetRecords("cashbox-transfers").Single(row => row["reason"] == "تسوية");
        Assert.Equal((Box("FIN").Id.ToString(), Box("MAIN").Id.ToString(), "5000", "معتمد"), (transfer["fromId"], transfer["toId"], transfer["amount"], transfer["status"]));
        var transfers = Store.GetRecords("cashbox-transfers");
        // A pending request from MAIN to FIN, requested by another user, is written straight into
        // the store so the approval screen has one to offer. Its code is part of the button label
        // tapped next.
        transfers.Insert(0, new DataRecord { ["code"] = "TR-WAIT-1", ["fromId"] = Box("MAIN").Id.ToString(), ["toId"] = Box("FIN").Id.ToString(), ["amount"] = "3000", ["status"] = "بانتظار الاعتماد", ["requestedBy"] = "finance" });
        Store.SetRecords("cashbox-transfers", transfers);
        Do("tap الرئيسية", "tap الصناديق", "tap صندوق المالية", "tap اعتماد تحويل", "tap اعتماد التحويل • TR-WAIT-1");
        var approved = Store.GetRecords("cashbox-transfers").Single(row => row["code"] == "TR-WAIT-1");
        // approvedBy records the signed-in admin.
        Assert.Equal(("معتمد", "admin"), (approved["status"], approved["approvedBy"]));
    }

    [Fact]
    public void ExpenseIsSpentFromTheChosenBox()
    {
        DemoLogIn();
        // A device set to a locale of another calendar still offers and writes the Gregorian date.
        var culture = CultureInfo.CurrentCulture;
        // In .NET, ar-SA defaults to a non-Gregorian calendar. The finally block restores the
        // culture even if Do throws, so later tests in the collection run unchanged.
        CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
        string screen;
        try
        {
            screen = Do("tap المصاريف", "tap إضافة", "pick 1 صندوق الإدارة", "type 2 أقلام", "type 4 1500", "tap اعتماد المصروف", "tap تأكيد");
        }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Contains("البيان: أقلام", screen);
        var expense = Store.GetRecords("charges").Single(row => row["title"] == "أقلام");
        // The expected date is formatted with the invariant culture, so it is Gregorian whatever
        // the device locale.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), expense["date"]);
        Assert.Contains(Store.GetRecords("cashbox-movements"), row => row["type"] == "صرف" && row["amount"] == "1500" && row["cashboxId"] == Box("ADM").Id.ToString() && row["sourceId"] == expense.Id.ToString());
    }

    [Fact]
    public void EmptyAmountIsRefusedWithTheFormsMessage()
    {
        DemoLogIn();
        // Field 4, the amount, is left empty, so approval is refused before any charge is written.
        var screen = Do("tap المصاريف", "tap إضافة", "type 2 أقلام", "tap اعتماد المصروف");
        Assert.Contains("اكتب مبلغًا صحيحًا أكبر من صفر.", screen);
        Assert.DoesNotContain(Store.GetRecords("charges"), row => row["title"] == "أقلام");
    }

    [Fact]
    public void LossTakesTheQuantityOffTheArticle()
    {
        DemoLogIn();
        // Quantities are stored as text and parsed as decimal before subtracting.
        var before = decimal.Parse(Store.GetRecords("articles").Single(row => row["name"] == "قلم أزرق")["quantity"]);
        Do("tap الخسائر", "tap إضافة", "tap قلم أزرق", "type 1 3", "type 3 أقلام مكسورة", "tap اعتماد الخسارة", "tap تأكيد");
        Assert.Contains(Store.GetRecords("losses"), row => row["reason"] == "أقلام مكسورة" && row["quantity"] == "3");
        Assert.Equal(before - 3, decimal.Parse(Store.GetRecords("articles").Single(row => row["name"] == "قلم أزرق")["quantity"]));
    }

    [Fact]
    public void CreditRepaymentGoesIntoABoxTheManagerOpenedToIt()
    {
        DemoLogIn("admin", "admin");
        // Before the box is edited, no active box accepts this repayment, so the action is
        // refused.
        Assert.Contains("لا يوجد صندوق نشط ومسموح", Do("tap الديون", "tap ولي تلميذ تجريبي 3", "tap استرجاع مبلغ"));
        Do("tap الرئيسية", "tap الصناديق", "tap الصندوق الرئيسي", "tap تعديل صندوق", "tap السماح بكل مصادر الاستقبال", "tap حفظ الصندوق");
        // Saving the form keeps the box's transfer targets (kept by box code) and opens it to every source.
        Assert.Equal("", Box("MAIN")["receiveSources"]);
        // Order sorts the codes so the check does not depend on the stored order.
        Assert.Equal(["ADM", "DIR", "FIN", "REG"], Box("MAIN")["transferTargets"].Split(',').Order());
        Do("tap الرئيسية", "tap الديون", "tap ولي تلميذ تجريبي 3", "tap استرجاع مبلغ", "type 2 2500", "tap تنفيذ استرجاع مبلغ", "tap تأكيد");
        var credit = Store.GetRecords("credits").Single(row => row["name"] == "ولي تلميذ تجريبي 3");
        // The 2500 repayment gives paid 10000 and remaining 5000, so before it 7500 was paid and
        // 7500 remained out of 15000.
        Assert.Equal(("10000", "5000"), (credit["paid"], credit["remaining"]));
        Assert.Contains(Store.GetRecords("cashbox-movements"), row => row["type"] == "إيداع" && row["amount"] == "2500" && row["cashboxId"] == Box("MAIN").Id.ToString());
    }

    [Fact]
    public void PurchasePaymentLowersWhatRemains()
    {
        DemoLogIn();
        var screen = Do("tap المشتريات", "tap DEMO-PUR-003", "tap إضافة دفعة", "type 2 3000", "tap تسجيل الدفعة", "tap تأكيد");
        Assert.Contains("المستند: DEMO-PUR-003", screen);
        var purchase = Store.GetRecords("purchases").Single(row => row["code"] == "DEMO-PUR-003");
        // The 3000 payment leaves 51000 paid and 2000 remaining, so before it 48000 was paid and
        // 5000 remained out of 53000.
        Assert.Equal(("51000", "2000"), (purchase["paid"], purchase["remaining"]));
    }

    [Fact]
    public void BookIsLentAndReturned()
    {
        DemoLogIn();
        Assert.Contains("سُجلت الإعارة.", Do("tap المكتبة", "tap مبادئ البرمجة", "tap إعارة", "tap قدور سارة", "tap تسجيل الإعارة", "tap تأكيد"));
        // The local function reloads the book on each call, so the values read after the return
        // reflect the later actions.
        DataRecord Book() => Store.GetRecords("library").Single(row => row["code"] == "DEMO-BOOK-006");
        var loan = Store.GetRecords("library-loans").Single(row => row["bookId"] == Book().Id.ToString() && row["student"] == "قدور سارة");
        Assert.Equal(("1", "متاح مع إعارة"), (Book()["borrowed"], Book()["status"]));
        // Field 1 is set to 1, returning a single copy.
        Do("tap حسنًا", "tap الرئيسية", "tap المكتبة", "tap مبادئ البرمجة", "tap إرجاع", "type 1 1", "tap إرجاع هذه النسخة", "tap تأكيد");
        Assert.Equal("0", Book()["borrowed"]);
        // The return is judged through SecondaryWorkflowService.IsReturned on the reloaded loan
        // rather than through one field.
        Assert.True(SecondaryWorkflowService.IsReturned(Store.GetRecord(loan.Id)!));
    }
}
