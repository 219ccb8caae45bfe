/*
 * Signs users in and out of the school app, checks what each user may see and change, and builds
 * the dashboard, module screens and searchable record lists. Login has three paths: server
 * sign-in, a local store used by demo mode, and a legacy path that only exports older local data.
 * Each path sets UserName, IsAdmin and the permission sets before Dashboard runs, and Can, Rows
 * and SaveRows all read that state. Screens are drawn through Screen, the _history stack drives
 * back navigation, and EnterRecordContext records which module the current screen belongs to.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using System.IO;
using System.Text.Json;
using Android.Provider;
namespace BraveVio.AndroidClient;
public partial class MainActivity : Activity {
  /// <summary>
  /// Admins, or calls made with no signed-in user, overwrite the module outright. Anyone else may
  /// only change rows that Rows(moduleKey) returns for them, plus new rows with Id 0. Any other row
  /// with a non-zero Id must match its stored copy value for value, or the whole save throws. The
  /// merge keeps the stored copies of rows the user cannot see and takes the user's versions of
  /// allowed rows. So an allowed row missing from rows is deleted.
  /// </summary>
  internal void SaveRows(string moduleKey,IEnumerable<DataRecord> rows){var next=rows.ToList();if(IsAdmin||UserName.Length==0){Store.SetRecords(moduleKey,next);return;}var original=Store.GetRecords(moduleKey).ToList();var allowed=Rows(moduleKey).Select(r=>r.Id).ToHashSet();foreach(var row in next.Where(r=>r.Id!=0&&!allowed.Contains(r.Id)))if(original.FirstOrDefault(r=>r.Id==row.Id) is not {} old||old.Values.Count!=row.Values.Count||row.Values.Any(v=>old[v.Key]!=v.Value))throw new InvalidOperationException("لا تملك صلاحية تغيير هذا السجل.");var merged=original.Where(r=>!allowed.Contains(r.Id)).ToList();merged.AddRange(next.Where(r=>r.Id==0||allowed.Contains(r.Id)));Store.SetRecords(moduleKey,merged);}
  /// <summary>
  /// Also copies the key to the online store, when one exists, as its SourceModule. An empty string
  /// clears the context, as on login and on the dashboard.
  /// </summary>
  internal void EnterRecordContext(string moduleKey){_nextAccessModule=moduleKey;if(Store?.Online is {} online)online.SourceModule=moduleKey;}
  internal string Display(DataRecord record)=>WorkspaceUi.Display(record);
  /// <summary>
  /// Writes the action to the store's audit log and also keeps it in the in-memory _recent list,
  /// which LogOut clears.
  /// </summary>
  internal void Audit(string action,string module,string details){Store.AppendAudit(UserName,action,module,details);_recent.Add((action,module,details));}
  /// <summary>
  /// Rebuilds the current screen by calling Screen again with its saved title and builder, so
  /// edited data shows without a new history entry.
  /// </summary>
  internal void Refresh(){if(_activeScreen is {} s)Screen(s.Title,s.Show,false);}
  /// <summary>
  /// Restores the module context of the page it returns to before redrawing it. With an empty
  /// history, a signed-in user falls back to the dashboard.
  /// </summary>
  private void Back(){if(_history.TryPop(out var page)){EnterRecordContext(page.Module);Screen(page.Title,page.Show,false);}else if(UserName.Length>0)Dashboard();}
  /// <summary>
  /// Order of checks: go back through history if possible, otherwise ask a signed-in user to
  /// confirm logout, otherwise close the activity.
  /// </summary>
  public override void OnBackPressed(){if(_history.Count>0)Back();else if(UserName.Length>0)Confirm("تسجيل الخروج؟",LogOut);else Finish();}
  /// <summary>
  /// An exact match in _permissions always grants access. For "module:X…" keys, module X must also
  /// be in _modulePermissions, either bare or with the "module:" prefix. A two-part key like
  /// "module:students" then passes. A longer key like "module:students:tab:1" passes only if the
  /// user holds no "module:students:…" keys at all. So granting any fine-grained key for a module
  /// turns every other unlisted sub-key of that module into a denial.
  /// </summary>
  internal bool Can(string key){if(IsAdmin)return true;if(UserName.Length==0)return false;if(_permissions.Contains(key))return true;if(key.StartsWith("module:")){var parts=key.Split(':');var module=parts[1];if(!_modulePermissions.Contains(module)&&!_modulePermissions.Contains("module:"+module))return false;if(parts.Length==2)return true;if(!_permissions.Any(p=>p.StartsWith("module:"+module+":")))return true;}return false;}
  /// <summary>
  /// An action index counts as allowed if either its command key or its row-command key is granted.
  /// </summary>
  private bool CanAction(string module,int index)=>Can(PermissionCatalog.CommandKey(module,index))||Can(PermissionCatalog.RowCommandKey(module,index));
  /// <summary>
  /// Drops the photo, camera and document callbacks, the user identity, the history and the runtime
  /// permissions before drawing the form. This keeps nothing from the previous session reachable.
  /// The login handler clears the password box on every outcome. The server path uses
  /// _onlineOperationRunning to ignore repeat taps while a request is pending. The local path
  /// refuses teacher-role accounts that have no linked teacher id. The mode toggle saves the choice
  /// in preferences, opens the matching data folder on a worker thread, and checks
  /// IsFinishing/IsDestroyed before touching the UI again.
  /// </summary>
  private void ShowLogin() { if(_photoView!=null)_photoView.SetImageBitmap(null);_photoView=null;_photo=null;_cameraCallback=null;_capturePath=null;_documentCallback=null; UserName=""; IsAdmin=false; _history.Clear(); EnterRecordContext(""); PermissionRuntime.Configure(false, Array.Empty<string>(),"",""); Screen("برنامج تسيير المدارس", delegate { Text(_legacyMode?"تصدير النسخة المحلية السابقة":_demoMode?"بيئة التجربة المحلية":"مدرستك على الخادم").SetTextColor(Color.ParseColor(Teal)); if(!_demoMode&&!_legacyMode)Text(Store.Online?.BaseUrl??OnlineDefaultUrl).TextSize=12; var user=Input("اسم المستخدم"); var password=Input("كلمة المرور","","password"); var error=Text(""); error.SetTextColor(Color.ParseColor("#A42935")); ActionButton("دخول", async delegate { if (_legacyMode) { var legacyUser=(user.Text??"").Trim(); if(!Store.IsAdministrator(legacyUser)||!Authenticate(legacyUser,password.Text??"")){password.Text="";error.Text="استخدم حساب مدير النسخة المحلية السابقة لتصدير بياناتها.";return;} UserName=legacyUser;IsAdmin=true;password.Text=""; ShowLegacyMigration(); return; } if(!_demoMode){if(_onlineOperationRunning)return;_onlineOperationRunning=true;error.Text="جارٍ الاتصال بالخادم…";try{string submittedPassword=password.Text??"";var principal=await Store.Online.LoginAsync((user.Text??"").Trim(),submittedPassword);password.Text=""; ApplyOnlinePrincipal(principal); if(principal.RequiresPasswordChange){ShowRequiredPasswordChange(principal.UserName,submittedPassword);return;} Dashboard();}catch(Exception ex){password.Text="";error.Text=ex.Message;}finally{_onlineOperationRunning=false;}return;} if (!_demoMode && !Store.Data.Settings.ContainsKey("androidSetupComplete") && !HasExistingSchoolData()) { error.Text="أكمل إعداد المدرسة أولًا."; return; } var username=(user.Text??"").Trim(); if(!Authenticate(username,password.Text??"")) {password.Text="";error.Text="اسم المستخدم أو كلمة المرور غير صحيحة.";return;} UserName=username; IsAdmin=Store.IsAdministrator(username); _modulePermissions=Store.PermissionsFor(username); _permissions=Store.PermissionKeysFor(username); var accountRow=Store.GetRecords("users").FirstOrDefault(r=>r["username"].Equals(username,StringComparison.OrdinalIgnoreCase)); long.TryParse(accountRow?["teacherId"],out _boundTeacherId); long.TryParse(accountRow?["employeeId"],out _boundEmployeeId); if(!IsAdmin && accountRow!=null){var role=PermissionCatalog.Normalize(accountRow["role"]);if((role.Contains("استاذ")||accountRow["role"].Contains("teacher",StringComparison.OrdinalIgnoreCase))&&_boundTeacherId==0){UserName="";Alert("يجب أن يربط المدير هذا الحساب بملف الأستاذ قبل الدخول.");return;}} PermissionRuntime.Configure(IsAdmin, _permissions.Concat(_modulePermissions.Select(m=>m.StartsWith("module:")?m:"module:"+m)), UserName, Store.UserDisplayName(UserName)); password.Text=""; if(!_demoMode&&IsAdmin && !Store.Data.Settings.ContainsKey("androidSetupComplete")) { Store.Data.Settings["androidSetupComplete"]="true"; Store.Save(); } Audit("دخول","users",username); Dashboard(); }); if(!_demoMode&&!_legacyMode)ActionButton("إعداد عنوان الخادم",ShowServerConfiguration);if(!_legacyMode&&HasPreviousLocalSchool())ActionButton("تصدير بيانات النسخة المحلية السابقة",OpenPreviousLocalSchool);if(_legacyMode)ActionButton("العودة إلى اتصال الخادم",ReturnToOnlineSchool);ActionButton(_demoMode ? "العودة إلى المدرسة" : "فتح بيئة التجربة", async delegate { _legacyMode=false;_demoMode=!_demoMode; GetPreferences(FileCreationMode.Private).Edit().PutBoolean("demoMode",_demoMode).Apply(); Screen("فتح البيئة",delegate{Text("جارٍ تحميل البيانات…");},false); try{Store=await Task.Run(()=>new DataStore(Path.Combine(FilesDir.AbsolutePath,_demoMode?"demo":"online-school"),_demoMode));if(IsFinishing||IsDestroyed)return;ConfigureOnlineStore();ShowLogin();}catch(Exception ex){if(IsFinishing||IsDestroyed)return;ShowLogin();Alert("تعذر فتح البيئة: "+ex.Message);} }); Text("الهاتف والتابلت • 1.1.0").TextSize=12; },false); }
  /// <summary>
  /// The default account, "admin" unless a setting says otherwise and matched case-insensitively,
  /// checks against the defaultPassword setting. Other accounts must exist in users and not be
  /// inactive. Inactive means active is "false", "لا" or "0", or status contains a disabled or
  /// blocked marker. These accounts fail before any hash is checked.
  /// </summary>
  private bool Authenticate(string username,string password) { var defaultUser=Store.Data.Settings.GetValueOrDefault("defaultUser","admin"); string stored; if (username.Equals(defaultUser,StringComparison.OrdinalIgnoreCase)) stored=Store.Data.Settings.GetValueOrDefault("defaultPassword",""); else { var user=Rows("users").FirstOrDefault(r=>r["username"].Equals(username,StringComparison.OrdinalIgnoreCase)); var inactive=user==null||user["active"].Equals("false",StringComparison.OrdinalIgnoreCase)||user["active"]is "لا"or"0"; if(inactive||user["status"].Contains("معطل")||user["status"].Contains("محظور")) return false; stored=user["password"]; } return MobilePassword.Verify(password,stored); }
  /// <summary>
  /// True if any one of these six modules holds at least one record.
  /// </summary>
  private bool HasExistingSchoolData()=>new[]{"students","teachers","employees","users","rotations","cashboxes"}.Any(key=>Store.GetRecords(key).Count>0);
  /// <summary>
  /// Rejects names that are blank after trimming or that contain commas, semicolons, tabs, line
  /// breaks or any other control character.
  /// </summary>
  private static bool ValidUserName(string username)=>username.Trim().Length>0&&!username.Any(c=>c is '\t' or '\n' or '\v' or '\f' or '\r' or ','or';'||char.IsControl(c));
  /// <summary>
  /// Checks run in this order: school name, admin name, existing users (outside demo mode), then
  /// password. The password must match its confirmation and have at least 4 characters. Only the
  /// hash is stored, and the new admin is signed in directly.
  /// </summary>
  private void SetupSchool() { Screen("إعداد المدرسة", delegate { var name=Input("اسم المدرسة"); var admin=Input("حساب المدير العام","admin"); var password=Input("كلمة المرور","","password"); var repeat=Input("تأكيد كلمة المرور","","password"); ActionButton("حفظ وبدء العمل", delegate { if (string.IsNullOrWhiteSpace(name.Text)) {Alert("أدخل اسم المدرسة."); return;} if (!MainActivity.ValidUserName(admin.Text)) {Alert("أدخل اسم مستخدم صالحًا بدون مسافات أو فواصل.");return;} if(!_demoMode && Store.GetRecords("users").Any()) {Alert("توجد بيانات دخول سابقة في هذه النسخة. امسح بياناتها الآمنة قبل إعادة إعداد مدرسة حقيقية."); _demoMode=false; return;} if (password.Text!=repeat.Text || password.Text.Length<4) {Alert("تحقق من تطابق كلمة المرور وطولها."); return;} Store.Data.Settings["schoolName"]=name.Text.Trim(); Store.Data.Settings["defaultUser"]=admin.Text.Trim(); Store.Data.Settings["defaultPassword"]=MobilePassword.Hash(password.Text); if(!_demoMode)Store.Data.Settings["androidSetupComplete"]="true";Store.Save(); UserName=admin.Text.Trim(); IsAdmin=true; Dashboard(); }); },true); }
  /// <summary>
  /// Resets every piece of per-user state, including the linked teacher and employee ids, before
  /// returning to the login screen.
  /// </summary>
  private void LogOut() {Store.Online?.Logout();_permissions.Clear();_modulePermissions.Clear();_history.Clear();_recent.Clear();_boundTeacherId=0;_boundEmployeeId=0;ShowLogin();}
  /// <summary>
  /// Shows module cards only for modules Can allows, grouped under their category heading. Screens
  /// at least 600dp wide get 3 cards per row, others 2. With 5 cards at 2 per row the rows hold 2,
  /// 2 and 1. Each card has width 0 and weight 1, so the cards in a row share its width equally.
  /// </summary>
  private void Dashboard() { _history.Clear(); EnterRecordContext("");Screen(Store.Data.Settings.GetValueOrDefault("schoolName","تسيير المدارس"), delegate { Text("مرحبًا، "+Store.UserDisplayName(UserName)); if(!_demoMode){Text($"بيانات خادم المدرسة • {Store.Online.BaseUrl} • المراجعة {Store.Online.Revision}").TextSize=12;ActionButton("تحديث البيانات من الخادم",async()=>{try{await RefreshOnlineAsync();}catch(Exception ex){Alert(ex.Message);}});}if (_demoMode) Text("بيانات التجربة مستقلة عن بيانات المدرسة").TextSize=12;Text($"{Rows("students").Count} تلميذًا  •  {Rows("teachers").Count} أستاذًا  •  {Rows("rotations").Count+Rows("monthly-groups").Count} فوجًا"); foreach (var group in ModuleCatalog.All.Where(m=>Can("module:"+m.Key)).GroupBy(m=>m.CategoryAr)) { Text(group.Key).SetTypeface(Typeface.Default, TypefaceStyle.Bold); var cards=group.ToList(); int perRow=Resources.Configuration.SmallestScreenWidthDp>=600?3:2; for (int index=0; index<cards.Count; index+=perRow) { LinearLayout row=new(this){Orientation=Orientation.Horizontal}; for (int offset=index; offset<Math.Min(index+perRow,cards.Count); offset++) { var module=cards[offset]; Button button=new(this){Text=module.Icon+"\n"+module.TitleAr,TextSize=15}; button.SetAllCaps(false); button.Click += (_,_)=>ShowModule(module.Key); row.AddView(button,new LinearLayout.LayoutParams(0,Dp(90),1)); } Body.AddView(row); } } if(IsAdmin){ ActionButton("إعدادات المدرسة",ShowSettings); ActionButton("السنوات الدراسية والنسخ الاحتياطي",ShowYearsAndBackups);ActionButton("تحديث التطبيق",ShowAppUpdate); } ActionButton("تسجيل الخروج",LogOut); },false); }
  /// <summary>
  /// The permission check and module context come first. Five keys then open dedicated screens, and
  /// every other key must have exactly one catalog entry because Single is used. Blueprint actions
  /// are paired with their original index before filtering, so CanAction checks the right command
  /// key. Only "add" actions that are not about students or payments become buttons. The tab index
  /// is copied into tab so each button's closure keeps its own value.
  /// </summary>
  internal void ShowModule(string key) { if(!Can("module:"+key)){Alert("لا تملك صلاحية فتح هذه البوابة.");return;}EnterRecordContext(key); if(key=="password"){ShowPassword();return;}if(key=="photo-scanner"){ShowPhotoScanner();return;}if(key=="audit"){ShowAudit();return;}if(key=="analysis"){ShowAnalysis();return;}if(key=="amounts"){ShowAmounts();return;} var definition=ModuleCatalog.All.Single(m=>m.Key==key); Screen(definition.TitleAr, delegate { var blueprint=ModuleBlueprints.For(key); Text(blueprint.Description).TextSize=13; if(key=="reception"){if(PermissionRuntime.CanCommand("reception","تسجيل/تلميذ جديد"))ActionButton("تسجيل/تلميذ جديد",()=>RunAction("reception",new DataRecord(),"تسجيل/تلميذ جديد"));if(PermissionRuntime.CanCommand("reception","فتح/تعديل الملف"))ActionButton("فتح/تعديل الملف",()=>RunAction("reception",new DataRecord(),"فتح/تعديل الملف"));if(PermissionRuntime.CanCommand("reception","دفع التلميذ"))ActionButton("دفع التلميذ",()=>PickRecord("students",ShowStudentPayment));if(IsAdmin||Can("module:registrations"))ActionButton("تسجيل في فوج",()=>PickRecord("students",ShowRegistration));}foreach(var action in blueprint.Actions.Select((name,index)=>(name,index)).Where(a=>CanAction(key,a.index)).Where(a=>a.name.Contains("إضافة")&&!a.name.Contains("تلميذ")&&!a.name.Contains("دفعة"))) ActionButton(action.name,()=>NewRecordFlow(key)); for (int i=0;i<blueprint.Tabs.Count;i++){int tab=i;if(Can(PermissionCatalog.TabKey(key,i)))ActionButton(blueprint.Tabs[i],()=>ShowTab(key,null,tab));} RenderRecords(definition, Rows(key), item=>ShowRecord(key,item)); ActionButton("تصدير القائمة",()=>ExportRecords(definition.TitleAr,definition,Rows(key))); ActionButton("طباعة القائمة",()=>PrintRecords(definition.TitleAr,definition,Rows(key))); },true); }
  /// <summary>
  /// The search text and page are remembered per list. The key is built from the module key plus
  /// the first record's parentId and groupId, so child lists of different parents keep separate
  /// state. Pages hold 50 records: (count+49)/50 gives 120 → 3 pages, and an empty list still shows
  /// 1 page. The page number is clamped whenever the filter shrinks the result. Editing the search
  /// text resets the page to 0.
  /// </summary>
  private void RenderRecords(ModuleDefinition definition, IEnumerable<DataRecord> source, Action<DataRecord> selected) { var items=source.ToList();var scope=definition.Key+":"+items.FirstOrDefault()?["parentId"]+":"+items.FirstOrDefault()?["groupId"]; var search=Input("بحث في القائمة",_listSearch.GetValueOrDefault(scope,"")); var status=Text($"{items.Count} سجل"); var list=new LinearLayout(this){Orientation=Orientation.Vertical}; Body.AddView(list); int page=_listPage.GetValueOrDefault(scope);search.TextChanged+=(_,_)=>{_listSearch[scope]=search.Text??"";_listPage[scope]=0;page=0;render();};void render(){list.RemoveAllViews();var q=(search.Text??"").Trim();var filtered=q.Length==0?items:items.Where(r=>string.Join(" ",r.Values.Values).Contains(q,StringComparison.OrdinalIgnoreCase)).ToList();int pages=Math.Max(1,(filtered.Count+49)/50);page=Math.Clamp(page,0,pages-1);status.Text=$"{filtered.Count} نتيجة • الصفحة {page+1} من {pages}";foreach(var record in filtered.Skip(page*50).Take(50))ActionButton(Display(record),()=>selected(record),list);if(pages>1){var nav=new LinearLayout(this){Orientation=Orientation.Horizontal};var previous=new Button(this){Text="السابق"};previous.Enabled=page>0;previous.Click+=(_,_)=>{_listPage[scope]=--page;render();};var next=new Button(this){Text="التالي"};next.Enabled=page<pages-1;next.Click+=(_,_)=>{_listPage[scope]=++page;render();};nav.AddView(previous,new LinearLayout.LayoutParams(0,Dp(48),1));nav.AddView(next,new LinearLayout.LayoutParams(0,Dp(48),1));list.AddView(nav);}}render();}
  /// <summary>
  /// Shows a list that may not belong to a catalog module. The list object is shared by every
  /// action on this screen.
  /// </summary>
  internal void ShowRows(string title,string dataModule,IEnumerable<DataRecord> records,bool editable=true)
  {
    var rows=records.ToList(); var definition=RowDefinition(dataModule,rows);
    Screen(title,()=>{
      Text($"{rows.Count} سجل");
      // A new record is inserted at the front of the shared list, so the redrawn list, printing
      // and export all include it after Back.
      if(editable)ActionButton("إضافة",()=>EditRecord(dataModule,null,definition,saved=>{rows.Insert(0,saved);Back();}));
      RenderRecords(definition,rows,record=>{if(editable)ShowRecord(dataModule,record);else ShowReadOnlyRecord(definition,record);});
      ActionButton("طباعة",()=>PrintRecords(title,definition,rows));
      ActionButton("تصدير",()=>ExportRecords(title,definition,rows));
    },true);
  }
  /// <summary>
  /// Lookup order: catalog module, then a registered extra definition, then a tab definition that
  /// has fields. Only if none of these applies is a plain text-field definition inferred from the
  /// keys found in the records. Password keys are never included.
  /// </summary>
  internal ModuleDefinition RowDefinition(string module,IEnumerable<DataRecord> records=null)
  {
    var standard=ModuleCatalog.All.FirstOrDefault(m=>m.Key==module);
    if(standard!=null)return standard;
    if(_extraDefinitions.TryGetValue(module,out var registered))return registered;
    var keys=records?.SelectMany(r=>r.Values.Keys).Distinct().Where(k=>k!="password").ToList()??Rows(module).SelectMany(r=>r.Values.Keys).Distinct().Where(k=>k!="password").ToList();
    // Without any records to inspect, five generic columns are used.
    if(keys.Count==0)keys=new List<string>{"code","name","date","status","note"};
    var tabDefinition=TabRowDefinition(module);
    if(tabDefinition.Fields.Count>0)return tabDefinition;
    return new ModuleDefinition(module,module,module,"","","",Teal,keys.Select(k=>new FieldDefinition(k,FieldLabel(k),"text")).ToArray());
  }
  /// <summary>
  /// Takes the label of the first catalog field with this key. Failing that it uses a few built-in
  /// labels, and otherwise shows the key itself.
  /// </summary>
  private string FieldLabel(string key)=>ModuleCatalog.All.SelectMany(m=>m.Fields).FirstOrDefault(f=>f.Key==key)?.Label ?? key switch{"studentId"=>"التلميذ","groupId"=>"الفوج","teacherId"=>"الأستاذ","time"=>"الوقت","room"=>"القاعة","month"=>"الشهر","period"=>"الفترة",_=>key};
  /// <summary>
  /// Lists every field as "label: value" except the password field, with no editing actions.
  /// </summary>
  private void ShowReadOnlyRecord(ModuleDefinition definition,DataRecord record){Screen(Display(record),()=>{foreach(var field in definition.Fields.Where(f=>f.Key!="password"))Text(field.Label+": "+record[field.Key]);},true);}
}
