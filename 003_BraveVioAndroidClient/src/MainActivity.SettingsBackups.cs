using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Text;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraveVio.AndroidClient;

public partial class MainActivity:Activity
{
    private void ShowPhotoScanner()=>
Screen("الصور والمسح",()=>
{
Text("التقاط أو استيراد صورة، ثم تدويرها أو قصّها وحفظها.");
_photoView=new ImageView(this);
_photoView.SetAdjustViewBounds(true);
Body.AddView(_photoView);
if(_photo is not null){_photoView.SetImageBitmap(_photo);}
ActionButton("فتح صورة",()=>PickDocument("image/*",stream=>{var temp=System.IO.Path.Combine(CacheDir!.AbsolutePath,"picture-"+Guid.NewGuid().ToString("N"));using(var output=System.IO.File.Create(temp))stream.CopyTo(output);_photo=DecodePhotoFile(temp);_photoView.SetImageBitmap(_photo);}));
ActionButton("التقاط بالكاميرا",()=>
{
// The callback is set before launching the camera, so the result for request 303 can hand the
// bitmap back here.
_cameraCallback=bitmap=>{_photo=bitmap;_photoView.SetImageBitmap(bitmap);};
var intent=new Intent(MediaStore.ActionImageCapture);if(intent.ResolveActivity(PackageManager!)is null){Alert("لا يوجد تطبيق كاميرا على الجهاز.");return;}
// The file name is generated once and used twice. It names the cache file recorded in _capturePath
// and forms the last segment of the content URI handed to the camera, so the two must stay in
// step.
var fileName="capture-"+Guid.NewGuid().ToString("N")+".jpg";var directory=System.IO.Path.Combine(CacheDir!.AbsolutePath,"camera");System.IO.Directory.CreateDirectory(directory);_capturePath=System.IO.Path.Combine(directory,fileName);var captureUri=Android.Net.Uri.Parse("content://org.bravevio.management.photos/"+fileName);
intent.PutExtra(MediaStore.ExtraOutput,captureUri);intent.ClipData=ClipData.NewRawUri("صورة",captureUri);intent.AddFlags(ActivityFlags.GrantReadUriPermission|ActivityFlags.GrantWriteUriPermission);
StartActivityForResult(intent,303);
});
ActionButton("تدوير 90°",()=>{if(_photo is null)return;var matrix=new Matrix();matrix.PostRotate(90);_photo=Bitmap.CreateBitmap(_photo,0,0,_photo.Width,_photo.Height,matrix,true);_photoView.SetImageBitmap(_photo);});
ActionButton("قص إلى صورة بطاقة 3×4",()=>
{
// The largest centred 3:4 portrait box is taken. For a 4000×3000 photo, the width is min(4000,
// 2250) = 2250 and the height is 3000, starting at x = 875, y = 0. Integer division can make the
// height a pixel short of an exact 4/3.
if(_photo is null)return;var width=Math.Min(_photo.Width,_photo.Height*3/4);var height=width*4/3;
_photo=Bitmap.CreateBitmap(_photo,(_photo.Width-width)/2,(_photo.Height-height)/2,width,height);_photoView.SetImageBitmap(_photo);
});
ActionButton("قص مخصص",ShowCustomCrop);
ActionButton("حفظ الصورة",()=>
{
if(_photo is null){Alert("اختر صورة أولًا.");return;}
var path=System.IO.Path.Combine(Store.DataDirectory,"Photos","scan-"+Guid.NewGuid().ToString("N")+".png");
// The file is written and listed in the scanner's records (ScannedPhoto, MainActivity.Closures.cs), and then copied
// to the location the user picks.
var scan=new ScannedPhoto{activity=this,path=path};scan.SavePhoto();
CreateDocument("image/png","school-photo.png",scan.WriteTo);
});
// The photo goes into the person's file through PersonPhotoAttachment (MainActivity.Closures.cs): one atomic save of its "photo".
ActionButton("إرفاق بملف تلميذ",()=>{if(_photo is null){Alert("اختر صورة أولًا.");return;}PickRecord("students",person=>new PersonPhotoAttachment{activity=this,module="students",person=person}.AttachPhoto());});
ActionButton("إرفاق بملف أستاذ",()=>{if(_photo is null){Alert("اختر صورة أولًا.");return;}PickRecord("teachers",person=>new PersonPhotoAttachment{activity=this,module="teachers",person=person}.AttachPhoto());});
ActionButton("مسح الصورة",()=>{_photo=null;_photoView.SetImageBitmap(null);});
},true);
    private static Bitmap DecodePhotoFile(string path)
    {
        // The first pass reads only the image size, without allocating pixels, so the sample size
        // can be chosen before the real decode.
        using var bounds=new BitmapFactory.Options{InJustDecodeBounds=true};BitmapFactory.DecodeFile(path,bounds);
        // Double the sample size until both sides are at most 4096 pixels. For example, a
        // 10000×6000 image gives 2, then 4, which decodes at 2500×1500. If the bounds decode
        // fails, OutWidth and OutHeight are 0 and the sample stays 1.
        int sample=1;while(bounds.OutWidth/sample>4096||bounds.OutHeight/sample>4096)sample*=2;
        using var options=new BitmapFactory.Options{InSampleSize=sample};
        return BitmapFactory.DecodeFile(path,options)??throw new InvalidOperationException("الملف ليس صورة صالحة.");
    }
    private void ShowCustomCrop()
    {
if(_photo is null){Alert("اختر صورة أولًا.");return;}
Screen("قص الصورة",()=>{
Text($"أبعاد الصورة: {_photo.Width} × {_photo.Height} بكسل");
var x=Input("بداية أفقية","0","number");var y=Input("بداية عمودية","0","number");
var width=Input("العرض",_photo.Width.ToString(),"number");var height=Input("الارتفاع",_photo.Height.ToString(),"number");
ActionButton("معاينة القص",()=>
{
    var left=(int)Numeric(x.Text??"");var top=(int)Numeric(y.Text??"");var cropWidth=(int)Numeric(width.Text??"");var cropHeight=(int)Numeric(height.Text??"");
    // Bitmap.CreateBitmap throws if the rectangle leaves the source, so every edge is checked
    // against the current photo first. Zero or negative sizes are refused too.
    if(left<0||top<0||cropWidth<=0||cropHeight<=0||left+cropWidth>_photo.Width||top+cropHeight>_photo.Height)
    {Alert("حدود القص يجب أن تكون داخل الصورة.");return;}
    _photo=Bitmap.CreateBitmap(_photo,left,top,cropWidth,cropHeight);
    // The scanner is rebuilt instead of just going back, so it shows the newly cropped bitmap in
    // its image view.
    ShowPhotoScanner();
});
},true);
}
    private void SavePersonPhoto(string module,DataRecord person)
    {
        Store.RunExclusive(()=>
        {
var path=System.IO.Path.Combine(Store.DataDirectory,"Photos",Guid.NewGuid().ToString("N")+".png");
System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
using(var output=System.IO.File.Create(path))_photo!.Compress(Bitmap.CompressFormat.Png!,100,output);
// The record is looked up again inside the exclusive block rather than taking the picked instance,
// and the change is saved and audited within the same block.
var record=Store.GetRecord(person.Id)!;record["photoPath"]=path;Store.SetRecords(module,Store.GetRecords(module).Select(r=>r.Id==record.Id?record:r).ToList());Audit("إرفاق صورة",module,person.Id.ToString());
        });
        Alert("حُفظت الصورة في الملف.");
    }
    private void ShowSettings()=>
Screen("إعدادات المدرسة",()=>{
if(!IsAdmin)return;
var keys=new Dictionary<string,string>{["schoolName"]="اسم المدرسة",["slogan"]="الشعار النصي",["address"]="العنوان",["academicYear"]="السنة الدراسية",["financialYear"]="السنة المالية",["headerDisplay"]="ترويسة الوثائق",["reportFooterText"]="تذييل الوثائق",["reportPaper"]="ورق التقارير",
["reportLeftMargin"]="هامش يسار التقرير",["reportRightMargin"]="هامش يمين التقرير",["reportTopMargin"]="هامش أعلى التقرير",["reportBottomMargin"]="هامش أسفل التقرير",
["receiptWidth"]="عرض الوصل بالملم",["receiptLeftMargin"]="هامش الوصل",["printResolution"]="دقة الطباعة",["showYearOnBadge"]="السنة على البطاقة",["badgeStudentColor"]="لون بطاقة التلميذ",["badgeEmployeeColor"]="لون بطاقة العامل",
["registrationFee"]="حقوق التسجيل",["registrationDate"]="تاريخ التسجيل",["paymentGraceDays"]="مهلة الدفع بالأيام",["studentPaymentCashbox"]="صندوق دفعات التلاميذ",
["salesCashbox"]="صندوق المبيعات",["expenseCashbox"]="صندوق المصاريف",["salaryCashbox"]="صندوق الأجور",["studentCcpPayment"]="تفعيل دفع CCP",
["receiptTerms"]="شروط الوصل",["internalRules"]="القانون الداخلي",["smsFooter"]="تذييل الرسائل",["uiScale"]="حجم الواجهة",["theme"]="المظهر",
["smartSearchMode"]="طريقة البحث",
["autoBackupEnabled"]="نسخ احتياطي تلقائي",
["autoBackupIntervalHours"]="مدة النسخ التلقائي بالساعات"};
// Only keys already present in settings get an editor. Keys containing "Text", "Rules" or "Terms"
// get a multiline input.
var edits=keys.Where(p=>Store.Data.Settings.ContainsKey(p.Key)).ToDictionary(p=>p.Key,p=>Input(p.Value,Store.Data.Settings[p.Key],p.Key.Contains("Text")||p.Key.Contains("Rules")||p.Key.Contains("Terms")?"multiline":"text"));
ActionButton("حفظ الإعدادات",()=>
{
    foreach(var item in edits)Store.Data.Settings[item.Key]=item.Value.Text??"";
    Store.Save();Audit("تحديث إعدادات المدرسة","settings",UserName);LocalSettings.Configure(Store.Data.Settings);Toast("حُفظت إعدادات المدرسة.");
});
ActionButton("شعار المدرسة",()=>SettingsImage("schoolLogoPath","school-logo.png"));
ActionButton("ختم المدرسة",()=>SettingsImage("schoolStampPath","school-stamp.png"));
ActionButton("تغيير كلمة المرور",ShowPassword);
ActionButton("النسخ الاحتياطي والسنوات",ShowYearsAndBackups);
},true);
    private void SettingsImage(string key,string fileName)
    {
PickDocument("image/*",stream=>
{
    using var bitmap=BitmapFactory.DecodeStream(stream)??throw new InvalidOperationException("اختر صورة صالحة.");
    // The lambda is async but RunExclusive does not await it. Its errors are caught inside, and
    // the "saved" alert below can appear before the save finishes.
    Store.RunExclusive(async()=>
    {
        try
        {
            var folder=System.IO.Path.Combine(Store.DataDirectory,"Photos");
            System.IO.Directory.CreateDirectory(folder);
            var path=System.IO.Path.Combine(folder,Guid.NewGuid().ToString("N")+"-"+fileName);
            using(var output=System.IO.File.Create(path))bitmap.Compress(Bitmap.CompressFormat.Png!,100,output);
            // The path is written to settings only after the PNG file exists, so the setting never
            // points at a missing file.
            await RunOnlineAtomicAsync(()=>{Store.Data.Settings[key]=path;Store.Save();Audit("إعداد صورة","settings",key);});
        }
        catch(Exception error){Alert(error.Message);}
    });
Alert("تم الحفظ.");
});
    }
    private void PrintFrenchInvoice(DataRecord document)
    {
        // Every value placed in the invoice HTML passes through HtmlEncode, so markup characters
        // in the data print as text.
        string E(string value)=>System.Net.WebUtility.HtmlEncode(value);
        var lines=Rows("lines:invoices").Where(r=>r["parentId"]==document.Id.ToString()).ToList();
        var html=new StringBuilder("<!doctype html><html lang='fr'><meta charset='utf-8'><style>body{font-family:sans-serif;padding:24px;color:#193c43}table{width:100%;border-collapse:collapse}th,td{border:1px solid #bbb;padding:8px}th{background:#eef5f5}</style><body>");
        html.Append("<h1>"+E(Store.Data.Settings.GetValueOrDefault("schoolName",""))+"</h1><h2>Facture N° "+E(document["number"])+"</h2><p>Date : "+E(document["date"])+"<br>Client : "+E(document["customer"])+"<br>Fournisseur : "+E(document["supplier"])+"</p><table><tr><th>Désignation</th><th>Quantité</th><th>Prix unitaire</th><th>Montant</th></tr>");
        foreach(var line in lines)html.Append("<tr><td>"+E(line["article"])+"</td><td>"+E(line["quantity"])+"</td><td>"+E(line["price"])+"</td><td>"+E(line["total"])+"</td></tr>");
        html.Append("</table><p>Total : "+E(document["total"])+"<br>TVA : "+E(document["tax"])+"<br>Timbre : "+E(document["stamp"])+"<br>Payé : "+E(document["paid"])+"<br>Reste : "+E(document["remaining"])+"</p></body></html>");
        PrintHtml("Facture "+document["number"],html.ToString());
    }
    private void ShowYearsAndBackups()=>
Screen("السنوات الدراسية والنسخ الاحتياطي",()=>
{
// An online store uses a separate years-and-backups screen, and the local file-based actions below
// are skipped.
if(Store.Online is not null){ShowOnlineYearsAndBackups();return;}
if(!IsAdmin)return;
Text("السنة الحالية: "+Store.Data.Settings.GetValueOrDefault("academicYear",""));
ActionButton("إنشاء نسخة احتياطية كاملة",()=>
{
    var temp=System.IO.Path.Combine(CacheDir!.AbsolutePath,"backup-"+Guid.NewGuid().ToString("N")+".rsbackup");
    Store.CreateBackup(temp);
    CreateDocument("application/zip","school-"+DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture)+".rsbackup",stream=>
    {
        using var source=System.IO.File.OpenRead(temp);source.CopyTo(stream);
    });
});
ActionButton("استعادة نسخة احتياطية",()=>
{
Confirm("ستستبدل بيانات هذه البيئة بالنسخة المختارة. احتفظ بنسخة احتياطية أولًا.",()=>
 PickDocument("*/*",stream=>
{
var temp=System.IO.Path.Combine(CacheDir!.AbsolutePath,"restore-"+Guid.NewGuid().ToString("N")+".rsbackup");
using(var output=System.IO.File.Create(temp))stream.CopyTo(output);
Store.RestoreBackup(temp);
Alert("استعيدت البيانات. سجّل الدخول بالحساب الموجود في النسخة.");
// The session is ended after a restore, because the accounts now come from the restored data.
LogOut();
}));
});
ActionButton("أرشفة السنة الحالية",()=>
{
var path=Store.ArchiveCurrentAcademicYear();Audit("أرشفة السنة","archive",System.IO.Path.GetFileName(path));Alert("حُفظت السنة في الأرشيف.");Refresh();
});
var newYear=Input("اسم السنة الجديدة","","text");
ActionButton("بدء سنة جديدة",()=>
{
Confirm("سيُحفظ أرشيف السنة الحالية ثم تبدأ السنة الجديدة.",()=>
{
if(string.IsNullOrWhiteSpace(newYear.Text))throw new InvalidOperationException("أدخل السنة الجديدة.");
Store.StartNewAcademicYear(newYear.Text);Audit("سنة جديدة","archive",newYear.Text);Refresh();
});
});
foreach(var archive in Store.AcademicYearArchives())
ActionButton(System.IO.Path.GetFileNameWithoutExtension(archive),()=>Screen("استيراد من سنة سابقة",()=>PickImportRecords(archive),true));
},true);
#if UNJOINED
    private void ShowArchiveImport(string archive)
    {
        Screen("استيراد من سنة سابقة",()=>
{
            var data=Store.ReadArchive(archive);
            var ids=new HashSet<Guid>();
            void Collect(string moduleName,DataRecord row,HashSet<Guid> seen)
            {
                // seen stops cycles within one traversal. ids is shared across all roots, so a
                // record already collected through another root is not walked again.
                if(!seen.Add(row.Id))return;
                if(!ids.Add(row.Id))return;
                // Only relation fields in the "تفاصيل" section are followed. A module with no such
                // section contributes only its own id.
                if(!ModuleBlueprints.For(moduleName).Sections.TryGetValue("تفاصيل",out var fields))return;
                foreach(var field in fields)
                {
                    if(field.Kind=="relation"&&row.Values.TryGetValue(field.Name,out var value)&&Guid.TryParse(value,out var related)&&data.Records.TryGetValue(field.RelationModule!,out var rows))
                    {
                        var linked=rows.FirstOrDefault(r=>r.Id==related);if(linked is not null)Collect(field.RelationModule!,linked,seen);
                    }
                }
            }
            // Each root starts with a fresh seen set, and records are gathered module by module.
            // Everything collected ends up in ids, which AddPastYearFromArchive receives as the
            // selection.
            foreach(var name in new[]{"القطاعات","الأقسام","الأقسام الفنية"})foreach(var row in data.Records.GetValueOrDefault(name,[]))Collect(name,row,[]);
            foreach(var name in new[]{"الأعمال المادية","تفاصيل المشروع","إعداد المشروع التربوي","ماستر التقرير العام","العاملون والقطاعات","اشتراكات التلاميذ","الصندوق الداخلي","الحافلات والساعات","انضباط المتعلمين","الامتحانات","تفاصيل الهياكل","تفاصيل البناءات","الآلات والنقاط","المشاغل","القاعات","المخزن","ممتلكات المجموعة التربوية","امتلاك الحافلات","اقتناء الأثاث","اقتناء الأجهزة المعلوماتية","وضعيات التلاميذ","تعريف الداخليات","تعريف المطاعم","المنح والإعانات التربوية","النفقات المختلفة","جرد الأثاث","جرد الأجهزة المعلوماتية","جرد الآلات","قرارات التوقف المؤقت","قرارات التوقف النهائي","دليل اليقظة والمراقبة",
                "مديرو المقاطعات","مخططات المنشأة"}){foreach(var row in data.Records.GetValueOrDefault(name,[]))Collect(name,row,[]);}
            foreach(var name in new[]{"دفعات التلاميذ","الصفقات والتعامل","رواتب العاملين","المدفوعات"})foreach(var row in data.Records.GetValueOrDefault(name,[]))Collect(name,row,[]);
            // For these modules the rows themselves are not added. Only the records their relation
            // fields point at are collected.
            foreach(var name in new[]{"تلاميذ","أساتذة","الدراسة","المستندات","المعاملات"})
foreach(var row in data.Records.GetValueOrDefault(name,[]))
{
    if(Source(name).Sections.TryGetValue("تفاصيل",out var fields))
    {
        foreach(var field in fields)
        {
            if(field.Kind=="relation"&&row.Values.TryGetValue(field.Name,out var value)&&Guid.TryParse(value,out var related)&&data.Records.TryGetValue(field.RelationModule!,out var rows))
            {var linked=rows.FirstOrDefault(r=>r.Id==related);if(linked is not null)Collect(field.RelationModule!,linked,[]);}
        }
    }
}
Text("سيُضاف إلى السنة الحالية فقط: التلاميذ والأساتذة والسير الذاتية والملفات التربوية والإدارية والمالية والمستندات والمعاملات والوقائع المرتبطة بها من سنة "+Store.AcademicYearFromArchive(System.IO.Path.GetFileName(archive))+".");
ActionButton("إضافة السنة الكاملة",()=>{Confirm("ستُدمج التلاميذ والأساتذة والمستندات والمعاملات وملفاتها فقط.",()=>{Store.AddPastYearFromArchive(archive,ids);Audit("استيراد سنة سابقة",System.IO.Path.GetFileName(archive),"إضافة");Toast("أُضيفت بيانات السنة.");ShowArchiveImport(archive);});});
},true);
    }
