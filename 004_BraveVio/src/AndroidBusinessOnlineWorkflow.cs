/*
 * Records extra-session teacher payments, saves purchase, sale and invoice headers, adds stock
 * lines and copies sale lines into invoices, all over record lists in a DataStore. Each method
 * first checks store.OnlineNeedsAtomic and, when it is set, runs itself again inside
 * store.RunAtomic. It then opens an online call scope, validates its input, reloads live records
 * by Id, changes them and writes whole lists back with SetRecords. Links between records are saved
 * with AddRelation. Document totals are always the sum of line totals minus the discount, and the
 * remaining amount is floored at zero.
 */
using System.Globalization;

namespace BraveVio;

internal static class AndroidBusinessOnlineWorkflow
{
    internal static DataRecord PostExtraTeacherPayroll(DataStore store, DataRecord session, decimal amount, string date, string note, string user)
    {
        // When the store asks for atomic work, the same call is repeated inside RunAtomic and its
        // result is passed out through the captured variable. The body below runs only when the
        // check is false.
        if (store.OnlineNeedsAtomic) { DataRecord result = null!; store.RunAtomic(() => result = PostExtraTeacherPayroll(store, session, amount, date, note, user)); return result; }
        using var c=store.BeginOnlineCall("AndroidBusinessOnlineWorkflow","PostExtraTeacherPayroll",new{session,amount,date,note,user});
        // The amount must be positive and have at most two decimals: 12.30 passes, but 12.345
        // rounds to 12.35 and is rejected.
        if(amount<=0||decimal.Round(amount,2)!=amount) throw new InvalidOperationException("مبلغ الأجر غير صالح.");
        // Only the Id of the passed session is used. Status and teacher are read from the stored
        // copy.
        var live=store.GetRecords("extra-sessions").FirstOrDefault(r=>r.Id==session.Id)??throw new InvalidOperationException("الحصة غير موجودة.");
        if(live["status"].Contains("ملغ")) throw new InvalidOperationException("الحصة ملغاة.");
        var teacher=TeacherCompensationService.FindTeacherForGroup(store,live)??throw new InvalidOperationException("اربط أستاذًا بالحصة.");
        // The salary cashbox code comes from the salaryCashbox setting, or FIN when that key is
        // absent.
        var box=store.GetRecords("cashboxes").FirstOrDefault(b=>b["code"]==store.Data.Settings.GetValueOrDefault("salaryCashbox","FIN"))??throw new InvalidOperationException("صندوق الرواتب غير موجود.");
        // The box balance must cover the amount: a balance of 100 rejects a payment of 150.
        if(!SecondaryWorkflowService.CanOperateBox(box,user,true,"teachers:دفعات إضافية")||SecondaryWorkflowService.BoxBalance(store,box)<amount) throw new InvalidOperationException("الصندوق لا يسمح بالصرف أو رصيده غير كافٍ.");
        var payment=new DataRecord{["date"]=date,["person"]=WorkspaceUi.Display(teacher),["teacherId"]=teacher.Id.ToString(),["sessionId"]=live.Id.ToString(),["type"]="حصة إضافية",["amount"]=Money(amount),["status"]="مدفوع",["note"]=note,["user"]=user};
        // New payments go first in the list, and the list is saved before the relations and the
        // cashbox movement are made.
        var payments=store.GetRecords("teachers:دفعات إضافية"); payments.Insert(0,payment); store.SetRecords("teachers:دفعات إضافية",payments);
        store.AddRelation(live.Id,payment.Id,"extra-session-teacher-payment",amount,"مدفوع");
        store.AddRelation(teacher.Id,payment.Id,"teacher-payment",amount,"مدفوع","حصة إضافية");
        // The movement key and reference are built from the payment Id. A null result aborts the
        // whole payment.
        var move=FinancialWorkflow.UpsertCashboxMovement(store,"EXTRA-SAL-CASH-"+payment.Id,date,box["code"],"صرف",amount,"EXTRA-SAL-"+payment.Id,"أجر حصة إضافية: "+live["teacher"],user,"teachers:دفعات إضافية",payment.Id,"معتمد",user)??throw new InvalidOperationException("تعذر صرف الأجر.");
        payment["cashbox"]=move["cashbox"];payment["cashboxId"]=move["cashboxId"];payment["cashboxMovementId"]=move.Id.ToString();
        // The payment object was changed after the first save, so the list is written again to
        // keep the cashbox fields.
        store.SetRecords("teachers:دفعات إضافية",payments); store.AddRelation(payment.Id,move.Id,"teacher-payment-cashbox",amount,"معتمد","حصة إضافية");
        return payment;
    }

