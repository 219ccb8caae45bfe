/*
 * Builds the cashbox, payroll and group-session screens of the activity. Each money form collects
 * inputs, checks the amount and date, asks for confirmation, and then does its work inside
 * WfCommitAsync. Inside that call it reloads the record from Store, checks permissions and
 * balances again, posts through a workflow service and writes an audit entry. The posted record is
 * caught in a local variable that the commit delegate sets, and it is shown only when the commit
 * returns true.
 */
using Android.App; using Android.Content.PM; using Android.OS; using Android.Util; using Android.Content; using Android.Widget; using System.Collections.ObjectModel; using System.Globalization; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;using Microsoft.Data.Sqlite; namespace BraveVio.AndroidClient;
public partial class MainActivity:Activity
{
 /// <summary>
 /// Checks permission, then reloads the employee and recomputes the month's outstanding salary. The
 /// caller's amount must match exactly, so a figure shown on a stale screen is never paid. For
 /// example, if 30000 was shown but 20000 is now outstanding, the method throws. The audit entry is
 /// written only after PostMonthly returns a non-null payment.
 /// </summary>
 internal DataRecord PostEmployeeSalary(DataRecord employee,string key,decimal outstanding)
 {
  if(!WfCanAction("employees","دفع الموظف"))throw new InvalidOperationException("صلاحية دفع الموظف غير متاحة.");
  var current=Store.GetRecords("employees").FirstOrDefault(e=>e.Id==employee.Id)??throw new InvalidOperationException("ملف الموظف غير موجود.");
  if(EmployeePayrollService.CalculateMonthly(Store,current,key).Outstanding!=outstanding)throw new InvalidOperationException("تغير رصيد الراتب. راجع المبلغ من جديد.");
  WfSalaryBox(outstanding);
  var payment=EmployeePayrollService.PostMonthly(Store,current,key,UserName);
  if(payment is null)throw new InvalidOperationException("تعذر صرف راتب الموظف.");
  Audit("دفع راتب موظف","employees:الدفعات",$"{Display(employee)} • {key} • {TabMoney(outstanding)}");
  return payment;
 }
    private void ShowExtraTeacherPayroll(DataRecord session) => Screen("أجر الحصة الإضافية", () => ExtraSessionPaymentForm(session), true);

    /// <summary>A box's operations: deposit, spend, transfer, and the decision on its pending transfers.</summary>
    internal void ShowCashboxOperation(DataRecord box) => Screen("عمليات الصندوق • " + Display(box), () =>
    {
        // The fixed sources and outlets are added the way the desktop's cashbox workspace adds them.
        CashboxOnlineWorkflow.EnsureCategoryDefaults(Store);
        // Local filter, used once per direction: the deposit button gets the active inflow
        // categories and the spend button gets the active outflow categories.
        List<DataRecord> Categories(string direction) => Rows("cashbox-categories").Where(category => WfActive(category) && category["direction"] == direction).ToList();
        ActionButton("إيداع", () => Screen("إيداع • " + Display(box), () => CashboxMovementForm(box, "إيداع", "deposit", "depositUsers", Categories("دخول")), true));
        ActionButton("صرف", () => Screen("صرف • " + Display(box), () => CashboxMovementForm(box, "صرف", "spend", "spendUsers", Categories("خروج")), true));
        // Transfer targets leave out the box itself, inactive boxes and any box that
        // WfTransferTarget rejects for this source.
        ActionButton("تحويل", () => Screen("تحويل • " + Display(box), () => CashboxTransferForm(box, Rows("cashboxes").Where(target => target.Id != box.Id && WfActive(target) && WfTransferTarget(box, target)).ToList()), true));
        // Only a cashbox manager sees undecided transfers, meaning rows whose status is neither
        // decided value and where this box is the source or the destination. Each such transfer
        // gets its own approve button and its own reject button.
        if (WfCashboxManager())
            foreach (var transfer in Rows("cashbox-transfers").Where(row => row["status"] is not ("معتمد" or "مرفوض") && (row["fromId"] == TabId(box) || row["toId"] == TabId(box))))
            {
                ActionButton("اعتماد التحويل • " + Display(transfer), () => DecideCashboxTransfer(transfer, true));
                ActionButton("رفض التحويل • " + Display(transfer), () => DecideCashboxTransfer(transfer, false));
            }
    }, true);

