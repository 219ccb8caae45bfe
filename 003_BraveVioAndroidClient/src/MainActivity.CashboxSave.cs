using Android.App;



using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace BraveVio.AndroidClient;

public partial class MainActivity:Activity
{
    async void TabSaveCashboxSettings(DataRecord? original,List<(string Id,string Name,string AccountType)> custodians,List<DataRecord> users,string[] functions,TextView name,Spinner custodianChoice,Spinner linked,Spinner function,Spinner status,CheckBox spending,TextView notes,CheckBox unrestrictedSources,CheckBox unrestrictedTargets,Dictionary<string,CheckBox> sourceChecks,Dictionary<string,CheckBox> targetChecks,List<(string Source,string Destination,CheckBox Checkbox)> permissions)
    {
        try
        {
            // Admin rights are checked again at save time, because they may have been withdrawn
            // while the form was open.
            if(!IsAdmin)
            {
                Alert("لم تعد صلاحية إدارة الصناديق متاحة.");
                return;
            }
            if(string.IsNullOrWhiteSpace(name.Text))
            {
                Alert("اسم الصندوق إلزامي.");
                return;
            }
            if(custodians.Count==0)
            {
                Alert("أمين الصندوق مطلوب.");
                return;
            }
            (string Id,string Name,string AccountType)chosen=custodians[Math.Max(0,custodianChoice.SelectedItemPosition)];
            // An empty string here stands for "all sources allowed". Otherwise this is the
            // comma-joined keys of the ticked boxes.
            string receive=unrestrictedSources.Checked?"":string.Join(',',sourceChecks.Where(item=>item.Value.Checked).Select(item=>item.Key));
            string destination=unrestrictedTargets.Checked?"":string.Join(',',targetChecks.Where(item=>item.Value.Checked).Select(item=>item.Key));
            // Unlike targets, a restricted box must accept from at least one source, so an empty
            // selection is refused rather than given a marker.
            if(!unrestrictedSources.Checked&&receive.Length==0)
            {
                Alert("حدد مصدر استقبال واحدًا على الأقل أو فعّل السماح بكل المصادر.");
                return;
            }
            if(!unrestrictedTargets.Checked&&destination.Length==0)
                destination="__none__";
            DataRecord?saved=null;
            await RunOnlineAtomicAsync(()=>{
                // Rows are re-read inside the atomic block, so the existence, name and main checks
                // run against current server data rather than the form's snapshot.
                List<DataRecord>boxes=Rows("cashboxes");
                DataRecord target=original==null?new DataRecord():
                    boxes.FirstOrDefault(row=>row.Id==original.Id)??throw new InvalidOperationException("الصندوق لم يعد موجودًا.");
                // Names are unique ignoring case and surrounding spaces. The box being edited is
                // excluded so it can keep its own name.
                if(boxes.Any(row=>row.Id!=target.Id&&row["name"].Equals(name.Text.Trim(),StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("اسم الصندوق مستخدم بالفعل.");
                string selectedFunction=functions[Math.Max(0,function.SelectedItemPosition)];
                // Main status is sticky. A box already coded MAIN or flagged main stays main even
                // if a different function is chosen, and it is rewritten with type and code MAIN
                // below.
                bool main=selectedFunction=="صندوق رئيسي"||target["code"]=="MAIN"||TabYes(target["main"]);
                // Only one main box may exist. Any other row counts as main through its code, its
                // main flag or its function label.
                if(main&&boxes.Any(row=>row.Id!=target.Id&&(row["code"]=="MAIN"||TabYes(row["main"])||row["function"]=="صندوق رئيسي")))
                    throw new InvalidOperationException("يوجد صندوق رئيسي بالفعل.");
                target["name"]=name.Text.Trim();
                target["custodianRef"]=chosen.Id;target["custodian"]=chosen.Id;
                target["custodianType"]=chosen.AccountType;target["custodianName"]=chosen.Name;
                // An account custodian is its own user. Otherwise position 0 of the linked spinner
                // is the empty choice, so user index = position - 1.
                target["custodianUser"]=chosen.AccountType=="حساب"?chosen.Id:linked.SelectedItemPosition>0?users[linked.SelectedItemPosition-1]["username"]:"";
                target["function"]=selectedFunction;target["status"]=status.SelectedItemPosition==1?"معطل":"نشط";
                target["spendingAllowed"]=spending.Checked?"نعم":"لا";
                target["receiveSources"]=receive;target["transferTargets"]=destination;target["note"]=notes.Text?.Trim()??"";
                if(main){target["main"]="true";target["type"]="رئيسي";target["code"]="MAIN";}
                else if(string.IsNullOrWhiteSpace(target["type"])) target["type"]="فرعي";
                TabApplyCashboxPermissions(target,permissions);
                // The opening balance is set only when the box is created, so editing never resets
                // an existing balance.
                if(original==null){target["openingBalance"]="0";boxes.Add(target);}
                SaveRows("cashboxes",boxes);
                Audit(original==null?"إنشاء صندوق":"تعديل إعدادات صندوق","cashboxes",target["name"]);
                saved=target;
            });
            // saved is assigned inside the atomic action and read here only after that action has
            // completed.
            ShowRecord("cashboxes",saved);
        }catch(Exception exception){Alert(exception.Message);}
    }
    void TabEditCashboxPermissions(DataRecord box)
    {
        Text("صلاحية المستخدم العامة مطلوبة أيضًا. التحويل والاعتماد محصوران بالمدير العام؛ يُحفظ حقل التحويل للتوافق مع البيانات الأصلية.",null);
        var controls=TabBuildCashboxPermissionControls(TabCashboxAccounts(),box);
        ActionButton("حفظ الصلاحيات",async()=>{
            try
            {
                if(!IsAdmin)
                {
                    Alert("لم تعد صلاحية الإدارة متاحة.");
                    return;
                }
                await RunOnlineAtomicAsync(()=>{
                    List<DataRecord>boxes=Rows("cashboxes");
                    DataRecord target=boxes.FirstOrDefault(row=>row.Id==box.Id)??throw new InvalidOperationException("الصندوق لم يعد موجودًا.");
                    TabApplyCashboxPermissions(target,controls);
                    SaveRows("cashboxes",boxes);
                    Audit("تعديل صلاحيات صندوق","cashboxes",target["name"]);
                });
                ShowTab("cashboxes",box,3);
            }catch(Exception exception){Alert(exception.Message);}
        });
    }
    void TabPickSessionRoom(DataRecord session,string module)
    {
        // "extra-sessions" stays as it is, and a "sessions:" prefix is removed, e.g.
        // "sessions:groups" becomes "groups".
        string actualModule=module=="extra-sessions"?module:module.StartsWith("sessions:")?module["sessions:".Length..]:module;
        TabPickRecord("rooms","اختيار القاعة",async room=>{
            try
            {
                await RunOnlineAtomicAsync(()=>{
                    // The lock check reads the session record passed in, not a freshly loaded one.
                    if(session["status"].Contains("مقف"))
                        throw new InvalidOperationException("ألغِ قفل الحصة قبل تغيير القاعة.");
                    if(actualModule=="extra-sessions")
                    {
                        var rows=Rows(actualModule);
                        // Single throws if the session is gone or its Id appears twice, which
                        // aborts the atomic save.
                        DataRecord current=rows.Single(r=>r.Id==session.Id);
                        current["room"]=Display(room);current["roomId"]=room.Id.ToString();
                        SaveRows(actualModule,rows);
                    }
                    else if(!SessionGenerationService.ChangeRoom(Store,actualModule,session,room))
                        throw new InvalidOperationException("تعذر تغيير القاعة.");
                    Audit("تغيير قاعة",actualModule,Display(room));
                });
                // The record is reloaded from Store so the screen shows the room that was actually
                // saved. The "sessions:" prefix is put back for regular sessions.
                ShowRecord(actualModule=="extra-sessions"?actualModule:"sessions:"+actualModule,Store.GetRecord(session.Id));
            }catch(Exception e){Alert(e.Message);}
        });
    }
    void TabAttachInvoiceSale(DataRecord invoice,Action refresh)
    {
        TabPickRecord("sales","اختيار بيع لنسخ بنوده",sale=>Confirm("نسخ بنود البيع إلى الفاتورة دون تكرار حركة المخزون؟",async()=>{
            try
            {
                await RunOnlineAtomicAsync(()=>{
                    AndroidBusinessOnlineWorkflow.CopyInvoiceFromSale(Store,invoice,sale);
                    Audit("إنشاء بنود فاتورة من بيع","invoices",Display(invoice));
                });
                refresh();
            }catch(Exception e){Alert(e.Message);}
        }));
    }
    void TabStudentExit(Action refresh)
    {
        if(TabAllowsAction("vouchers","إضافة"))ActionButton("خروج تلميذ",()=>TabPickRecord("students","اختيار التلميذ",student=>{
            DataRecord draft=TabRow(("studentId",TabId(student)),("student",Display(student)),("date",DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),("time",DateTime.Now.ToString("HH:mm")),("status","خارج المؤسسة"));
            // The student-exit relation is created only after the exit record is saved, because it
            // needs created.Id.
            EditRecord("student-exits",draft,TabRowDefinition("student-exits"),created=>{Store.AddRelation(student.Id,created.Id,"student-exit",0,"","");refresh();});
        }));
    }
    void TabStudentReturn(DataRecord e,Action refresh)
    {
        // No return button is offered once the status is already "returned" or when edit rights
        // are missing.
        if(e["status"]=="عاد"||!TabAllowsAction("vouchers","تعديل"))return;
        ActionButton("تسجيل الرجوع",()=>Confirm("تسجيل رجوع التلميذ؟",async()=>{
            try
            {
                await RunOnlineAtomicAsync(()=>{
                    var rows=Rows("student-exits");
                    // First throws if the exit record was deleted meanwhile, and the atomic save
                    // then fails with that message.
                    DataRecord current=rows.First(item=>item.Id==e.Id);
                    current["returnTime"]=DateTime.Now.ToString("HH:mm");current["status"]="عاد";
                    SaveRows("student-exits",rows);Audit("رجوع تلميذ","vouchers",current["student"]);
                });refresh();
            }catch(Exception ex){Alert(ex.Message);}
        }));
    }
#if UNJOINED
    public void TabCreateOrEditBadge(DataRecord? original)
    {
        // The draft is a separate copy of the values, so edits do not touch the original until
        // saved.
        DataRecord draft=original==null?new DataRecord():original.Values.ToDictionary(item=>item.Key,item=>item.Value);
        (string Module,DataRecord Row)?person=original==null?null:RegistrationDocumentPolicy.BadgeHasOperationalPerson(original)?ResolveBadgePerson(original):null;
        bool freeNameAllowed=RegistrationDocumentPolicy.CanUseFreeBadgeName();
        var tab=new List<(string Label,Action Build)>();
        tab.Add(("حفظ البطاقة",()=>TabBadgeEditor(original,draft,person,freeNameAllowed)));
        ShowTabs(original==null?"بطاقات فارغة":"بطاقات",tab.Count-1,tab.ToArray());
    }
#endif
#if UNJOINED
    void TabBadgeEditor(DataRecord? original,DataRecord draft,(string Module,DataRecord Row)?person,bool freeNameAllowed)
    {
        Text(draft["code"].Length>0?"الرمز: "+draft["code"]:"يتولد الرمز ورقم البطاقة عند حفظهما فارغين.",null);
        // A free-typed name is allowed only when no person is linked and the policy permits free
        // names. A linked person's display name is shown read-only.
        EditText name=Input("اسم صاحب البطاقة",person==null?draft["person"]:Display(person.Value.Row),"text",null);name.Enabled=person==null&&freeNameAllowed;
        string[]types={"تلميذ","أستاذ","موظف"};Spinner type=Choices("الصفة",types);int current=Array.IndexOf(types,person==null?draft["type"]:TabBadgeType(person.Value.Module));type.SetSelection(Math.Max(0,current));type.Enabled=person==null;
        EditText number=Input("رقم البطاقة / الباركود",draft["badge"]);
        EditText status=Input("الحالة",draft["status"]);
        foreach(string module in new[]{"students","teachers","employees"})ActionButton("اختيار "+TabBadgeType(module),()=>TabPickRecord(module,"اختيار "+TabBadgeType(module),selected=>{
            draft["person"]=Display(selected);draft["personId"]=selected["Id"];draft["personModule"]=module;draft["badge"]=selected["matricule"];draft["type"]=TabBadgeType(module);draft["status"]=selected["inactive"]=="1"?"موقوف":selected["status"]!=""?selected["status"]:"فعال";
            ShowBadgeDraft(original,draft);
        }));
        void Capture()
        {
            draft["person"]=name.Text?.Trim()??"";
            // Badge numbers are stored uppercase. The duplicate check also ignores case, so "ab1"
            // and "AB1" clash.
            draft["badge"]=number.Text?.Trim().ToUpperInvariant()??"";
            draft["type"]=types[Math.Max(0,type.SelectedItemPosition)];
            draft["status"]=status.Text?.Trim()??"";
        }
        if(person!=null&&freeNameAllowed)
        {
            ActionButton("إدخال اسم مستقل",()=>{
                Capture();
                // Clearing the link turns the badge into a free-name badge. The typed values are
                // captured first so they survive the redraw.
                draft["personId"]="";
                draft["personModule"]="";
                ShowBadgeDraft(original,draft);
            });
        }
        Action save(bool clear)=>async()=>{
            try
            {
                if(!IsAdmin)
                {
                    Alert("لم تعد صلاحية الإدارة متاحة.");
                    return;
                }
                // Form values are copied into the draft before the atomic block, which then works
                // only on the draft.
                Capture();
                await RunOnlineAtomicAsync(()=>{
                    List<DataRecord>rows=Rows("badges");
                    DataRecord target=original==null?new DataRecord():rows.FirstOrDefault(row=>row.Id==original.Id)??throw new InvalidOperationException("البطاقة لم تعد موجودة.");
                    // The draft is copied onto the stored row before validation, so the duplicate
                    // and validation checks see the new values.
                    draft.CopyTo(target);
                    if(rows.Any(row=>row.Id!=draft.Id&&row["badge"].Equals(draft["badge"],StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("رقم البطاقة مخصص لصاحب آخر.");
                    Validate("badges",target);
                    // AssignOfficialDocument returns the row to continue with. It receives all
                    // rows and an allocator, so empty codes and badge numbers can be generated
                    // here.
                    target=RegistrationDocumentPolicy.AssignOfficialDocument(target,rows,sequence=>AllocateDocumentSequence(sequence),RegistrationDocumentPolicy.BadgeModules);
                    SaveRows("badges",rows);Audit(original==null?"إنشاء ملف بطاقة":"تعديل ملف بطاقة","badges",target["person"]);
                    if(clear)TabClearLocalDraft(target);
                    else ShowBadgeDraft(null,target);
                });
            }catch(Exception e){Alert(e.Message);}
        };
        ActionButton("حفظ البطاقة",save(false));
        // Same save, but the local draft is cleared afterward instead of being redisplayed.
        ActionButton("حفظ وإفراغ F5",save(true));
        // The file, fingerprint and preview screen is offered only for a badge that already has a
        // stored Id.
        if(draft.Id>0)ActionButton("الملف والبصمة والمعاينة",()=>ShowBadgeFile(draft));
    }
#endif
}