    internal static DataRecord SaveDocumentHeader(DataStore store, string module, DataRecord proposed)
    {
        if (store.OnlineNeedsAtomic) { DataRecord result = null!; store.RunAtomic(() => result = SaveDocumentHeader(store, module, proposed)); return result; }
        using var c=store.BeginOnlineCall("AndroidBusinessOnlineWorkflow","SaveDocumentHeader",new{module,proposed});
        if(module is not("purchases"or"sales"or"invoices"))throw new InvalidOperationException("نوع مستند غير صالح.");
        var all=store.GetRecords(module);var old=all.FirstOrDefault(r=>r.Id==proposed.Id);
        if(proposed.Id>0&&old==null)throw new InvalidOperationException("المستند غير موجود.");
        var target=old?.Clone()??new DataRecord();
        // Only these fields are taken from the proposal. Total, paid, remaining and status can
        // never be set by the caller.
        foreach(string f in new[]{"number","date","customer","supplier","discount","tax","stamp","note","user"})if(proposed.Values.TryGetValue(f,out var v))target[f]=v;
        foreach(string money in new[]{"discount","tax","stamp"})if(Number(target[money])<0)throw new InvalidOperationException("القيمة يجب أن تكون غير سالبة.");
        // An empty date is allowed. Otherwise the date must be exactly yyyy-MM-dd, so a
        // single-digit month fails.
        if(!string.IsNullOrEmpty(target["date"])&&!DateTime.TryParseExact(target["date"],"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _))throw new InvalidOperationException("تاريخ المستند غير صالح.");
        // Numbers are unique per module, ignoring case and the document itself. Blank numbers are
        // not checked.
        if(!string.IsNullOrWhiteSpace(target["number"])&&all.Any(r=>r.Id!=target.Id&&r["number"].Equals(target["number"],StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("رقم المستند مستخدم بالفعل.");
        // Lines totalling 60 and 40 give a gross of 100. With discount 10 and paid 95, the total
        // is 90 and remaining is max(0, -5) = 0.
        if(old!=null){decimal gross=store.GetRecords("lines:"+module).Where(r=>r["parentId"]==target.Id.ToString()).Sum(r=>Number(r["total"]));decimal discount=Number(target["discount"]);if(discount>gross)throw new InvalidOperationException("التخفيض أكبر من مجموع البنود.");target["total"]=Money(gross-discount);target["remaining"]=Money(Math.Max(0,gross-discount-Number(target["paid"])));}
        // New documents start at zero with unpaid status and are placed first in the list.
        if(old==null){target["total"]="0";target["paid"]="0";target["remaining"]="0";target["status"]="غير مدفوع";all.Insert(0,target);}
        else all[all.IndexOf(old)]=target;
        store.SetRecords(module,all);
        return target;
    }

    internal static DataRecord AddStockLine(DataStore store, string module, DataRecord document, DataRecord article, decimal quantity, decimal unitPrice, decimal costPrice, string note)
    {
        if (store.OnlineNeedsAtomic) { DataRecord result = null!; store.RunAtomic(() => result = AddStockLine(store, module, document, article, quantity, unitPrice, costPrice, note)); return result; }
        using var c=store.BeginOnlineCall("AndroidBusinessOnlineWorkflow","AddStockLine",new{module,document,article,quantity,unitPrice,costPrice,note});
        if(module is not("purchases"or"sales")||quantity<=0||unitPrice<0||costPrice<0)throw new InvalidOperationException("بيانات البند غير صالحة.");
        var articles=store.GetRecords("articles");var a=articles.FirstOrDefault(r=>r.Id==article.Id)??throw new InvalidOperationException("الصنف غير موجود.");
        var docs=store.GetRecords(module);var d=docs.FirstOrDefault(r=>r.Id==document.Id)??throw new InvalidOperationException("المستند غير موجود.");
        if(d["status"].Contains("ملغ"))throw new InvalidOperationException("المستند ملغى.");
        // Only sales need enough stock. Purchases add stock, so they are not checked.
        decimal available=Number(a["quantity"]);if(module=="sales"&&available<quantity)throw new InvalidOperationException("المخزون غير كافٍ.");
        // The gross already includes the new line, so the discount check below is made against the
        // total after the line is added.
        var lines=store.GetRecords("lines:"+module);decimal gross=lines.Where(r=>r["parentId"]==d.Id.ToString()).Sum(r=>Number(r["total"]))+quantity*unitPrice;
        decimal discount=Number(d["discount"]);if(discount<0||discount>gross)throw new InvalidOperationException("التخفيض غير صالح.");
        // Sale lines keep the given cost price. Purchase lines use the unit price as their cost.
        var row=new DataRecord{["parentId"]=d.Id.ToString(),["articleId"]=a.Id.ToString(),["article"]=WorkspaceUi.Display(a),["quantity"]=Money(quantity),["price"]=Money(unitPrice),["costPrice"]=Money(module=="sales"?costPrice:unitPrice),["total"]=Money(quantity*unitPrice),["note"]=note};
        lines.Add(row);store.SetRecords("lines:"+module,lines);
        // Purchases add stock and sales subtract it: 10 in stock minus a sale of 3 leaves 7.
        a["quantity"]=Money(available+(module=="purchases"?quantity:-quantity));store.SetRecords("articles",articles);
        d["total"]=Money(gross-discount);d["remaining"]=Money(Math.Max(0,gross-discount-Number(d["paid"])));store.SetRecords(module,docs);
        store.AddRelation(d.Id,row.Id,"document-line",quantity*unitPrice);store.AddRelation(a.Id,row.Id,module=="purchases"?"article-purchase-line":"article-sale-line",quantity*unitPrice);
        return row;
    }

    internal static DataRecord CopyInvoiceFromSale(DataStore store, DataRecord invoice, DataRecord sale)
    {
        if (store.OnlineNeedsAtomic) { DataRecord result = null!; store.RunAtomic(() => result = CopyInvoiceFromSale(store, invoice, sale)); return result; }
        using var c=store.BeginOnlineCall("AndroidBusinessOnlineWorkflow","CopyInvoiceFromSale",new{invoice,sale});
        var invoices=store.GetRecords("invoices");var liveInvoice=invoices.FirstOrDefault(r=>r.Id==invoice.Id)??throw new InvalidOperationException("الفاتورة غير موجودة.");
        var liveSale=store.GetRecords("sales").FirstOrDefault(r=>r.Id==sale.Id)??throw new InvalidOperationException("البيع غير موجود.");
        var lines=store.GetRecords("lines:invoices");
        // The invoice must have no lines, and the sale must not be linked to any other invoice.
        if(lines.Any(r=>r["parentId"]==invoice.Id.ToString())||invoices.Any(r=>r.Id!=invoice.Id&&r["sourceSaleId"]==sale.Id.ToString()))throw new InvalidOperationException("هذه الفاتورة تحتوي بنودًا أو البيع مرتبط بفاتورة أخرى.");
        var saleLines=store.GetRecords("lines:sales").Where(r=>r["parentId"]==sale.Id.ToString()).ToList();
        if(saleLines.Count==0)throw new InvalidOperationException("البيع لا يحتوي بنودًا.");
        // Each copy gets Id 0 and points at the invoice, keeping its origin in sourceLineId.
        foreach(var row in saleLines){var next=row.Clone();next.Id=0;next["parentId"]=invoice.Id.ToString();next["sourceLineId"]=row.Id.ToString();lines.Add(next);}
        store.SetRecords("lines:invoices",lines);liveInvoice["sourceSaleId"]=sale.Id.ToString();
        // Customer and money fields are copied from the sale. The invoice keeps its own status.
        foreach(string f in new[]{"customer","total","paid","remaining"})liveInvoice[f]=liveSale[f];
        // A relation is added for every invoice line, and after the copy those lines are exactly
        // the copied sale lines.
        store.SetRecords("invoices",invoices);foreach(var row in lines.Where(r=>r["parentId"]==invoice.Id.ToString()))store.AddRelation(invoice.Id,row.Id,"document-line",Number(row["total"]));
        store.AddRelation(sale.Id,invoice.Id,"sale-invoice",Number(liveInvoice["total"]),liveInvoice["status"]);
        return liveInvoice;
    }
    /// <summary>
    /// Money writes invariant text with at most two decimals and no trailing zeros: 12.50 becomes
    /// "12.5" and 3.00 becomes "3".
    /// </summary>
    static decimal Number(string value)=>FinancialWorkflow.Number(value);static string Money(decimal value)=>value.ToString("0.##",CultureInfo.InvariantCulture);
}
