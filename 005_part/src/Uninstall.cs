/*
 * Uninstalls a per-user program in two stages. Run normally, it asks for confirmation, copies its
 * own executable to the temp folder, starts that copy with "--cleanup" and its process id, then
 * exits. The copy waits up to 30 seconds for that process, then deletes the install folder,
 * desktop shortcut, Start menu folder and uninstall registry key, returning 1 on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Uninstall
{
 [STAThread]
 private static int Main(string[] args)
 {
  string installDir=Path.GetFullPath(Path.Combine(
   Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
   "Programs",
   "BraveVioOnline"));
  // Cleanup mode needs exactly two arguments; a non-numeric id returns 1 before anything is
  // deleted.
  if(args.Length==2&&args[0]=="--cleanup")
  {
   int parentPid;
   if(!Int32.TryParse(args[1],out parentPid))
    return 1;
   try
   {
    // If the parent has already exited, this throws ArgumentException, which is ignored so cleanup
    // goes ahead.
    Process.GetProcessById(parentPid).WaitForExit(30000);
   }
   catch(ArgumentException)
   {
   }
   try
   {
    if(Directory.Exists(installDir))
     Directory.Delete(installDir,true);
    string shortcut=Path.Combine(
     Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
     "BraveVio Online.lnk");
    if(File.Exists(shortcut))
     File.Delete(shortcut);
    string startMenu=Path.Combine(
     Environment.GetFolderPath(Environment.SpecialFolder.Programs),
     "BraveVio Online");
    if(Directory.Exists(startMenu))
     Directory.Delete(startMenu,true);
    // Passing false means a missing key raises no exception.
    Registry.CurrentUser.DeleteSubKeyTree(
     @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BraveVioOnline",false);
   }
   catch(Exception ex)
   {
    MessageBox.Show(
     ex.Message+"\nأغلق برنامج Mivabex School Online ثم أعد إزالة التثبيت.",
     "تعذر حذف ملفات البرنامج");
    return 1;
   }
   return 0;
  }

  Application.EnableVisualStyles();
  DialogResult answer=MessageBox.Show(
   "إزالة ملفات برنامج Mivabex School Online من هذا الكمبيوتر؟\n"+
   "تبقى بيانات المدرسة في الخادم وملفات التخزين المؤقت في ملف المستخدم.",
   "إزالة التثبيت",
   MessageBoxButtons.YesNo,
   MessageBoxIcon.Question);
  if(answer!=DialogResult.Yes)
   return 0;
  string tempCopy=Path.Combine(
   Path.GetTempPath(),
   "BraveVio-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");
  // The copy runs from outside the install folder, so that folder can be deleted.
  File.Copy(Application.ExecutablePath,tempCopy);
  ProcessStartInfo startInfo=new ProcessStartInfo(
   tempCopy,
   "--cleanup "+Process.GetCurrentProcess().Id);
  startInfo.UseShellExecute=false;
  startInfo.WorkingDirectory=Path.GetTempPath();
  startInfo.CreateNoWindow=true;
  startInfo.WindowStyle=ProcessWindowStyle.Hidden;
  Process.Start(startInfo);
  return 0;
 }
}
