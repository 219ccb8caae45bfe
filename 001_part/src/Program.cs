/*
 * Installs a per-user Windows application from a zip embedded in this executable, either through a
 * small right-to-left dialog or, with the single argument --verify-payload, by only checking the
 * embedded archive's SHA-256 hash and returning 0 or 1. Install checks the hash, extracts into a
 * uniquely named staging folder beside the install folder, and swaps it in with directory moves,
 * parking any previous install in a rollback folder. It then writes Start menu and optional
 * desktop shortcuts and a per-user uninstall registry entry. DeleteChecked removes leftover
 * staging or rollback folders only when their paths carry the expected prefix.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

static class Setup {
  static readonly string ProgramsRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs");
  static readonly string InstallFolder=Path.Combine(ProgramsRoot,"BraveVioOnline");
  static readonly string MenuFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"BraveVio Online");

  [STAThread]
  static int Main(string[] args) {
    // Any exception, including a missing resource, maps to exit code 1, so callers only see pass
    // or fail.
    if(args.Length==1 && args[0]=="--verify-payload") {
      try { ValidatePayload(); return 0; } catch { return 1; }
    }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    var form=new Form(){Text="تثبيت BraveVio Online 1.1.0",Width=660,Height=370,StartPosition=FormStartPosition.CenterScreen,
      FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,RightToLeft=RightToLeft.Yes,RightToLeftLayout=true,Font=new Font("Segoe UI",11)};
    var title=new Label(){Text="نسخة الكمبيوتر المتصلة بخادم المدرسة",Left=20,Top=24,Width=590,Height=35,Font=new Font("Segoe UI",16,FontStyle.Bold)};
    var info=new Label(){Text="يتصل البرنامج بـ https://api.school-portal.example\nالحساب والصلاحيات والبيانات مشتركة مع الهاتف والتابلت.\nيتطلب Windows 10/11 بنواة 64 بت واتصال الإنترنت.",Left=20,Top=78,Width=590,Height=80};
    var location=new Label(){Text=InstallFolder,Left=20,Top=164,Width=590,Height=50,RightToLeft=RightToLeft.No};
    var shortcut=new CheckBox(){Text="إنشاء اختصار على سطح المكتب",Checked=true,Left=20,Top=222,Width=590,Height=30};
    var install=new Button(){Text="تثبيت البرنامج",Left=20,Top=266,Width=185,Height=42};
    install.Click+=delegate {
      // Disabling the button blocks a second concurrent install; it is re-enabled only on failure,
      // because success closes the form.
      install.Enabled=false;
      try{
        Install(shortcut.Checked);
        MessageBox.Show(form,"اكتمل التثبيت. افتح BraveVio Online من سطح المكتب أو قائمة ابدأ وسجّل الدخول بحساب المدرسة.","تم التثبيت",MessageBoxButtons.OK,MessageBoxIcon.Information);
        form.Close();
      }catch(Exception ex){MessageBox.Show(form,ex.GetBaseException().Message,"لم يتم التثبيت",MessageBoxButtons.OK,MessageBoxIcon.Error);install.Enabled=true;}
    };
    form.Controls.AddRange(new Control[]{title,info,location,shortcut,install});
    Application.Run(form); return 0;
  }

  static void ValidatePayload() {
    using(var payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
    using(var sha=SHA256.Create()) {
      if(payload==null) throw new InvalidDataException("حزمة البرنامج غير موجودة.");
      // The hash becomes uppercase hex without dashes, e.g. bytes 0xAB,0x01 give "AB01"; the
      // stored value is trimmed and compared case-insensitively, so a trailing newline or
      // lowercase hex still matches.
      var actual=BitConverter.ToString(sha.ComputeHash(payload)).Replace("-","");
      using(var reader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.sha256")))
        if(!string.Equals(actual,reader.ReadToEnd().Trim(),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("فشل فحص سلامة حزمة التثبيت.");
    }
  }

  static void Install(bool desktopShortcut) {
    if(!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("هذه الحزمة تتطلب Windows بنواة 64 بت.");
    // Staging and rollback folders are siblings of InstallFolder under ProgramsRoot, which keeps
    // the later Directory.Move calls on one volume.
    ValidatePayload(); Directory.CreateDirectory(ProgramsRoot);
    var staging=Path.Combine(ProgramsRoot,"BraveVioOnline.staging-"+Guid.NewGuid().ToString("N"));
    // Only a path is reserved here; the folder appears only if an existing install is moved into
    // it.
    var rollback=Path.Combine(ProgramsRoot,"BraveVioOnline.rollback-"+Guid.NewGuid().ToString("N"));
    try{
      Directory.CreateDirectory(staging);
      using(var payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
      using(var archive=new ZipArchive(payload,ZipArchiveMode.Read))
        foreach(var entry in archive.Entries) {
          // GetFullPath resolves ".." segments, so an entry such as "../x.dll" lands outside
          // staging and fails the next check. The separator suffix also stops a sibling whose name
          // merely starts with the staging name.
          var target=Path.GetFullPath(Path.Combine(staging,entry.FullName));
          if(!target.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("مسار ملف غير صالح في الحزمة.");
          // Entries with an empty Name are directory entries (FullName ends in '/'), so they get a
          // folder and no file.
          if(entry.Name.Length==0) { Directory.CreateDirectory(target); continue; }
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          using(var input=entry.Open()) using(var output=File.Create(target)) input.CopyTo(output);
        }
      // Required files are checked before the existing install is touched, so an incomplete
      // archive leaves it intact.
      if(!File.Exists(Path.Combine(staging,"BraveVio.exe")) || !File.Exists(Path.Combine(staging,"Uninstall.exe"))) throw new InvalidDataException("حزمة التثبيت ناقصة.");
      if(Directory.Exists(InstallFolder)) {
        var installedExe=Path.Combine(InstallFolder,"BraveVio.exe");
        // Opening the installed exe with FileShare.None throws while it is in use, aborting before
        // the old folder is moved.
        if(File.Exists(installedExe)) using(var locked=new FileStream(installedExe,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) { }
        Directory.Move(InstallFolder,rollback);
      }
      // If moving staging into place fails, the previous install is moved back from rollback
      // before the exception is rethrown.
      try { Directory.Move(staging,InstallFolder); }
      catch { if(Directory.Exists(rollback) && !Directory.Exists(InstallFolder)) Directory.Move(rollback,InstallFolder); throw; }
      Directory.CreateDirectory(MenuFolder);
      CreateShortcut(Path.Combine(MenuFolder,"BraveVio Online.lnk"));
      if(desktopShortcut) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"BraveVio Online.lnk"));
      using(var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BraveVioOnline")) {
        key.SetValue("DisplayName","BraveVio Online"); key.SetValue("DisplayVersion","1.1.0"); key.SetValue("Publisher","BraveVio");
        key.SetValue("InstallLocation",InstallFolder); key.SetValue("UninstallString","\""+Path.Combine(InstallFolder,"Uninstall.exe")+"\"");
        key.SetValue("DisplayIcon",Path.Combine(InstallFolder,"BraveVio.exe")); key.SetValue("NoModify",1); key.SetValue("NoRepair",1);
      }
      // The old install is deleted only after shortcuts and registry writes succeed; if those
      // throw, the rollback folder stays, since the finally block cleans only staging.
      if(Directory.Exists(rollback)) DeleteChecked(rollback);
    } finally { if(Directory.Exists(staging)) DeleteChecked(staging); }
  }

  static void DeleteChecked(string folder) {
    // The path is resolved first so relative or dotted forms are judged by where they really
    // point.
    var full=Path.GetFullPath(folder);
    // Only folders starting with "BraveVioOnline." under ProgramsRoot pass, which covers staging
    // and rollback but never InstallFolder itself.
    if(!full.StartsWith(ProgramsRoot+Path.DirectorySeparatorChar+"BraveVioOnline.",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("مسار تنظيف غير مسموح.");
    Directory.Delete(full,true);
  }

  static void CreateShortcut(string path) {
    // Mono has no COM (GetTypeFromProgID throws NotImplementedException); the class with that ProgId in this assembly stands in.
    Type type; try { type=Type.GetTypeFromProgID("WScript.Shell"); }
    catch(NotImplementedException) { type=Array.Find(typeof(Setup).Assembly.GetTypes(),t=>((ProgIdAttribute)Attribute.GetCustomAttribute(t,typeof(ProgIdAttribute)))?.Value=="WScript.Shell"); }
    // Late binding through dynamic lets the shortcut object be used without a compiled interop
    // type.
    dynamic shell=Activator.CreateInstance(type);
    dynamic link=shell.CreateShortcut(path);
    // Shortcuts target InstallFolder, so they are only valid once the staging folder has been
    // moved there.
    link.TargetPath=Path.Combine(InstallFolder,"BraveVio.exe"); link.WorkingDirectory=InstallFolder;
    link.Description="BraveVio Online — school-portal.example";
    link.IconLocation=Path.Combine(InstallFolder,"BraveVio.exe");
    link.Save();
  }
}