 internal void ExtraSessionPaymentForm(DataRecord session)
 {
  Text($"الحصة: {session["date"]} {session["time"]}\nالمادة: {session["subject"]}\nالأستاذ: {session["teacher"]}",null);
  // Sums earlier payments linked to this session whose status starts with the paid prefix,
  // ignoring case. The sum is taken once, when the form is built, so the confirmation shows the
  // figure from that moment.
  decimal previous=Store.GetRelated(session.Id,"extra-session-teacher-payment","teachers:دفعات إضافية",true).Where(p=>p["status"].StartsWith("مدفوع",StringComparison.OrdinalIgnoreCase)).Sum(p=>FinancialWorkflow.Number(p["amount"]));
  Text("أجور سابقة لهذه الحصة: "+TabMoney(previous),null);
  Text("هذه دفعة مستقلة متفق عليها للحصة الإضافية. لا تغيّر تعريفة أجر الأفواج أو الراتب الثابت.",null);
  var amount=Input("أجر الحصة الإضافية المتفق عليه","","number",null);var date=Input("تاريخ الصرف YYYY-MM-DD",DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),"date",null);var note=Input("بيان الدفعة","","multiline",null);
  ActionButton("صرف أجر الحصة الإضافية",()=>
  {
   // When the amount or date does not parse, the button returns and nothing is posted.
   if(!WfAmount(amount.Text,out var value,false)||!WfDate(date.Text,out var paidDate))return;
   Confirm($"صرف {TabMoney(value)} للأستاذ {session["teacher"]}\nالحصة: {session["date"]} {session["time"]}\nالمدفوع سابقاً: {TabMoney(previous)}",async()=>
   {
    // Set inside the commit delegate and read after it, so the null-forgiving use below holds only
    // when the commit returned true.
    DataRecord? payment=null;
    try
    {
     if(!await WfCommitAsync(()=>
     {
      // Permission, the session's existence and its status are checked again inside the commit,
      // because they may have changed since the form opened. A status containing the cancelled
      // stem blocks payment.
      if(!WfCanAction("extra-sessions","دفع الأستاذ"))throw new InvalidOperationException("صلاحية دفع الأستاذ غير متاحة.");
      var current=Rows("extra-sessions").FirstOrDefault(s=>s.Id==session.Id)??throw new InvalidOperationException("الحصة الإضافية غير موجودة.");
      if(current["status"].Contains("ملغ",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("لا يقبل الصرف لحصة ملغاة.");
      // WfSalaryBox runs before the payroll is posted, and it gets the same value.
      WfSalaryBox(value);
      payment=AndroidBusinessOnlineWorkflow.PostExtraTeacherPayroll(Store,current,value,paidDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),note.Text??"",UserName);
      Audit("دفع أستاذ حصة إضافية","teachers:دفعات إضافية",current["teacher"]+" • "+TabMoney(value));
     }))return;
     ShowRecord("teachers:دفعات إضافية",payment!);
    }
    catch(Exception ex){Alert(ex.Message);}
   });
  },null);
  // Cancel goes back to the session record, not to the payroll screen.
  ActionButton("إلغاء",()=>ShowRecord("extra-sessions",session),null);
 }
 internal void CashboxMovementForm(DataRecord box,string type,string action,string field,List<DataRecord> categories)
 {
  // With no active category for this direction, only a hint is shown and the form has no inputs or
  // buttons.
  if(categories.Count==0){Text("أنشئ مصدر/مخرج مال نشطاً لهذا الاتجاه في إعدادات الصناديق.",null);return;}
  var category=Choices("مصدر / مخرج المال",categories.Select(c=>c["name"]).ToList(),null);
  var amount=Input("المبلغ","","number",null);var date=Input("التاريخ YYYY-MM-DD",DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),"date",null);var reference=Input("المرجع","","text",null);var reason=Input("سبب / بيان العملية","","multiline",null);
  ActionButton("حفظ واعتماد "+type,()=>
  {
   if(!WfAmount(amount.Text,out var value,false)||!WfDate(date.Text,out var operationDate))return;
   if(string.IsNullOrWhiteSpace(reason.Text)){Alert("اكتب سبب العملية.");return;}
   // SelectedItemPosition is -1 when nothing is selected, so Math.Max falls back to the first
   // category. The spinner items come from the same list, so the indexes match.
   var selected=categories[Math.Max(0,category.SelectedItemPosition)];
   Confirm($"{type} {TabMoney(value)} • {Display(box)}\n{selected["name"]}\n{reason.Text}",async()=>
   {
    DataRecord? movement=null;
    try
    {
     if(!await WfCommitAsync(()=>
     {
      // The box is reloaded so the checks below use its current state rather than the copy
      // captured when the form was built.
      var current=Store.GetRecords("cashboxes").FirstOrDefault(b=>b.Id==box.Id)??throw new InvalidOperationException("الصندوق غير موجود.");
      if(!WfCanOperateBox(current,action,field))throw new InvalidOperationException("الصندوق متوقف أو صلاحية العملية غير متاحة.");
      // Only spends check the balance. With a balance of 500, a spend of 500 passes and a spend of
      // 600 throws. Deposits skip this check.
      if(type=="صرف")
      {
       if(!TabYes(current["spendingAllowed"])||WfBoxBalance(current)<value)throw new InvalidOperationException("الصرف ممنوع أو الرصيد غير كافٍ.");
      }
      // The amount is stored with invariant culture and at most two decimals, so 1250 is stored as
      // "1250" and 12.3 as "12.3". The category is stored both by its code and by its name.
      var row=new DataRecord();row["date"]=operationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);row["amount"]=value.ToString("0.##",CultureInfo.InvariantCulture);row["reference"]=reference.Text??"";row["reason"]=reason.Text??"";row["categoryKey"]=selected["code"];row["category"]=selected["name"];
      movement=CashboxOnlineWorkflow.PostMovement(Store,row,current.Id,type,UserName);
      Audit(type,"cashbox-movements",$"{Display(box)} • {TabMoney(value)} • {selected["name"]}");
     }))return;
     ShowRecord("cashbox-movements",movement!);
    }
    catch(Exception ex){Alert(ex.Message);}
   });
  },null);
  // Cancel returns to the box's operations screen.
  ActionButton("إلغاء",()=>ShowCashboxOperation(box),null);
 }
 internal void CashboxTransferForm(DataRecord source,List<DataRecord> targets)
 {
  // When no target is allowed, the form shows only a message.
  if(targets.Count==0){Text("لا توجد وجهة تحويل مسموحة لهذا الصندوق.",null);return;}
  var target=Choices("إلى صندوق",targets.Select(Display).ToList(),null);
  var amount=Input("مبلغ التحويل","","number",null);var date=Input("التاريخ YYYY-MM-DD",DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),"date",null);var reference=Input("المرجع","","text",null);var reason=Input("بيان التحويل","","multiline",null);
  ActionButton("تأكيد التحويل",()=>
  {
   if(!WfAmount(amount.Text,out var value,false)||!WfDate(date.Text,out var operationDate))return;
   if(string.IsNullOrWhiteSpace(reason.Text)){Alert("اكتب سبب التحويل.");return;}
   var selected=targets[Math.Max(0,target.SelectedItemPosition)];
   Confirm($"تحويل {TabMoney(value)}\nمن {Display(source)} إلى {Display(selected)}",async()=>
   {
    DataRecord? transfer=null;
    try
    {
     if(!await WfCommitAsync(()=>
     {
      // Both boxes are reloaded. The commit then requires a cashbox manager, transfer rights on
      // the source, an allowed target and an active target, whatever the screen showed earlier.
      var from=Store.GetRecords("cashboxes").FirstOrDefault(b=>b.Id==source.Id)??throw new InvalidOperationException("الصندوق المصدر غير موجود.");
      var to=Store.GetRecords("cashboxes").FirstOrDefault(b=>b.Id==selected.Id)??throw new InvalidOperationException("الصندوق المستفيد غير موجود.");
      if(!WfCashboxManager()||!WfCanOperateBox(from,"transfer","transferUsers")||!WfTransferTarget(from,to)||!WfActive(to))throw new InvalidOperationException("التحويل غير مسموح لهذه الوجهة أو الحساب.");
      // The source balance must cover the amount. An amount equal to the balance is allowed.
      if(WfBoxBalance(from)<value)throw new InvalidOperationException("رصيد الصندوق المصدر غير كافٍ.");
      var row=new DataRecord();row["date"]=operationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);row["amount"]=value.ToString("0.##",CultureInfo.InvariantCulture);row["reference"]=reference.Text??"";row["reason"]=reason.Text??"";
      transfer=CashboxOnlineWorkflow.PostTransfer(Store,row,from.Id,to.Id,UserName);
      Audit("تحويل بين الصناديق","cashbox-transfers",$"{Display(from)} ← {Display(to)} • {TabMoney(value)}");
     }))return;
     ShowRecord("cashbox-transfers",transfer!);
    }
    catch(Exception ex){Alert(ex.Message);}
   });
  },null);
  ActionButton("إلغاء",()=>ShowCashboxOperation(source),null);
 }
 /// <summary>
 /// Being async void, it catches every exception itself and shows it as an alert. It decides on the
 /// transfer row captured when the buttons were built, and after a successful commit it returns to
 /// the cashboxes module.
 /// </summary>
 internal async void DecideCashboxTransfer(DataRecord transfer,bool approved)
 {
  try
  {
   if(!await WfCommitAsync(()=>
   {
    if(!WfCashboxManager())throw new InvalidOperationException("صلاحية اعتماد التحويل غير متاحة.");
    CashboxOnlineWorkflow.DecideTransfer(Store,transfer,approved?"معتمد":"مرفوض",UserName);
   }))return;
   ShowModule("cashboxes");
  }
  catch(Exception ex){Alert(ex.Message);}
 }
 internal void GroupSessionForm(DataRecord group,List<DataRecord> rooms,string moduleKey)
 {
  Text("الأستاذ: "+group["teacher"]+"\nتوليد التاريخ يعتمد على البرنامج المعتمد للفوج ويمنع المستقبل. توليد حصة ينشئ الحضور المرتبط بها.",null);
  var date=Input("التاريخ YYYY-MM-DD",DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),"date",null);
  // Uses the group's time as the default, or 16:00 when the group has none.
  var time=Input("الوقت HH:MM",string.IsNullOrWhiteSpace(group["time"])?"16:00":group["time"],"text",null);
  // The "no room" entry comes first, so every room's spinner position is its list index plus one.
  var room=Choices("القاعة",new[]{"بدون قاعة"}.Concat(rooms.Select(Display)).ToList(),null);
  // FindIndex returns -1 when no room belongs to the group, so the selection becomes 0, which is
  // "no room". A matching room at index 2 selects position 3.
  int index=rooms.FindIndex(row=>IsGroupRoom(group,row));
  room.SetSelection(index+1);
  // Each generate button appears only with its own permission. Both buttons pass the same date,
  // time and room inputs, which are read when the button is pressed.
  if(WfCanAction(moduleKey,"توليد حصة"))ActionButton("توليد حصة وحضورها",()=>GenerateGroupSession(group,rooms,moduleKey,date,time,room),null);
  if(WfCanAction(moduleKey,"توليد تاريخ"))ActionButton("توليد جميع حصص الفوج لهذا التاريخ من البرنامج",()=>GenerateGroupDate(group,rooms,moduleKey,date,time,room),null);
  ActionButton("إلغاء",()=>CancelGroupSessionForm(group,rooms,moduleKey),null);
 }
}
