/*
 * Builds three parts of the activity's screens: a searchable, paged record list with row and list
 * actions, two handlers that write a record's permission fields back to its module and reopen it,
 * and a student payment chooser that posts one receipt per selected group. Helpers given no
 * explicit container add views to Body, which ListForm redirects while row callbacks draw. Store
 * writes run inside RunOnlineAtomicAsync, and failures are shown with Alert.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Util;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace BraveVio.AndroidClient;
public partial class MainActivity : Activity {
    void ListForm(DataRecord? parent, string module, List<DataRecord> records, ModuleDefinition fields, string permissionModule, string dataModule, Action refresh, bool allowAdd, bool editable, string title, string? relation=null, Action<DataRecord>? rowButtons=null, Action? extraButtons=null) {
        if(parent is not null) Text(Display(parent)); Text($"السجلات: {records.Count}"); EditText search=Input("بحث في جميع السجلات");
        LinearLayout host=new(this){Orientation=Orientation.Vertical}; Body.AddView(host); int page=0;
        // draw is first set to null so the lambda can call itself from the previous and next
        // buttons. Each call clears host and rebuilds it from the current search text and page.
        Action draw=null!; draw=()=>{ host.RemoveAllViews();
            // A record matches when the search box is blank or any shown field contains the text,
            // ignoring case in the current culture. Password-kind fields and the password and
            // confirmation keys are never searched.
            var filtered=records.Where(row=>string.IsNullOrWhiteSpace(search.Text)||fields.Fields.Where(field=>field.Kind!="password"&&field.Key is not("password"or"confirmation")).Any(field=>row[field.Key].Contains(search.Text,StringComparison.CurrentCultureIgnoreCase))).ToList();
            // Pages hold 30 rows, and there is at least one page even with no matches. For
            // example, 61 matches give (61+29)/30 = 3 pages. A page index left over from a larger
            // result is clamped to the last page.
            int pages=Math.Max(1,(filtered.Count+29)/30); page=Math.Min(page,pages-1); Text($"المطابقة: {filtered.Count} • الصفحة {page+1} من {pages}",host);
            // Edit appears only for saved records (Id above zero) whose permission module allows
            // editing. Saving calls refresh so the caller rebuilds the list.
            foreach(var record in filtered.Skip(page*30).Take(30)){ var section=new LinearLayout(this){Orientation=Orientation.Vertical}; section.SetPadding(8,10,8,16); host.AddView(section); Text(Display(record),section); foreach(var field in fields.Fields.Where(field=>field.Kind!="password"&&field.Key is not("password"or"confirmation"))) if(!string.IsNullOrWhiteSpace(record[field.Key])) Text(field.Label+": "+record[field.Key],section); if(editable&&record.Id>0&&TabAllowsAction(permissionModule,"تعديل")) ActionButton("تعديل",()=>{ EditRecord(dataModule,record,fields,_=>refresh());},section);
                // Body points at this row's section while rowButtons runs, so its buttons land
                // inside the row. The finally block restores Body even if the callback throws.
                if(record.Id>0&&ModuleCatalog.Find(dataModule)is not null) ActionButton("فتح الملف",()=>{if(editable) ShowRecord(dataModule,record);else ShowReadOnlyRecord(fields,record);},section); if(rowButtons is not null){var old=Body;Body=section;try{rowButtons(record);}finally{Body=old;}} } if(filtered.Count==0) Text("لا توجد سجلات مطابقة في هذا النطاق.",host); if(page>0) ActionButton("السابق",()=>{page--;draw();},host); if(page+1<pages) ActionButton("التالي",()=>{page++;draw();},host); };
        // Any change to the search text returns to the first page before redrawing.
        search.TextChanged+=(_,_)=>{page=0;draw();}; draw();
        if(allowAdd&&TabAllowsAction(permissionModule,"إضافة")) ActionButton("إضافة",()=>{var created=TabRow(("date",DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
            // With a parent, the new row is linked by id and display name under student, person or
            // group keys, chosen by permissionModule. Any other module is treated as a group, and
            // the row also takes the parent's teacher.
            if(parent is not null){created["parentId"]=TabId(parent);if(permissionModule=="students"){created["studentId"]=TabId(parent);created["student"]=Display(parent);}else if(permissionModule is"teachers"or"employees"){created["personId"]=TabId(parent);created["person"]=Display(parent);}else{created["groupId"]=TabId(parent);created["group"]=Display(parent);created["teacher"]=parent["teacher"];}};
            // The relation is added only when both parent and relation are set. Print and export
            // use the full records list, not the filtered page.
            EditRecord(dataModule,created,fields,async created=>{try{if(parent is not null&&relation is not null)await RunOnlineAtomicAsync(()=>Store.AddRelation(parent.Id,created.Id,relation));refresh();}catch(Exception exception){Alert(exception.Message);}});}); if(TabAllowsAction(permissionModule,"طباعة")) ActionButton("طباعة",()=>PrintRecords(title,fields,records)); if(TabAllowsAction(permissionModule,"تصدير")||Can("extra:export")) ActionButton("تصدير",()=>ExportRecords(title,fields,records)); extraButtons?.Invoke(); }
    async void CopyPermissionsFrom(string module, DataRecord record, DataRecord source) { try{ DataRecord? target=null;
            // Rows are reloaded inside the atomic block and the target is found by Id. Single
            // throws when no row or several rows match, which ends in the Alert. Only the four
            // permission keys are copied.
            await RunOnlineAtomicAsync(()=>{var rows=Rows(module);target=rows.Single(r=>r.Id==record.Id);foreach(var key in new[]{"permissionTree","permissions","extraPermissions","analysisPermissions"})target[key]=source[key];SaveRows(module,rows);Audit("نسخ الصلاحيات",module,Display(target));});
            ShowRecord(module,target!);}catch(Exception exception){Alert(exception.Message);} }
    async void SavePermissions(string module, DataRecord record) { try{
            // The record is replaced by removing every row with its Id and then appending it, so
            // it moves to the end of the rows.
            await RunOnlineAtomicAsync(()=>{var rows=Rows(module);rows.RemoveAll(r=>r.Id==record.Id);rows.Add(record);SaveRows(module,rows);Audit("صلاحيات",module,Display(record));});
            ShowRecord(module,record);}catch(Exception exception){Alert(exception.Message);} }
    void StudentPaymentChoice(DataRecord student,List<StudentPaymentTarget> targets) {
        Text("التعريفة تؤخذ من بطاقة الفوج. اختر فوجاً للدفع حسب الفترة أو حدد عدة أفواج للدفع الإجمالي.");
        if(targets.Count==0){Text("لا توجد أفواج أو دورات مرتبطة بالتلميذ. أضف علاقة التسجيل أولاً.");return;} var selection=new Dictionary<StudentPaymentTarget,CheckBox>(); foreach(var target in targets){var choice=new CheckBox(this){Text=target.Type+" • "+target.Name+"\nمستحق الآن: "+TabMoney(target.DueNow)};choice.LayoutDirection=LayoutDirection.Rtl;Body.AddView(choice);selection[target]=choice;
            ActionButton("اختيار الفترة والدفع • "+target.Name,()=>_=WfStudentPaymentEntryAsync(student,target));}
        ActionButton("دفع إجمالي للأفواج المحددة",()=>{var chosen=selection.Where(item=>item.Value.Checked).Select(item=>item.Key).ToList();if(chosen.Count==0){Alert("حدد فوجاً واحداً على الأقل.");return;}
            // Each checked group pays its first payable period that is due now, or else its first
            // payable period. Groups with no such period or nothing owed are dropped.
            var work=chosen.Select(target=>(target,period:target.Periods.FirstOrDefault(p=>p.IsPayable&&p.IsDueNow)??target.Periods.FirstOrDefault(p=>p.IsPayable))).Where(item=>item.period is not null&&item.period.Due>0).ToList();if(work.Count==0){Alert("الأفواج المحددة لا تحتوي على مبلغ متبقٍ صالح للدفع.");return;}
            // Payment permission is checked again after confirmation. Each period is paid its full
            // Due, dated today, and the session count is total minus paid, floored at zero. A
            // failed commit stops before any receipt screen.
            Confirm("سيسجل وصل مستقل لكل فوج:\n"+string.Join("\n",work.Select(item=>item.target.Name+" • "+item.period!.Label+": "+TabMoney(item.period.Due)))+"\nالإجمالي: "+TabMoney(work.Sum(item=>item.period!.Due)),async()=>{try{if(!WfPaymentPermission()){Alert("لم تعد صلاحية الدفع متاحة.");return;}var receipts=new List<DataRecord>();if(!await WfCommitAsync(()=>{foreach(var(target,period)in work)receipts.Add(WfPostStudentPayment(student,target,period!,period!.Due,DateTime.Today,"دفع إجمالي من تطبيق أندرويد",Math.Max(0,period.TotalSessions-period.PaidSessions),1));})) return;
                if(PermissionRuntime.HasAssignedExtra("mandatory-receipt-print"))PrintRecords("وصولات الدفع الإجمالي",RowDefinition("student-payments",receipts),receipts);Screen("وصولات الدفع الإجمالي",()=>{foreach(var receipt in receipts)ActionButton("طباعة الوصل • "+receipt["group"]+" • "+receipt["datetime"],()=>PrintRecords("وصل دفع • "+Display(student),RowDefinition("student-payments",[receipt]),[receipt]));ActionButton("إقفال",Back);},true);}catch(Exception exception){Alert(exception.Message);}});});
        ActionButton("إلغاء",()=>ShowRecord("students",student));
    }
}
