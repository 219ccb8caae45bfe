// Stand-in, not the real thing: the Windows shell's shortcut object ("WScript.Shell"), which Setup
// creates by ProgId. Mono has no COM, so off Windows this file is compiled into Setup and
// Setup.CreateShortcut falls back to the class with that ProgId. It has only the members Setup uses;
// Save writes a small text file with the values at the shortcut's path instead of a .lnk.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
class WScriptShell {
  public object CreateShortcut(string path) { return new WScriptShortcut(path); }
}

class WScriptShortcut {
  readonly string path;
  public WScriptShortcut(string path) { this.path=path; }
  public string TargetPath { get; set; }
  public string WorkingDirectory { get; set; }
  public string Description { get; set; }
  public string IconLocation { get; set; }
  public void Save() {
    File.WriteAllLines(path,new[]{"TargetPath="+TargetPath,"WorkingDirectory="+WorkingDirectory,"Description="+Description,"IconLocation="+IconLocation});
  }
}