#endif
    private void ShowAudit()=>ShowRows("سجل العمليات","audit",Rows("audit"));
    private void ShowAmounts()=>
Screen("المبالغ",()=>{
var boxIds=Rows("cashboxes").Select(b=>b.Id.ToString()).ToHashSet();
// Movements count only if they belong to an existing cashbox and their status does not contain
// "ملغ". Orphan or cancelled movements are left out of the totals.
var movements=Rows("cashbox-movements").Where(m=>boxIds.Contains(m["cashboxId"])&&!m["status"].Contains("ملغ")).ToList();
decimal income=movements.Where(m=>m["type"]=="إيداع").Sum(m=>Numeric(m["amount"]));
decimal expenses=movements.Where(m=>m["type"]=="صرف").Sum(m=>Numeric(m["amount"]));
Text("المداخيل: "+income.ToString("N2"));
Text("المصاريف: "+expenses.ToString("N2"));
Text("الرصيد: "+(income-expenses).ToString("N2"));
ActionButton("حركة الصناديق",()=>ShowRows("حركة الصناديق","cashbox-movements",movements));
if(Can("module:students")||Can("module:reception"))ActionButton("دفعات التلاميذ",()=>ShowRows("دفعات التلاميذ","student-payments",Rows("student-payments")));
},true);
    private void ShowAnalysis()=>
