/*
 * Builds the action screens for importing archived records, posting credit and document payments
 * through a cash box, and lending and returning library books. Most builders return a deferred
 * Action that first re-reads its record from Rows by Id, so the form shows current figures and not
 * the copy the caller held. Each confirm button checks its inputs with WfAmount or WfDate, then
 * asks for confirmation through Confirm. It then runs OpRequire, the SecondaryWorkflowService call
 * and Audit together inside WfCommitAsync, and goes on to a result screen only when that commit
 * returns true.
 */
using Android.App;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace BraveVio.AndroidClient;

public partial class MainActivity:Activity{
 /// <summary>
 /// Only the keys of ticked boxes are sent, and an empty selection stops before any network call.
 /// Because the method is async void, every failure, including one from the import, must be caught
 /// here and shown with Alert. Otherwise nothing would observe it.
 /// </summary>
 async void ImportChecked(string archiveId,string module,Dictionary<long,CheckBox> checks){try{long[] ids=checks.Where(c=>c.Value.Checked).Select(c=>c.Key).ToArray();if(ids.Length==0){Alert("اختر سجلًا واحدًا على الأقل.");return;}int n=await Store.Online.ImportArchiveAsync(archiveId,module,ids);Alert("استُورد "+n+" سجل.");ShowModule(module);}catch(Exception x){Alert(x.Message);}}
 /// <summary>
 /// The remaining amount shown is clamped at zero, so a credit with amount 100 and paid 120 shows
 /// 0, not -20. A credit that no longer exists throws when the screen is built. If OpBoxesAvailable
 /// fails, the form stops after this summary.
 /// </summary>
 Action CreditMovement(DataRecord credit,List<DataRecord> boxes,string caption,bool repayment)=>()=>{DataRecord current=Rows("credits").FirstOrDefault(r=>r.Id==credit.Id)??throw new InvalidOperationException("ملف الدين غير موجود.");Text("أصل الدين: "+TabMoney(FinancialWorkflow.Number(current["amount"]))+"\nالمدفوع: "+TabMoney(FinancialWorkflow.Number(current["paid"]))+"\nالباقي: "+TabMoney(Math.Max(0m,FinancialWorkflow.Number(current["amount"])-FinancialWorkflow.Number(current["paid"]))));if(!OpBoxesAvailable(boxes))return;Spinner box=Choices("الصندوق",boxes.Select(b=>Display(b)).ToList());EditText amount=Input("المبلغ","","number");EditText date=Input("التاريخ YYYY-MM-DD",DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),"date");EditText note=Input("بيان العملية","","multiline");
  // SelectedItemPosition is -1 when the spinner has no selection, and Math.Max turns that into the
  // first box. The same repayment flag and caption drive both the posting and the audit entry. The
  // result's balance is read back for the summary, and the credit is re-read again so its button
  // opens the updated row.
  ActionButton("تأكيد "+caption+" وترحيل الصندوق",()=>{if(!WfAmount(amount.Text,out decimal value,false)||!WfDate(date.Text,out DateTime operationDate))return;DataRecord chosenBox=boxes[Math.Max(0,box.SelectedItemPosition)];Confirm($"{caption} {TabMoney(value)} • {Display(current)}\nالصندوق: {Display(chosenBox)}",async()=>{try{DataRecord? result=null;if(!await WfCommitAsync(()=>{OpRequire("credits",caption);result=SecondaryWorkflowService.PostCredit(Store,current,repayment,value,operationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),note.Text?.Trim()??"",chosenBox["code"],UserName);Audit(caption,"credit-movements",Display(current)+" • "+TabMoney(value));}))return;Screen("تم "+caption,()=>{Text("المبلغ: "+TabMoney(value)+"\nالباقي: "+result!["balance"]+" دج");ActionButton("ملف الدين",()=>ShowRecord("credits",Rows("credits").First(r=>r.Id==current.Id)));ActionButton("سجل العملية",()=>ShowRecord("credit-movements",result!));},true);}catch(Exception x){Alert(x.Message);}});});
  ActionButton("إلغاء",Back);};
 /// <summary>
 /// The amount field starts at the remaining balance formatted with "0.##", so 1200.50 appears as
 /// "1200.5" and 1200 as "1200". A document whose remaining is zero or less gets no payment form at
 /// all.
 /// </summary>
 Action DocumentPayment(string module,DataRecord document,List<DataRecord> boxes,bool outgoing)=>()=>{DataRecord current=Rows(module).FirstOrDefault(d=>d.Id==document.Id)??throw new InvalidOperationException("المستند غير موجود.");var balance=SecondaryWorkflowService.BalanceForDocument(Store,module,current);Text($"المجموع: {TabMoney(balance.Total)}\nالمدفوع: {TabMoney(balance.Paid)}\nالباقي: {TabMoney(balance.Remaining)}");if(balance.Remaining<=0m){Text("المستند مسدد بالكامل.");return;}if(!OpBoxesAvailable(boxes))return;Spinner box=Choices("صندوق "+(outgoing?"الصرف":"القبض"),boxes.Select(b=>Display(b)).ToList());EditText amount=Input("مبلغ الدفعة",balance.Remaining.ToString("0.##",CultureInfo.InvariantCulture),"number");EditText date=Input("تاريخ الدفعة YYYY-MM-DD",DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),"date");EditText note=Input("ملاحظات الدفعة","","multiline");
  // The audit and record keys add the module name after "document-payments:", so payments from
  // different document modules stay apart. The outgoing flag only changes the labels here. It is
  // not passed to PostDocumentPayment.
  ActionButton("اعتماد الدفعة وترحيل الصندوق",()=>{if(!WfAmount(amount.Text,out decimal value,false)||!WfDate(date.Text,out DateTime operationDate))return;DataRecord chosenBox=boxes[Math.Max(0,box.SelectedItemPosition)];Confirm($"{(outgoing?"صرف":"قبض")} {TabMoney(value)} • {Display(current)}\nالصندوق: {Display(chosenBox)}",async()=>{try{DataRecord? result=null;if(!await WfCommitAsync(()=>{OpRequire(module,"دفعة");result=SecondaryWorkflowService.PostDocumentPayment(Store,module,current,value,operationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),note.Text?.Trim()??"",chosenBox["code"],UserName);Audit("دفعة مستند","document-payments:"+module,Display(current)+" • "+TabMoney(value));}))return;Screen("اعتمدت الدفعة",()=>{Text("تم تسجيل الدفعة وحركة الصندوق المرتبطة بها.");ActionButton("المستند",()=>ShowRecord(module,Rows(module).First(d=>d.Id==current.Id)));ActionButton("الدفعة",()=>ShowRecord("document-payments:"+module,result!));},true);}catch(Exception x){Alert(x.Message);}});});
  ActionButton("إلغاء",Back);};
 /// <summary>
 /// A loan matches a book by comparing its stored bookId text with the book's Id converted to a
 /// string. Loans that IsReturned reports as returned are left out.
 /// </summary>
 Action OpenLoans(DataRecord book)=>()=>{List<DataRecord> loans=Rows("library-loans").Where(l=>l["bookId"]==book.Id.ToString()&&!SecondaryWorkflowService.IsReturned(l)).ToList();if(loans.Count==0)Text("لا توجد إعارة مفتوحة لهذا الكتاب.");foreach(DataRecord loan in loans)ActionButton(loan["student"]+" • "+loan["date"]+" • "+loan["dueDate"],()=>ShowLoan(loan,true));};
 Action ReturnLoan(DataRecord loan)=>()=>{Text("التلميذ: "+loan["student"]+"\nتاريخ الإعارة: "+loan["date"]);EditText date=Input("تاريخ الإرجاع YYYY-MM-DD",DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),"date");
  // The return is checked against the library module's permission, not against library-loans. The
  // record returned by ReturnBook is the one audited and shown.
  ActionButton("تأكيد إرجاع النسخة",()=>{if(!WfDate(date.Text,out DateTime returnDate))return;Confirm("إرجاع «"+loan["book"]+"» من "+loan["student"]+"؟",async()=>{try{DataRecord? result=null;if(!await WfCommitAsync(()=>{OpRequire("library","ضبط الدخول/الخروج");result=SecondaryWorkflowService.ReturnBook(Store,loan,returnDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));Audit("إرجاع كتاب","library-loans",result["book"]+" • "+result["student"]);}))return;ShowRecord("library-loans",result!);}catch(Exception x){Alert(x.Message);}});});
  ActionButton("إلغاء",Back);};
 /// <summary>
 /// Available copies are quantity minus borrowed, never below zero. The loan length comes from the
 /// libraryLoanDays setting, default 15, and is clamped to the range 1 to 3650. A value of 0
 /// therefore gives one day. The due date defaults to today plus that length, and it is not
 /// recomputed if the loan date is edited.
 /// </summary>
 Action<DataRecord> LendTo(DataRecord book)=>student=>Screen("إعارة • "+Display(book),()=>{Text("التلميذ: "+Display(student));DataRecord current=Rows("library").FirstOrDefault(b=>b.Id==book.Id)??throw new InvalidOperationException("الكتاب غير موجود.");Text("النسخ المتاحة: "+Math.Max(0m,FinancialWorkflow.Number(current["quantity"])-FinancialWorkflow.Number(current["borrowed"])));EditText date=Input("تاريخ الإعارة YYYY-MM-DD",DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),"date");int days=Math.Clamp((int)FinancialWorkflow.Number(Store.Data.Settings.GetValueOrDefault("libraryLoanDays","15")),1,3650);EditText due=Input("تاريخ الاستحقاق YYYY-MM-DD",DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),"date");EditText note=Input("ملاحظات","","multiline");
  // Both dates must parse before confirmation, and the re-read book row is passed on to
  // RecordLibraryLoan rather than the caller's copy.
  ActionButton("تأكيد الإعارة",()=>{if(!WfDate(date.Text,out DateTime loanDate)||!WfDate(due.Text,out DateTime dueDate))return;Confirm("إعارة «"+Display(current)+"» إلى "+Display(student)+"؟",()=>RecordLibraryLoan(current,student,loanDate,dueDate,note));});
  ActionButton("إلغاء",Back);},true);
}
