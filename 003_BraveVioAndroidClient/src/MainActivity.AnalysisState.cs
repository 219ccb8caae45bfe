/*
 * Saves user permissions and builds the period-filtered data behind the analysis tabs.
 * SavePermissions applies checkbox states to a set of permission keys and saves them to the user's
 * row in one atomic online step. It then reloads the signed-in user's permissions and calls the
 * caller's refresh. TabAnalysisState holds the chosen date range or year and some precomputed id
 * sets. Its helpers filter rows by that period, turn dated sessions into programme rows and build
 * summary rows, and PeriodLayout draws the period picker and reruns TabAnalysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Widget;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
 /// <summary>
 /// The trailing colon matters: "module:sales" and "module:sales:edit" grant the sales module, but
 /// "module:salesX" does not.
 /// </summary>
 private static bool HasModuleAccess(HashSet<string> assigned,ModuleDefinition module)=>assigned.Any(key=>key=="module:"+module.Key||key.StartsWith("module:"+module.Key+":"));
 /// <summary>
 /// Because the method is async void, callers cannot await it, so errors are caught here and shown
 /// with Alert.
 /// </summary>
 private async void SavePermissions(string dataModule,DataRecord user,Action refresh,HashSet<string> assigned,List<(string,CheckBox)> controls)
 {
  try
  {
   // Keys without a checkbox in controls are left as they were, and assigned is changed in place
   // even if the save below never runs.
   foreach(var(key,checkbox)in controls)
   {
    assigned.Remove(key);
    if(checkbox.Checked)assigned.Add(key);
   }
   var rows=Rows(dataModule);
   var target=rows.FirstOrDefault(row=>row.Id==user.Id);
   // If the user's row has gone, nothing is saved and refresh is not called.
   if(target==null)return;
   // permissionTree keeps every key, one per line, while permissions lists only the catalog
   // modules that have a matching key, using the same rule as HasModuleAccess, in catalog order
   // and joined by commas.
   await RunOnlineAtomicAsync(()=>{target["permissionTree"]=string.Join('\n',assigned);target["permissions"]=string.Join(',',ModuleCatalog.All.Where(module=>assigned.Any(key=>key==$"module:{module.Key}"||key.StartsWith($"module:{module.Key}:"))).Select(module=>module.Key));SaveRows(dataModule,rows);Audit("تعديل صلاحيات",dataModule,Display(target));});
   // The reload is for the signed-in user, not the edited one, so editing your own permissions
   // takes effect at once.
   _modulePermissions=Store.PermissionsFor(UserName);_permissions=Store.PermissionKeysFor(UserName);
   PermissionRuntime.Configure(IsAdmin,_permissions,"","");refresh();
  }
  catch(Exception exception){Alert(exception.Message);}
 }
 /// <summary>
 /// Uses the first row whose parentId matches the session's parentId or groupId and whose time is
 /// blank or equal to the session's time. It works on a Clone of that row, or of the session if
 /// none matches, and then overwrites date, time, room and teacher from the session.
 /// </summary>
 private static DataRecord ProgrammeFromSession(List<DataRecord> records,DataRecord session)
 {
  var programme=records.FirstOrDefault(row=>(row["parentId"]==session["parentId"]||row["parentId"]==session["groupId"])&&(string.IsNullOrWhiteSpace(row["time"])||row["time"]==session["time"]))?.Clone()??session.Clone();
  programme["date"]=session["date"];programme["time"]=session["time"];programme["room"]=session["room"];programme["teacher"]=session["teacher"];
  // DayOfWeek gives Sunday as 0, which is why the array starts there; if the date fails to parse,
  // day keeps its earlier value.
  if(DateTime.TryParse(session["date"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sessionDate))programme["day"]=new[]{"الأحد","الاثنين","الثلاثاء","الأربعاء","الخميس","الجمعة","السبت"}[(int)sessionDate.DayOfWeek];
  return programme;
 }
 private sealed class TabAnalysisState
 {
  public DateTime? fromDate;
  public DateTime? toDate;
  public int? reportYear;
  public MainActivity activity;
  public HashSet<string> saleIds;
  public List<DataRecord> soldLines;
  public bool hasPeriod;
  public HashSet<string> activeGroupIds;
  public HashSet<string> activeStudentIds;
  public HashSet<string> activeTeacherIds;
  public DateTime reference;
  public List<DataRecord> payments;
  public string yearValue;
  public string fromValue;
  public string toValue;
  public int index;
  public int estimatedCostLines;
  public int missingCostLines;
  public string title;
  public ModuleDefinition definition;
  public List<DataRecord> rows;
  /// <summary>
  /// When no from, to or year is set, every row passes, even undated ones. Otherwise a row whose
  /// date field does not parse fails. Example: range 2024-01-01 to 2024-03-31 with year 2023
  /// rejects 2024-02-15, because all three tests must hold.
  /// </summary>
  internal bool InPeriod(DataRecord row,string dateField="date")
  {
   if(!fromDate.HasValue&&!toDate.HasValue&&!reportYear.HasValue)return true;
   if(!DateTime.TryParse(row[dateField],System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var value))return false;
   return(!fromDate.HasValue||value.Date>=fromDate.Value.Date)&&(!toDate.HasValue||value.Date<=toDate.Value.Date)&&(!reportYear.HasValue||value.Year==reportYear.Value);
  }
  internal List<DataRecord> Rows(string key)
  {
   var records=activity.Rows(key);
   // These lists are returned whole whatever the period.
   if(new[]{"students","teachers","rotations","monthly-groups","formations","extra-sessions","articles","rooms","users","departments"}.Contains(key))return records;
   if(key.StartsWith("programmes:"))
   {
    // With a period set, each session in the period becomes one programme row, so four sessions in
    // range give four rows. Without a period, the code falls through and filters programme rows on
    // their own date.
    if(fromDate.HasValue||toDate.HasValue||reportYear.HasValue)
    {
     // A count of 2 keeps any later colons inside the scope.
     var scope=key.Split(':',2)[1];
     return activity.Rows($"sessions:{scope}").Where(row=>InPeriod(row)).ToList().Select(session=>{
      var programme=records.FirstOrDefault(row=>(row["parentId"]==session["parentId"]||row["parentId"]==session["groupId"])&&(string.IsNullOrWhiteSpace(row["time"])||row["time"]==session["time"]))?.Clone()??session.Clone();
      programme["date"]=session["date"];programme["time"]=session["time"];programme["room"]=session["room"];programme["teacher"]=session["teacher"];
      if(DateTime.TryParse(session["date"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sessionDate))programme["day"]=new[]{"الأحد","الاثنين","الثلاثاء","الأربعاء","الخميس","الجمعة","السبت"}[(int)sessionDate.DayOfWeek];
      return programme;
     }).ToList();
    }
   }
   return records.Where(row=>InPeriod(row)).ToList();
  }
  internal bool IsInPeriod(DataRecord row)=>InPeriod(row);
  internal bool IsApprovedInPeriod(DataRecord row)=>row["status"]=="معتمد"&&InPeriod(row);
  internal IEnumerable<DataRecord> SessionRows(string key)=>Rows("sessions:"+key);
  internal bool IsValidSaleLine(DataRecord row)=>saleIds.Contains(row["parentId"])&&!TabCancelled(row);
  /// <summary>
  /// Flags a sale with a non-zero total that has no sold lines.
  /// </summary>
  internal bool IsSaleWithoutLines(DataRecord sale)=>TabNumber(sale["total"])!=0m&&!soldLines.Any(line=>line["parentId"]==TabId(sale));
  internal IEnumerable<DataRecord> LateRows(string key)=>Rows("late:"+key);
  /// <summary>
  /// Groups are matched by the teacher's display name, and with a period only active groups count.
  /// Payments are summed from the teacher's scoped rows that are in the period and not cancelled.
  /// </summary>
  internal DataRecord TeacherRow(DataRecord teacher)=>TabRow(("name",activity.Display(teacher)),("subject",teacher["subject"]),("groups",TabGroupKeys.Sum(key=>Rows(key).Count(group=>group["teacher"]==activity.Display(teacher)&&(!hasPeriod||activeGroupIds.Contains(TabId(group))))).ToString()),("payments",TabMoney(activity.TabScoped("teachers:دفعات الأساتذة",teacher).Where(row=>InPeriod(row)&&!TabCancelled(row)).Sum(row=>TabNumber(row["amount"])))));
  internal IEnumerable<DataRecord> ProgrammeRows(string key)=>Rows("programmes:"+key).Select(row=>{var copy=row.Clone();copy["type"]=ModuleCatalog.Find(key).TitleAr;return copy;});
  /// <summary>
  /// A student counts as active with no period set, when listed in activeStudentIds, or when
  /// registered within the period.
  /// </summary>
  internal bool IsActiveStudent(DataRecord student)=>!hasPeriod||activeStudentIds.Contains(TabId(student))||InPeriod(student,"registrationDate");
  internal bool IsActiveTeacher(DataRecord teacher)
  {
   // For a teacher not registered in the period and not listed as active, this checks unfiltered
   // groups for an active one linked by teacherId or by display name.
   if(hasPeriod&&!InPeriod(teacher,"registrationDate")&&!activeTeacherIds.Contains(TabId(teacher)))return TabGroupKeys.SelectMany(key=>activity.Rows(key)).Any(group=>activeGroupIds.Contains(TabId(group))&&(group["teacherId"]==TabId(teacher)||group["teacher"]==activity.Display(teacher)));
   return true;
  }
  /// <summary>
  /// With no period, only rows dated on the reference day count. With any bound set, the whole
  /// period counts.
  /// </summary>
  internal bool IsReferenceDay(DataRecord row)=>InPeriod(row)&&(fromDate.HasValue||toDate.HasValue||reportYear.HasValue||row["date"]==reference.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
  internal DataRecord StudentRow(DataRecord student)=>TabRow(("code",student["code"]),("name",activity.Display(student)),("school",student["school"]),("groups",TabGroupKeys.Sum(key=>activity.TabRelated(student,"student-group",key,true).Count).ToString()),("payments",TabMoney(payments.Where(row=>row["studentId"]==TabId(student)).Sum(row=>TabNumber(row["amount"])))),("status",student["status"]));
  internal IEnumerable<DataRecord> GroupRows(string key)=>Rows(key).Where(IsActiveGroup).Select(group=>TabRow(("name",activity.Display(group)),("type",ModuleCatalog.Find(key).TitleAr),("teacher",group["teacher"]),("students",activity.TabRelated(group,"student-group","students",false).Count.ToString()),("sessions",activity.TabScoped("sessions:"+key,group).Count(row=>InPeriod(row)).ToString()),("status",group["status"])));
  internal bool IsActiveGroup(DataRecord group)=>!hasPeriod||activeGroupIds.Contains(TabId(group))||InPeriod(group,"start");
  internal void PeriodLayout()
  {
   // Years come from the first four characters of dates that parse as numbers, without duplicates,
   // newest first, after an all-years entry at index 0.
   var yearOptions=new[]{"كل السنوات"}.Concat(new[]{"cashbox-movements","student-payments","sales","purchases","losses","charges","audit"}.SelectMany(key=>activity.Rows(key)).Select(row=>row["date"]).Where(value=>value.Length>=4&&int.TryParse(value[..4],out _)).Select(value=>value[..4]).Distinct().OrderByDescending(value=>value)).ToArray();
   var year=activity.Choices("السنة التقويمية",yearOptions);
   // IndexOf returns -1 for an unknown yearValue, so Max moves the selection to the all-years
   // entry.
   year.SetSelection(Math.Max(0,Array.IndexOf(yearOptions,yearValue)));
   var from=activity.Input("من تاريخ",fromValue,"date");var to=activity.Input("إلى تاريخ",toValue,"date");
   // Choosing 2024 fills 2024-01-01 to 2024-12-31. Skipping index 0 and the current year keeps the
   // spinner's first event from overwriting a custom range.
   year.ItemSelected+=(_,_)=>{if(year.SelectedItemPosition>0&&yearOptions[year.SelectedItemPosition]!=yearValue){from.Text=yearOptions[year.SelectedItemPosition]+"-01-01";to.Text=yearOptions[year.SelectedItemPosition]+"-12-31";}};
   if(fromDate.HasValue||toDate.HasValue||reportYear.HasValue)activity.Text($"الفترة: {(fromDate.HasValue?fromDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture):"البداية")} إلى {(toDate.HasValue?toDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture):"النهاية")}{(reportYear.HasValue?" • السنة "+reportYear:"")}");
   // The cost notes are shown only on tabs 0 and 1.
   if(index is 0 or 1&&estimatedCostLines>0)activity.Text($"{estimatedCostLines} بنود بيع قديمة تستخدم سعر الشراء الحالي لغياب تكلفة محفوظة وقت البيع؛ الربح لهذه البنود تقديري.");
   if(index is 0 or 1&&missingCostLines>0)activity.Text($"لا تتوفر تكلفة شراء لـ{missingCostLines} بنود؛ لا يمكن اعتماد الربح قبل استكمال تكلفتها.");
   // Blank fields are allowed and leave that end open. Text that is not blank must match
   // yyyy-MM-dd exactly, and a start after the end is rejected. The all-years entry passes an
   // empty year.
   activity.ActionButton("تطبيق الفترة",()=>{var validFrom=DateTime.TryParseExact(from.Text??"","yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var customFrom)?(DateTime?)customFrom:null;var validTo=DateTime.TryParseExact(to.Text??"","yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var customTo)?(DateTime?)customTo:null;if((!string.IsNullOrWhiteSpace(from.Text)&&validFrom==null)||(!string.IsNullOrWhiteSpace(to.Text)&&validTo==null)||validFrom.HasValue&&validTo.HasValue&&validFrom.Value>validTo.Value){activity.Alert("أدخل فترة صحيحة بتواريخ yyyy-MM-dd، والبداية قبل النهاية.");return;}activity.TabAnalysis(index,from.Text??"",to.Text??"",year.SelectedItemPosition<=0?"":yearOptions[year.SelectedItemPosition]);});
   // Print and export use the rows held in this state.
   activity.ActionButton("طباعة",()=>activity.PrintRecords(title,definition,rows));activity.ActionButton("تصدير",()=>activity.ExportRecords(title,definition,rows));activity.TabInlineRows(definition,rows);
  }
 }
}