Screen("مركز التحليل",()=>
{
var blueprint=ModuleBlueprints.For("analysis");
for(int i=0;i<blueprint.Tabs.Count;i++)
{
    // The loop index is copied into a local so that each button's lambda keeps its own report
    // number.
    var report=i;
    if(Can("analysis:"+report)||IsAdmin)
        ActionButton(blueprint.Tabs[i],()=>ShowTab("analysis",null,report));
}
},true);
    private void ScheduleAutomaticBackup()
    {
        // Only local stores are auto-backed up. Each run posts the next check five minutes later,
        // and the chain stops once the store is missing or online.
        if(Store is null||Store.Online is not null)return;
        _backupHandler?.PostDelayed(async()=>
        {
            try
            {
                var enabled=Store.Data.Settings.GetValueOrDefault("autoBackupEnabled","false");
                // The interval is at least one hour, and a value of 0 or a negative value falls
                // back to 1.
                var hours=Math.Max(1d,(double)Numeric(Store.Data.Settings.GetValueOrDefault("autoBackupIntervalHours","24")));
                // A missing or unparsable timestamp leaves DateTime.MinValue, which makes the
                // first backup due at once.
                DateTime lastBackup;DateTime.TryParse(Store.Data.Settings.GetValueOrDefault("lastAutoBackup",""),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out lastBackup);
                // The _backupRunning flag keeps two runs from overlapping across the await. Both
                // "true" and "نعم" enable the backup.
                if(!_backupRunning&&enabled is "true" or "نعم"&&DateTime.UtcNow-lastBackup.ToUniversalTime()>=TimeSpan.FromHours(hours))
                {
                    _backupRunning=true;
                    var folder=System.IO.Path.Combine(Store.DataDirectory,"Backups");System.IO.Directory.CreateDirectory(folder);
                    var path=System.IO.Path.Combine(folder,"AUTO-"+DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)+".rsbackup");
                    // The store is captured so that the backup and timestamp go to the same store
                    // even if Store changes during the await.
                    var backupStore=Store;
                    await Task.Run(()=>backupStore.CreateBackup(path));
                    backupStore.Data.Settings["lastAutoBackup"]=DateTime.UtcNow.ToString("O");backupStore.Save();
                }
            }
            catch(Exception error){Store.Data.Settings["lastAutoBackupError"]=error.Message;Store.Save();}
            finally{_backupRunning=false;ScheduleAutomaticBackup();}
        },300000);
    }
    private void ShowAppUpdate()=>Screen("تحديث التطبيق",()=>
{
if(!IsAdmin)return;
Text("الإصدار الحالي: "+PackageManager!.GetPackageInfo(PackageName!,PackageInfoFlags.MetaData)!.VersionName);
Text("اختر حزمة APK جديدة لهذا البرنامج. تبقى بيانات المدرسة محفوظة عند التحديث بنفس هوية التطبيق والتوقيع.");
ActionButton("اختيار ملف التحديث",()=>
{
    _documentCallback=async uri=>
    {
    try
    {
        var file=System.IO.Path.Combine(CacheDir!.AbsolutePath,"update-"+Guid.NewGuid().ToString("N")+".apk");
        await Task.Run(()=>{using var input=ContentResolver!.OpenInputStream(uri)!;using var output=System.IO.File.Create(file);input.CopyTo(output);});
        // From API 28 the SigningCertificates flag fills SigningInfo, while older versions only
        // fill Signatures. UpdateSignatures reads whichever field matches the same version check,
        // so both calls must use this same flag.
        var flags=OperatingSystem.IsAndroidVersionAtLeast(28)? PackageInfoFlags.SigningCertificates:PackageInfoFlags.Signatures;
        var package=PackageManager!.GetPackageArchiveInfo(file,flags)??throw new InvalidOperationException("الحزمة غير صالحة.");
        var current=PackageManager.GetPackageInfo(PackageName!,flags);
        // Accept only an APK for this same package. A different package name would install beside
        // the app rather than update it.
        if(package.PackageName!=PackageName)throw new InvalidOperationException("الحزمة تخص برنامجًا آخر.");
        // The update must be strictly newer, so an equal or lower version code is refused.
        // LongVersionCode includes the major part on API 28+, so a value of 5 with major 1
        // compares above any plain code below 2^32.
        if(UpdateVersion(package)<=UpdateVersion(current))throw new InvalidOperationException("اختر إصدارًا أحدث من الإصدار الحالي.");
        var next=UpdateSignatures(package);var currentSigners=UpdateSignatures(current);
        // Proceed only if the APK's signer set is non-empty and at least one of its SHA-256
        // certificate hashes equals one of the installed app's signer hashes. FixedTimeEquals
        // compares the digests byte by byte in constant time, and digests of different lengths
        // never match.
        if(next.Length==0||!next.Any(next=>currentSigners.Any(old=>CryptographicOperations.FixedTimeEquals(next,old))))throw new InvalidOperationException("توقيع الحزمة لا يطابق التطبيق الحالي.");
        Confirm("تثبيت الإصدار "+package.VersionName+"؟",()=>
        {
            // The install intent is given the original picked URI, not the cached copy that was
            // checked. The clip data and read flag hand read access for that URI to the installer.
            var intent=new Intent(Intent.ActionView);intent.SetDataAndType(uri,"application/vnd.android.package-archive");intent.AddFlags(ActivityFlags.GrantReadUriPermission);intent.ClipData=ClipData.NewRawUri("تحديث",uri);StartActivity(intent);
        });
    }catch(Exception error){Alert("تعذر التحديث: "+error.Message);}
    };
    var intent=new Intent(Intent.ActionOpenDocument);intent.AddCategory(Intent.CategoryOpenable);intent.SetType("application/vnd.android.package-archive");StartActivityForResult(intent,302);
});
},true);
    /// <summary>
    /// Both values are compared as long, so old VersionCode ints and new LongVersionCode values
    /// share one ordering.
    /// </summary>
    private static long UpdateVersion(PackageInfo package)=>OperatingSystem.IsAndroidVersionAtLeast(28)?package.LongVersionCode:package.VersionCode;
    private static byte[][] UpdateSignatures(PackageInfo package)
    {
        var signers=OperatingSystem.IsAndroidVersionAtLeast(28)? package.SigningInfo?.GetApkContentsSigners():package.Signatures;
        // Each signer certificate is reduced to its SHA-256 digest. A missing SigningInfo or
        // Signatures yields an empty array, which the caller treats as a rejection.
        return signers?.Select(s=>SHA256.HashData(s.ToByteArray())).ToArray()??[];
    }
    private bool HasPreviousLocalSchool()
    {return System.IO.File.Exists(System.IO.Path.Combine(FilesDir!.AbsolutePath,"school",AppIdentity.DatabaseFileName));}
}
