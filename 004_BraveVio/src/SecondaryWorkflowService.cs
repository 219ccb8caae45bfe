/*
 * Posts and reverses cash, stock, credit and payment records, and also handles library loans,
 * waiting-list group launches and attendance import, all against a DataStore that holds lists of
 * DataRecord keyed by module name. Each posting or cancelling method follows the same shape. When
 * store.OnlineNeedsAtomic is set, it runs itself again inside store.RunAtomic and returns that
 * result. Otherwise it opens a BeginOnlineCall scope and does every lookup, check and save inside
 * one RunAtomic delegate, passing the result out through a captured local. Records are read again
 * from the store by Id instead of trusting the caller's copy. Cash effects go through
 * FinancialWorkflow.UpsertCashboxMovement and are checked with BoxBalance, and cancellation marks
 * records with MarkCancelled instead of removing them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
namespace BraveVio;
/// <summary>
/// Holds no state of its own; everything it reads or writes lives in the DataStore passed to each
/// method.
/// </summary>
internal static class SecondaryWorkflowService
{
    /// <summary>
    /// Works on a clone of the proposed expense and saves that clone. The amount must be positive
    /// with at most two decimals. An Id above zero means an edit: the stored expense must still
    /// exist and must not be cancelled, and its existing cash movement must be in the same box. The
    /// old amount is added back to the box balance only when the old movement is "معتمد". For
    /// example, editing 100 to 120 in a box whose balance is 30 passes, because 30+100 ≥ 120. The
    /// first Save comes before the movement because the movement code and sourceId are built from
    /// expense.Id, e.g. Id 42 gives "EXP-CASH-000042".
    /// </summary>
    internal static DataRecord PostExpense(DataStore store, DataRecord proposed, string boxCode, string user) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=PostExpense(store,proposed,boxCode,user)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(PostExpense),new { proposed,boxCode,user }); DataRecord? result=null; store.RunAtomic(()=>{ DataRecord expense=proposed.Clone(); decimal amount=PositiveMoney(expense["amount"]); expense["date"]=Date(expense["date"]); if(string.IsNullOrWhiteSpace(expense["title"])) throw new InvalidOperationException("اكتب بيان المصروف."); DataRecord box=Box(store,boxCode,user,true,"charges"); DataRecord? current=expense.Id>0? store.GetRecords("charges").FirstOrDefault(r=>r.Id==expense.Id)?? throw new InvalidOperationException("المصروف لم يعد موجوداً.") : null; if(current is not null && current["status"]
        .Contains("ملغ")) throw new InvalidOperationException("المصروف ملغى."); DataRecord? oldMovement=store.GetRecords("cashbox-movements").FirstOrDefault(m=>m["sourceModule"]=="charges"&&m["sourceId"]==expense.Id.ToString(CultureInfo.InvariantCulture)); if(oldMovement is not null && oldMovement["cashboxId"]!=box.Id.ToString(CultureInfo.InvariantCulture)) throw new InvalidOperationException("تعديل صندوق مصروف معتمد يتطلب إلغاءه ثم تسجيل مصروف جديد."); decimal oldAmount=oldMovement is not null&&oldMovement["status"]=="معتمد"? Number(oldMovement["amount"]):0; if(
        BoxBalance(store,box)+oldAmount<amount) throw new InvalidOperationException("رصيد الصندوق لا يكفي للمصروف."); expense["amount"]=Money(amount); expense["responsible"]=user; expense["status"]="معتمد"; Save(store,"charges",expense); DataRecord movement=FinancialWorkflow.UpsertCashboxMovement(store,
        $"EXP-CASH-{expense.Id:000000}",expense["date"],box["code"],"صرف",amount,expense["reference"],expense["title"],user,"charges",expense.Id,"معتمد",user) ?? throw new InvalidOperationException("تعذر تسجيل حركة صرف المصروف."); expense["cashbox"]=box["name"]; expense["cashboxId"]=box.Id.ToString(CultureInfo.InvariantCulture); expense["cashboxMovementId"]=movement.Id.ToString(CultureInfo.InvariantCulture); Save(store,"charges",expense); store.AddRelation(expense.Id,movement.Id,"expense-cashbox-movement",amount,"معتمد",""); result=expense; }); return result!; }
    /// <summary>
    /// A grant (repayment false) is outgoing, so it needs spend rights and enough box balance, and
    /// it raises the debt total. A repayment is a deposit, raises paid, and may not exceed the
    /// remaining amount (total−paid, floored at zero). For example, with total 500 and paid 200, a
    /// repayment of 150 gives paid 350 and remaining 150, while a grant of 100 gives total 600 and
    /// remaining 400. The credit movement is saved before the cash movement, since its Id forms the
    /// "CREDIT-CASH-" code, and it is saved again once the cash links are filled in.
    /// </summary>
    internal static DataRecord PostCredit(DataStore store, DataRecord credit, bool repayment, decimal amount, string date, string note, string boxCode, string user) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=PostCredit(store,credit,repayment,amount,date,note,boxCode,user)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(PostCredit),new { credit,repayment,amount,date,note,boxCode,user }); DataRecord? result=null; store.RunAtomic(()=>{ ValidateAmount(amount); DataRecord original=store.GetRecords("credits").FirstOrDefault(r=>r.Id==credit.Id) ?? throw new InvalidOperationException("ملف الدين غير موجود."); if(original["status"].Contains("محظور")) throw new InvalidOperationException("هذا الدين محظور."); decimal total=Math.Max(0,Number(original["amount"])),paid=Math.Max(0,Number(original["paid"])); if(repayment&&amount>Math.Max(0,total-paid)) throw new InvalidOperationException("المبلغ أكبر من باقي الدين."); DataRecord box=Box(store,boxCode,user,!repayment,"credits"); if(!repayment&&BoxBalance(store,box)<amount) throw new InvalidOperationException("رصيد الصندوق لا يكفي لمنح المبلغ."); DataRecord movement=new(); movement["date"]=Date(date); movement["credit"]=WorkspaceUi.Display(original); movement["creditId"]=original.Id.ToString(CultureInfo.InvariantCulture); movement["parentId"]=original.Id.ToString(CultureInfo.InvariantCulture); movement["type"]=repayment?"استرجاع مبلغ":"منح مبلغ"; movement["amount"]=Money(amount); movement["note"]=note; movement["status"]="معتمد"; movement["user"]=user; if(repayment)paid+=amount; else total+=amount; original["amount"]=Money(total); original["paid"]=Money(paid); original["remaining"]=Money(Math.Max(0,total-paid)); movement["balance"]=original["remaining"]; Save(store,"credits",original); Save(store,
        "credit-movements",movement); DataRecord cash=FinancialWorkflow.UpsertCashboxMovement(store,$"CREDIT-CASH-{movement.Id:000000}",movement["date"],box["code"],repayment?"إيداع":"صرف",amount,movement["code"],movement["type"]+" • "+WorkspaceUi.Display(original),user,"credit-movements",movement.Id,"معتمد",user) ?? throw new InvalidOperationException("تعذر تسجيل حركة صندوق الدين."); movement["cashboxId"]=box.Id.ToString(CultureInfo.InvariantCulture); movement["cashbox"]=box["name"]; movement["cashboxMovementId"]=cash.Id.ToString(CultureInfo.InvariantCulture); Save(store,"credit-movements",movement); store.AddRelation(original.Id,movement.Id,"credit-movement",amount,movement["type"],""); store.AddRelation(movement.Id,cash.Id,"credit-cashbox-movement",amount,"معتمد",""); result=movement; }); return result!; }
    /// <summary>
    /// Only purchases, sales and invoices are accepted. The paid figure is the larger of the
    /// document's own paid field and the sum of its payments whose status contains neither the
    /// cancelled marker nor either spelling of the suspended marker, with every value floored at
    /// zero. For example, total 1000, a paid field of 300 and booked payments of 400 give paid 400
    /// and remaining 600.
    /// </summary>
    internal static DocumentBalance BalanceForDocument(DataStore store,string module,DataRecord document) { if(module!="purchases"&&module!="sales"&&module!="invoices") throw new InvalidOperationException("مستند الدفع غير صالح."); decimal total=Math.Max(0,Number(document["total"])); decimal booked=store.GetRecords("document-payments:"+module).Where(p=>p["parentId"]==document.Id.ToString(CultureInfo.InvariantCulture)&&!p["status"].Contains("ملغ")&&
        !p["status"].Contains("معلق")&&!p["status"].Contains("معلّق")).Sum(p=>Math.Max(0,Number(p["amount"]))); decimal paid=Math.Max(Math.Max(0,Number(document["paid"])),booked); return new DocumentBalance(total,paid,Math.Max(0,total-paid)); }
    /// <summary>
    /// Purchases are the only outgoing module. They need spend rights on the box and a balance at
    /// least as large as the amount, while sales and invoice payments are deposits. The amount may
    /// not exceed the remaining figure from BalanceForDocument, which is computed from the freshly
    /// read document.
    /// </summary>
    internal static DataRecord PostDocumentPayment(DataStore store,string module,DataRecord document,decimal amount,string date,string note,string boxCode,string user) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=PostDocumentPayment(store,module,document,amount,date,note,boxCode,user)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(PostDocumentPayment),new { module,document,amount,date,note,boxCode,user }); DataRecord? result=null; store.RunAtomic(()=>{ ValidateAmount(amount); DataRecord current=store.GetRecords(module).FirstOrDefault(r=>r.Id==document.Id) ?? throw new InvalidOperationException("المستند غير موجود."); if(current["status"].Contains("ملغ")) throw new InvalidOperationException("المستند ملغى."); DocumentBalance balance=BalanceForDocument(store,module,current); if(amount>balance.Remaining) throw new InvalidOperationException("المبلغ أكبر من باقي المستند."); bool outgoing=module=="purchases"; DataRecord box=Box(store,boxCode,user,outgoing,module); if(outgoing&&BoxBalance(store,box)<amount) throw new InvalidOperationException("رصيد الصندوق لا يكفي لدفعة الشراء."); DataRecord payment=new(); payment["parentId"]=current.Id.ToString(CultureInfo.InvariantCulture);
        // The payment is saved before the cash movement because its Id forms the "DOC-CASH-" code.
        // The document's paid value is rebuilt from balance.Paid, so it follows the booked
        // payments when those exceed the stored field. paymentStatus becomes settled only when the
        // amount equals the remaining figure exactly. For example, remaining 250 with a payment of
        // 250 gives "مسدد", while a payment of 100 leaves 150 and gives "دفع جزئي".
        payment["document"]=WorkspaceUi.Display(current); payment["date"]=Date(date); payment["amount"]=Money(amount); payment["note"]=note; payment["status"]="مدفوع"; payment["method"]="نقداً"; payment["user"]=user; string paymentModule="document-payments:"+module; Save(store,paymentModule,payment); DataRecord movement=FinancialWorkflow.UpsertCashboxMovement(store,$"DOC-CASH-{payment.Id:000000}",payment["date"],box["code"],outgoing?"صرف":"إيداع",amount,current["number"],"دفعة "+module+" • "+WorkspaceUi.Display(current),user,paymentModule,payment.Id,"معتمد",user) ?? throw new InvalidOperationException("تعذر ترحيل دفعة المستند إلى الصندوق."); payment["cashbox"]=box["name"]; payment["cashboxId"]=box.Id.ToString(CultureInfo.InvariantCulture); payment["cashboxMovementId"]=movement.Id.ToString(CultureInfo.InvariantCulture); Save(store,paymentModule,payment); current["paid"]=Money(balance.Paid+amount); current["remaining"]=Money(balance.Remaining-amount); current["paymentStatus"
        ]=balance.Remaining==amount?"مسدد":"دفع جزئي"; Save(store,module,current); store.AddRelation(current.Id,payment.Id,"document-payment",amount,"مدفوع",""); store.AddRelation(payment.Id,movement.Id,"document-payment-cashbox",amount,"معتمد",""); result=payment; }); return result!; }
    /// <summary>
    /// A loan needs a positive quantity and at least one free copy (quantity−borrowed ≥ 1). Both
    /// dates go through Date before they are compared, so a due date earlier than the loan date is
    /// rejected. A student may not hold a second unreturned loan of the same book, as judged by
    /// IsReturned.
    /// </summary>
    internal static DataRecord LoanBook(DataStore store,DataRecord book,DataRecord student,string date,string due,string note) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=LoanBook(store,book,student,date,due,note)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(LoanBook),new { book,student,date,due,note }); DataRecord? result=null; store.RunAtomic(()=>{ DataRecord currentBook=store.GetRecords("library").FirstOrDefault(r=>r.Id==book.Id) ??
        throw new InvalidOperationException("الكتاب غير موجود."); DataRecord currentStudent=store.GetRecords("students").FirstOrDefault(r=>r.Id==student.Id) ?? throw new InvalidOperationException("التلميذ غير موجود."); decimal total=Number(currentBook["quantity"]),borrowed=Number(currentBook["borrowed"]); if(total<=0||total-borrowed<1) throw new InvalidOperationException("لا توجد نسخة متاحة للإعارة."); if(DateTime.ParseExact(Date(due),"yyyy-MM-dd",CultureInfo.InvariantCulture)<DateTime.ParseExact(Date(date),"yyyy-MM-dd",CultureInfo.InvariantCulture)) throw new InvalidOperationException("تاريخ الاستحقاق يسبق تاريخ الإعارة."); if(store.GetRecords("library-loans").Any(l=>l["bookId"]
        ==book.Id.ToString(CultureInfo.InvariantCulture)&&l["studentId"]==student.Id.ToString(CultureInfo.InvariantCulture)&&!IsReturned(l))) throw new InvalidOperationException("لدى هذا التلميذ نسخة معارة من الكتاب ولم يُرجعها."); DataRecord loan=new(); loan["date"]=Date(date); loan["dueDate"]=Date(due); loan["bookId"]=book.Id.ToString(CultureInfo.InvariantCulture); loan["book"]=WorkspaceUi.Display(currentBook); loan["studentId"]=student.Id.ToString(CultureInfo.InvariantCulture); loan["student"]=WorkspaceUi.Display(currentStudent); loan["status"]="معار"; loan["note"]=note; Save(store,"library-loans",loan);
        // The book status is chosen from the counts taken before the increment. For example, with
        // 3 copies and 1 borrowed, 3−1=2 > 1, so copies remain available. With 3 copies and 2
        // borrowed, 3−2=1 is not greater than 1, so the status becomes all copies loaned.
        currentBook["borrowed"]=Money(borrowed+1); currentBook["status"]=total-borrowed>1?"متاح مع إعارة":"كل النسخ معارة"; Save(store,"library",currentBook); store.AddRelation(currentBook.Id,loan.Id,"book-loan"); store.AddRelation(currentStudent.Id,loan.Id,"student-loan"); result=loan; }); return result!; }
    /// <summary>
    /// The book is found through the loan's stored bookId, not through the parameter. The return
    /// date may not precede the loan date. The borrowed count goes down by one but never below
    /// zero, and the status goes back to plain available once nothing is borrowed. No relation is
    /// added on return.
    /// </summary>
    internal static DataRecord ReturnBook(DataStore store,DataRecord loan,string returnDate) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=ReturnBook(store,loan,returnDate)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(ReturnBook),new { loan,returnDate }); DataRecord? result=null; store.RunAtomic(()=>{ DataRecord current=store.GetRecords("library-loans").FirstOrDefault(r=>r.Id==loan.Id) ?? throw new InvalidOperationException(
        "سجل الإعارة غير موجود."); if(IsReturned(current)) throw new InvalidOperationException("أُرجع الكتاب بالفعل."); DataRecord book=store.GetRecords("library").FirstOrDefault(r=>r.Id.ToString(CultureInfo.InvariantCulture)==current["bookId"]) ?? throw new InvalidOperationException("ملف الكتاب غير موجود."); if(DateTime.ParseExact(Date(returnDate),"yyyy-MM-dd",CultureInfo.InvariantCulture)<DateTime.ParseExact(Date(current["date"]),"yyyy-MM-dd",CultureInfo.InvariantCulture)) throw new InvalidOperationException("تاريخ الإرجاع يسبق الإعارة."); book["borrowed"]=Money(Math.Max(0,Number(book["borrowed"])-1)); book["status"]=Number(book["borrowed"])>0?"متاح مع إعارة":"متاح"; current["returnDate"]=Date(returnDate); current["status"]="مُرجع"; Save(store,"library",book); Save(store,"library-loans",current); result=current; }); return result!; }
    /// <summary>
    /// A loan counts as returned if it has any returnDate, or if its status contains either
    /// spelling of the returned word, with or without the diacritic. This keeps records written
    /// without the returnDate field from being lent twice.
    /// </summary>
    internal static bool IsReturned(DataRecord loan) => !string.IsNullOrWhiteSpace(loan["returnDate"])||loan["status"].Contains("مرجع")||loan["status"].Contains("مُرجع");
    /// <summary>
    /// An Id above zero edits an existing loss. That loss must exist, must not be cancelled and
    /// must keep its article. Stock available for the loss adds back the old quantity unless the
    /// old status is exactly "غير معتمد". For example, stock 8, an old approved loss of 5 and a new
    /// quantity of 10 give 13 available, and stock is left at 3. The value is quantity × buyPrice.
    /// The quantity goes through Number, not PositiveMoney, so it has no limit on decimal places.
    /// </summary>
    internal static DataRecord PostLoss(DataStore store,DataRecord article,DataRecord proposed) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=PostLoss(store,article,proposed)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(PostLoss),new { article,proposed }); DataRecord? result=null; store.RunAtomic(()=>{ DataRecord current=store.GetRecords("articles").FirstOrDefault(r=>r.Id==article.Id)??throw new InvalidOperationException("الصنف غير موجود."); DataRecord loss=proposed.Clone(); decimal quantity=Number(loss["quantity"]); if(quantity<=0) throw new InvalidOperationException("اكتب كمية خسارة موجبة."); DataRecord? oldLoss=loss.Id>0?store.GetRecords("losses")
        .FirstOrDefault(r=>r.Id==loss.Id)??throw new InvalidOperationException("سجل الخسارة غير موجود."):null; if(oldLoss is not null&&oldLoss["status"].Contains("ملغ")) throw new InvalidOperationException("الخسارة ملغاة ولا تعدّل."); if(oldLoss is not null&&oldLoss["articleId"]!=article.Id.ToString(CultureInfo.InvariantCulture)) throw new InvalidOperationException("لا يمكن تغيير صنف خسارة معتمدة."); decimal availableStock=Number(current["quantity"])+(oldLoss is not null&&oldLoss["status"]!="غير معتمد"?Number(oldLoss["quantity"]):0); if(quantity>availableStock) throw new InvalidOperationException("كمية الخسارة أكبر من المخزون المتاح."); if(string.IsNullOrWhiteSpace(loss["reason"])) throw new
        InvalidOperationException("اكتب سبب الخسارة."); loss["article"]=WorkspaceUi.Display(current); loss["articleId"]=current.Id.ToString(CultureInfo.InvariantCulture); loss["date"]=Date(loss["date"]); loss["value"]=Money(quantity*Number(current["buyPrice"])); loss["quantity"]=Money(quantity); loss["status"]="معتمد"; current["quantity"]=Money(availableStock-quantity); Save(store,"articles",current); Save(store,"losses",loss); store.AddRelation(current.Id,loss.Id,"article-loss",Number(loss["value"]),"معتمد",""); result=loss; }); return result!; }
    /// <summary>
    /// Cash reversal runs before the expense is marked. If CancelRelatedCash throws, for example
    /// because a deposit cannot be reversed, the expense is never marked cancelled or saved.
    /// </summary>
    internal static DataRecord CancelExpense(DataStore store,DataRecord expense,string user,string reason) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=CancelExpense(store,expense,user,reason)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(CancelExpense),new { expense,user,reason }); DataRecord? result=null; store.RunAtomic(()=>{ DataRecord current=CurrentCancelable(store,"charges",expense,reason); CancelRelatedCash(store,"charges",current,user,reason); MarkCancelled(current,user,reason); Save(store,"charges",current); result=current; }); return result!; }
    internal static DataRecord DeleteLoss(DataStore store,DataRecord loss,string user,string reason) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=DeleteLoss(store,loss,user,reason)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(DeleteLoss),new { loss,user,reason });
        // The loss record is marked cancelled, not removed. Stock is given back unless the status
        // contains "غير معتمد", matching the add-back rule in PostLoss. A new article-loss
        // relation is added carrying the cancelled status and the reason.
        DataRecord? result=null; store.RunAtomic(()=>{ DataRecord current=CurrentCancelable(store,"losses",loss,reason); DataRecord article=store.GetRecords("articles").FirstOrDefault(a=>a.Id.ToString(CultureInfo.InvariantCulture)==current["articleId"]) ?? throw new InvalidOperationException("لا يمكن إلغاء الخسارة لأن الصنف غير موجود."); if(!current["status"].Contains("غير معتمد")) article["quantity"]=Money(Number(article["quantity"])+Number(current["quantity"])); MarkCancelled(current,user,reason); Save(store,"articles",article); Save(store,"losses",current); store.AddRelation(article.Id,current.Id,"article-loss",Number(current["value"]),"ملغى",reason); result=current; }); return result!; }
    /// <summary>
    /// Only the three named payroll module keys are accepted, and this check runs after the online
    /// call is opened but before the atomic block. Related cash movements are found by this module
    /// key as sourceModule.
    /// </summary>
    internal static DataRecord CancelPayroll(DataStore store,string payrollModule,DataRecord payment,string user,string reason) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=CancelPayroll(store,payrollModule,payment,user,reason)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(CancelPayroll),new { payrollModule,payment,user,reason }); if(payrollModule!="teachers:دفعات الأساتذة"&&payrollModule!="teachers:دفعات إضافية"&&payrollModule!="employees:الدفعات") throw new InvalidOperationException("نوع سجل الأجر غير صالح للإلغاء."); DataRecord? result=null; store.RunAtomic(()=>{ DataRecord current=CurrentCancelable(store,payrollModule,payment,reason); CancelRelatedCash(store,payrollModule,current,user,reason); MarkCancelled(current,user,reason); Save(store,payrollModule,current);
        result=current; }); return result!; }
    /// <summary>
    /// The balance is taken before the payment is cancelled, so balance.Paid still includes this
    /// payment. Subtracting its amount gives the new paid value, floored at zero. For example,
    /// total 1000, paid 600 and a cancelled payment of 200 give paid 400, remaining 600 and "دفع
    /// جزئي". CancelDocument also calls this method inside its own atomic block.
    /// </summary>
    internal static DataRecord CancelDocumentPayment(DataStore store,string documentModule,DataRecord payment,string user,string reason) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=CancelDocumentPayment(store,documentModule,payment,user,reason)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(CancelDocumentPayment),new { documentModule,payment,user,reason }); if(documentModule!="purchases"&&documentModule!="sales"&&documentModule!="invoices") throw new InvalidOperationException("نوع المستند غير صالح."); DataRecord? result=null; store.RunAtomic(()=>{ string paymentModule="document-payments:"+documentModule; DataRecord current=CurrentCancelable(store,paymentModule,payment,reason); DataRecord document=store.GetRecords(documentModule).FirstOrDefault(d=>d.Id.ToString(CultureInfo.InvariantCulture)==current["parentId"])??
        throw new InvalidOperationException("المستند الأصلي غير موجود."); DocumentBalance balance=BalanceForDocument(store,documentModule,document); CancelRelatedCash(store,paymentModule,current,user,reason); MarkCancelled(current,user,reason); Save(store,paymentModule,current); decimal nextPaid=Math.Max(0,balance.Paid-Number(current["amount"])); document["paid"]=Money(nextPaid); document["remaining"]=Money(Math.Max(0,balance.Total-nextPaid)); document["paymentStatus"
        ]=nextPaid<=0?"غير مسدد":nextPaid>=balance.Total?"مسدد":"دفع جزئي"; Save(store,documentModule,document); result=current; }); return result!; }
    internal static DataRecord CancelDocument(DataStore store,string module,DataRecord document,string user,string reason) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=CancelDocument(store,module,document,user,reason)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(CancelDocument),new { module,document,user,reason }); if(module!="purchases"&&module!="sales"&&module!="invoices") throw new InvalidOperationException("نوع المستند غير صالح."); DataRecord? result=null; store.RunAtomic(()=>{ DataRecord current=CurrentCancelable(store,module,document,reason);
        // For sales and purchases, stock is reversed per article by summing the quantities of the
        // document's lines that are not cancelled, grouped by articleId. Sales add the quantity
        // back and purchases subtract it. A purchase cannot be cancelled if that would take stock
        // below zero. For example, buying 10 when only 4 remain in stock would leave −6. Invoices
        // skip stock entirely. Next, each live payment is cancelled through CancelDocumentPayment,
        // then cash linked directly to the document, then all of its lines, before paid and
        // remaining are set to zero.
        string linesModule="lines:"+module; ObservableCollection<DataRecord> allLines=store.GetRecords(linesModule); if(module=="purchases"||module=="sales"){ List<DataRecord> documentLines=allLines.Where(l=>l["parentId"]==current.Id.ToString(CultureInfo.InvariantCulture)&&!l["status"].Contains("ملغ")).ToList(); ObservableCollection<DataRecord> articles=store.GetRecords("articles"); foreach(IGrouping<string,DataRecord> group in documentLines.GroupBy(l=>l["articleId"])){ DataRecord? article=articles.FirstOrDefault(a=>a.Id.ToString(CultureInfo.InvariantCulture)==group.Key); if(article is null) throw new InvalidOperationException("صنف مستند المخزون غير موجود؛ لا يمكن إلغاء المستند."); decimal qty=group.Sum(l=>Number(l["quantity"])); if(qty<0) throw new InvalidOperationException("كمية بند المخزون غير صالحة."); decimal next
        =Number(article["quantity"])+(module=="sales"?qty:-qty); if(next<0) throw new InvalidOperationException("بعض مخزون الشراء استُعمل؛ لا يمكن إلغاء هذه المشتريات قبل معالجة المخزون."); article["quantity"]=Money(next); } SaveAll(store,"articles",articles); } foreach(DataRecord payment in store.GetRecords("document-payments:"+module).Where(p=>p["parentId"]==current.Id.ToString(CultureInfo.InvariantCulture)&&!p["status"].Contains("ملغ")).ToList()) CancelDocumentPayment(store,module,payment,user,reason); CancelRelatedCash(store,module,current,user,reason); foreach(DataRecord line in allLines.Where(l=>l["parentId"]==current.Id.ToString(CultureInfo.InvariantCulture))) MarkCancelled(line,
        user,reason); SaveAll(store,linesModule,allLines); current["paid"]="0"; current["remaining"]="0"; current["paymentStatus"]="ملغى"; MarkCancelled(current,user,reason); Save(store,module,current); result=current; }); return result!; }
    /// <summary>
    /// Shared entry check for cancellation. A non-blank reason is required, the record is read
    /// again from the module by Id, and a record whose status already contains the cancelled marker
    /// is refused.
    /// </summary>
    static DataRecord CurrentCancelable(DataStore store,string module,DataRecord record,string reason) { if(string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("اكتب سبب الإلغاء."); DataRecord current=store.GetRecords(module).FirstOrDefault(r=>r.Id==record.Id)?? throw new InvalidOperationException("السجل غير موجود."); if(current["status"].Contains("ملغ")) throw new InvalidOperationException("السجل ملغى بالفعل."); return current; }
    /// <summary>
    /// Finds cash movements that point back to the source through sourceModule and sourceId, or
    /// through the source's own cashboxMovementId, skipping any already cancelled. Reversing an
    /// approved deposit takes money back out of the box, so the box must currently hold at least
    /// that amount. Spending movements are cancelled with no balance check. The whole movement list
    /// is written back after each movement is marked.
    /// </summary>
    static void CancelRelatedCash(DataStore store,string sourceModule,DataRecord source,string user,string reason) { ObservableCollection<DataRecord> movements=store.GetRecords("cashbox-movements"); string sourceId=source.Id.ToString(CultureInfo.InvariantCulture); foreach(DataRecord movement in movements.Where(m=>(m["sourceModule"]==sourceModule&&m["sourceId"]==sourceId)||(!string.IsNullOrWhiteSpace(source["cashboxMovementId"])&&m.Id.ToString(CultureInfo.InvariantCulture)==source["cashboxMovementId"])).Where(m=>!m["status"].Contains("ملغ")).ToList()) { if(movement["type"]=="إيداع"&&movement["status"]=="معتمد") { DataRecord box=store
        .GetRecords("cashboxes").FirstOrDefault(b=>b.Id.ToString(CultureInfo.InvariantCulture)==movement["cashboxId"])??throw new InvalidOperationException("صندوق العملية غير موجود."); if(BoxBalance(store,box)<Number(movement["amount"])) throw new InvalidOperationException("رصيد الصندوق لا يكفي لعكس القبض؛ أعد الأموال إلى الصندوق أولاً."); } MarkCancelled(movement,user,reason); SaveAll(store,"cashbox-movements",movements); } }
    /// <summary>
    /// Stamps the local time in the round-trip "O" format together with the user and reason. The
    /// status value written here is the one that later Contains("ملغ") checks treat as cancelled.
    /// </summary>
    static void MarkCancelled(DataRecord record,string user,string reason){ record["status"]="ملغى"; record["cancelledBy"]=user; record["cancelledAt"]=DateTime.Now.ToString("O",CultureInfo.InvariantCulture); record["cancelReason"]=reason; }
    /// <summary>
    /// Replaces the module's whole record list in one call.
    /// </summary>
    static void SaveAll(DataStore store,string module,IEnumerable<DataRecord> records)=>store.SetRecords(module,records);
    /// <summary>
    /// A waiting entry can be launched only once. It is blocked if its status marks it as launched
    /// or if launchedGroupId is set. Students come from their student-group relations to the entry
    /// (student → entry, as the waiting list links them), or, if there are none, from those whose
    /// code matches the entry's studentCode.
    /// </summary>
    internal static DataRecord LaunchWaitingGroup(DataStore store,DataRecord waiting,string targetModule,string title,DataRecord teacher,string start,decimal fee) { if(store.OnlineNeedsAtomic){ DataRecord? onlineResult=null; store.RunAtomic(()=>onlineResult=LaunchWaitingGroup(store,waiting,targetModule,title,teacher,start,fee)); return onlineResult!; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(LaunchWaitingGroup),new { waiting,targetModule,title,teacher,start,fee }); if(targetModule!="rotations"&&targetModule!="monthly-groups"&&targetModule!="formations") throw new InvalidOperationException("نوع الفوج غير صالح."); DataRecord? result=null; store.RunAtomic(()=>{ DataRecord current=store.GetRecords("waiting-list").FirstOrDefault(r=>r.Id==waiting.Id) ?? throw new InvalidOperationException("فوج الانتظار غير موجود."); if(current["status"].Contains("إطلاق")||
        !string.IsNullOrWhiteSpace(current["launchedGroupId"])) throw new InvalidOperationException("أُطلق هذا الفوج مسبقاً."); if(string.IsNullOrWhiteSpace(title)) throw new InvalidOperationException("اكتب اسم الفوج."); if(fee<0) throw new InvalidOperationException("التعريفة لا تكون سالبة."); DataRecord currentTeacher=store.GetRecords("teachers").FirstOrDefault(r=>r.Id==teacher.Id)??throw new InvalidOperationException("الأستاذ غير موجود."); DataRecord group=new(); group["name"]=title; group["title"]=title; group["teacher"]=WorkspaceUi.Display(currentTeacher); group["teacherId"]=currentTeacher.Id.ToString(CultureInfo.InvariantCulture); group["start"]=Date(start); group["fee"]=Money(fee); group["status"]="مفتوحة"; group["originWaitingId"]=current.Id.ToString(CultureInfo.InvariantCulture); group["sessionsPerWeek"]="1"; group["module"]="من قائمة الانتظار"; Save(store,targetModule,group); var children=store.GetRelated(current.Id,"student-group","students",false).ToList(); if(children.Count==0&&!string.IsNullOrWhiteSpace(current["studentCode"])) children.AddRange(store.GetRecords("students").Where(s=>s["code"]==
        current["studentCode"])); foreach(var c in children) store.AddRelation(c.Id,group.Id,"student-group",0,"نشط","إطلاق فوج الانتظار"); current["status"]="تم إطلاق الفوج"; current["launchedGroupId"
        ]=group.Id.ToString(CultureInfo.InvariantCulture); current["launchedModule"]=targetModule; Save(store,"waiting-list",current); store.AddRelation(current.Id,group.Id,"waiting-launched-group",0,"",""); result=group; }); return result!; }
    /// <summary>
    /// The delimiter is chosen once from the first non-empty line: a semicolon if it contains one,
    /// otherwise a comma. A BOM is trimmed from each line. Only the first line may be a header, and
    /// only if its first field is "date" (any case) or contains the Arabic date word; a bad date on
    /// any later line fails in Date. Times in hh:mm or hh:mm:ss form are stored as hh:mm, so
    /// "08:05:30" becomes "08:05". Direction defaults to entry when the fifth field is missing or
    /// blank. Line numbers in error messages count non-empty lines from 1.
    /// </summary>
    internal static IReadOnlyList<DataRecord> ParseAttendanceFile(string content) { var raw=content.Split(["\r\n","\n","\r"],StringSplitOptions.RemoveEmptyEntries); var rows=new List<DataRecord>(); if(raw.Length==0) return rows; char delimiter=raw[0].Contains(';')?';':','; for(int line=0;line<raw.Length;line++) { var f=CsvRow(raw[line].TrimStart('\uFEFF'),delimiter); if(f.Count<3) throw new InvalidOperationException($"السطر {line+1} يحتاج تاريخاً ووقتاً وشخصاً."); if(line==0&&!DateTime.TryParseExact(f[0],"yyyy-MM-dd",CultureInfo.InvariantCulture
        ,DateTimeStyles.None,out _)){ if(!f[0].Equals("date",StringComparison.OrdinalIgnoreCase)&&!f[0].Contains("تاريخ")) throw new InvalidOperationException("التاريخ يجب أن يكون YYYY-MM-DD؛ يمكنك إضافة عنوان date,time,person,type,direction."); continue; } if(!TimeSpan.TryParseExact(f[1],["hh\\:mm","hh\\:mm\\:ss"],CultureInfo.InvariantCulture,out var time)||time<TimeSpan.Zero||time.TotalHours>=24) throw new InvalidOperationException($"وقت السطر {line+1} غير صالح."); if(string.IsNullOrWhiteSpace(f[2])) throw new InvalidOperationException($"الشخص في السطر {line+1} فارغ."); string direction=f.Count>4&&!string.IsNullOrWhiteSpace(f[4])?f[4]:"دخول"; if(direction
        !="دخول"&&direction!="خروج") throw new InvalidOperationException($"اتجاه السطر {line+1} يكون دخول أو خروج."); DataRecord row=new(); row["date"]=Date(f[0]); row["time"]=time.ToString(@"hh\:mm",CultureInfo.InvariantCulture); row["person"]=f[2]; row["type"]=f.Count>3?f[3]:""; row["direction"]=direction; row["device"]="استيراد ملف محلي"; rows.Add(row); } return rows; }
    /// <summary>
    /// Duplicates are detected by AttendanceIdentity, ignoring case, against the existing rows and
    /// within the same batch, so a candidate repeated in the input is imported once. New rows are
    /// cloned and inserted at the front, and the count of inserted rows is returned.
    /// </summary>
    internal static int ImportAttendance(DataStore store,IEnumerable<DataRecord> candidates) { if(store.OnlineNeedsAtomic){ int onlineResult=0; store.RunAtomic(()=>onlineResult=ImportAttendance(store,candidates)); return onlineResult; } using var online=store.BeginOnlineCall(nameof(SecondaryWorkflowService),nameof(ImportAttendance),new { candidates }); int imported=0; store.RunAtomic(()=>{ ObservableCollection<DataRecord> rows=store.GetRecords("access-control"); HashSet<string> existing=rows.Select(AttendanceIdentity).ToHashSet(StringComparer.OrdinalIgnoreCase); foreach(DataRecord candidate in candidates) { if(!existing.Add(AttendanceIdentity(candidate))) continue; rows.Insert(0,candidate.Clone()); imported++; } store.SetRecords("access-control",rows); }); return imported; }
    /// <summary>
    /// The balance is the opening balance plus approved deposits, minus approved spending, plus
    /// approved transfers in, minus approved transfers out. Only a status exactly equal to "معتمد"
    /// counts. For example, opening 100, deposits 50, spending 30, 20 in and 10 out give 130.
    /// </summary>
    internal static decimal BoxBalance(DataStore store,DataRecord box) { string id=box.Id.ToString(CultureInfo.InvariantCulture); List<DataRecord> movements=[.. store.GetRecords("cashbox-movements").Where(m=>m["cashboxId"]==id&&m["status"]=="معتمد")]; List<DataRecord> transfers=[.. store.GetRecords("cashbox-transfers").Where(t=>t["status"]=="معتمد")]; return Number(box["openingBalance"])+movements.Where(m=>m["type"]=="إيداع").Sum(m=>Number(m["amount"]))-movements.Where(m=>m["type"]=="صرف").Sum(m=>Number(m["amount"]))+transfers.Where(t=>t["toId"]==id).Sum(t=>Number(t["amount"]))-transfers.Where(t=>t["fromId"]==id).Sum(t=>Number(t["amount"])); }
    /// <summary>
    /// A disabled, closed or stopped box is refused for everyone. Administrators and holders of
    /// cashbox:manage skip the per-user checks. Other users need the matching spend or deposit
    /// permission and must appear in the box's spendUsers or depositUsers list. Spending also needs
    /// spendingAllowed set, even for administrators. Incoming money is allowed when receiveSources
    /// is blank or lists the source module key.
    /// </summary>
    internal static bool CanOperateBox(DataRecord box,string user,bool outgoing,string source) { if(box["status"].Contains("معطل")||box["status"].Contains("مغلق")||box["status"].Contains("متوقف")) return false; if(!(PermissionRuntime.IsAdministrator||PermissionRuntime.HasExtra("cashbox:manage"))) { if(!PermissionRuntime.HasExtra(outgoing?"cashbox:spend":"cashbox:deposit")||!Tokens(box[outgoing?"spendUsers":"depositUsers"]).Contains(user)) return false; } if(outgoing&&!Yes(box["spendingAllowed"])) return false; return outgoing||string.IsNullOrWhiteSpace(box["receiveSources"])||Tokens(box["receiveSources"]).Contains(source); }
    /// <summary>
    /// The code is matched ignoring case, and a box that fails CanOperateBox is skipped instead of
    /// being reported. So when two boxes share a code, the first one the user may operate is
    /// chosen.
    /// </summary>
    static DataRecord Box(DataStore store,string code,string user,bool outgoing,string source)=>store.GetRecords("cashboxes").FirstOrDefault(b=>b["code"].Equals(code,StringComparison.OrdinalIgnoreCase)&&CanOperateBox(b,user,outgoing,source))??throw new InvalidOperationException("الصندوق غير نشط أو غير مسموح لهذه العملية والمستخدم.");
    /// <summary>
    /// A record is replaced in place only when its Id is above zero and already present. Otherwise
    /// it is inserted at the front, so records with Id zero are always inserted. The list is then
    /// written back whole.
    /// </summary>
    static void Save(DataStore store,string module,DataRecord record) { var rows=store.GetRecords(module); int index=rows.ToList().FindIndex(r=>r.Id==record.Id&&record.Id>0); if(index<0) rows.Insert(0,record); else rows[index]=record; store.SetRecords(module,rows); }
    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form and writes it back in the same form, so in practice
    /// it validates the text. Any other input throws.
    /// </summary>
    static string Date(string value)=>DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):throw new InvalidOperationException("اكتب تاريخاً صحيحاً بالشكل YYYY-MM-DD.");
    /// <summary>
    /// Parses with the invariant culture, so the decimal point is '.' and a thousands comma is
    /// allowed: "1,000" gives 1000. The value must be above zero and may have at most two decimals,
    /// so "12.50" passes and "12.345" fails.
    /// </summary>
    static decimal PositiveMoney(string value) { if(!decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out decimal result)||result<=0||decimal.Round(result,2)!=result) throw new InvalidOperationException("اكتب مبلغاً موجباً بمنزلتين عشريتين كحد أقصى."); return result; }
    /// <summary>
    /// Applies the same positive, two-decimal rule to an amount that is already a decimal.
    /// </summary>
    static void ValidateAmount(decimal amount) { if(amount<=0||decimal.Round(amount,2)!=amount) throw new InvalidOperationException("اكتب مبلغاً موجباً بمنزلتين عشريتين كحد أقصى."); }
    /// <summary>
    /// The "0.##" format drops trailing zeros and rounds past two places: 12.50 gives "12.5" and 7
    /// gives "7".
    /// </summary>
    static decimal Number(string value)=>FinancialWorkflow.Number(value); static string Money(decimal amount)=>amount.ToString("0.##",CultureInfo.InvariantCulture);
    /// <summary>
    /// Splits a user or source list on commas, semicolons or line breaks and trims each entry.
    /// Membership tests ignore case.
    /// </summary>
    static HashSet<string> Tokens(string value)=>new(value.Split([',',';','\r','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries),StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts "نعم" or "true" in any case. Every other value, including blank, counts as no.
    /// </summary>
    static bool Yes(string value)=>value.Equals("نعم",StringComparison.OrdinalIgnoreCase)||value.Equals("true",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The fields are joined with the U+001F unit separator so that commas or spaces inside a field
    /// cannot make two rows look alike. Type and device are not part of the identity.
    /// </summary>
    static string AttendanceIdentity(DataRecord row)=>string.Join('\u001F',row["date"],row["time"],row["person"],row["direction"]);
    /// <summary>
    /// A double quote toggles quoted mode. Inside quotes, a doubled quote adds one literal quote,
    /// and a delimiter does not split. Each field is trimmed, and an unclosed quote throws. For
    /// example, a,"b;""c""" split on ',' gives a and b;"c".
    /// </summary>
    static List<string> CsvRow(string text,char delimiter) { var values=new List<string>(); var builder=new StringBuilder(); bool quoted=false; for(int index=0;index<text.Length;index++) { if(text[index]=='"') { if(quoted&&index+1<text.Length&&text[index+1]=='"') { builder.Append('"');
        index++; } else quoted=!quoted; } else if(text[index]==delimiter&&!quoted) { values.Add(builder.ToString().Trim()); builder.Clear(); } else builder.Append(text[index]); } if(quoted) throw new InvalidOperationException("علامات اقتباس CSV غير متوازنة."); values.Add(builder.ToString().Trim()); return values; }
    /// <summary>
    /// Carries the figures from BalanceForDocument. Remaining is total minus paid, floored at zero.
    /// </summary>
    internal sealed record DocumentBalance(decimal Total,decimal Paid,decimal Remaining);
}
