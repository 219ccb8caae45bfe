/*
 * Runs the built setup and uninstall executables under mono and checks the files, shortcut text
 * and registry folders they leave behind. Each test gets a fresh temporary folder that serves as
 * both HOME and working directory. Run starts a process with that environment and returns its exit
 * code, process id and combined output. Install compiles a small harness with mcs, which calls
 * Setup's non-public static Install method by reflection, so the install work runs without the
 * window. The cleanup test passes that harness's process id to the uninstaller.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace BraveVio.Tests;

// Runs the built net48 Setup.exe and Uninstall.exe with mono (Debian's mono-devel), each test with its own
// temporary HOME (install folder, desktop, Mono's registry) and working directory (where Mono puts the
// start-menu folder, as SpecialFolder.Programs is "" there).
public class InstallerTests : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder, one parent per recursive call, until a folder holds
    /// the solution file.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Uses the test assembly's own build configuration so the paths point at the matching setup
    /// and uninstall builds.
    /// </summary>
    static readonly string Config = typeof(InstallerTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
    static readonly string SetupExe = Path.Combine(Root, "001_part", "bin", Config, "net48", "Setup.exe");
    static readonly string UninstallExe = Path.Combine(Root, "005_part", "bin", Config, "net48", "Uninstall.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("bravevio-setup-").FullName;
    string Home => Path.Combine(temp, "home");
    string Cwd => Path.Combine(temp, "cwd");
    string InstallDir => Path.Combine(Home, ".local", "share", "Programs", "BraveVioOnline");
    string DesktopLink => Path.Combine(Home, "Desktop", "BraveVio Online.lnk");
    string MenuFolder => Path.Combine(Cwd, "BraveVio Online");
    /// <summary>
    /// Mono keeps the registry as folders under HOME, so the uninstall key is checked as a folder
    /// holding values.xml.
    /// </summary>
    string KeyDir => Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "bravevioonline");

    public InstallerTests()
    {
        // Creates both folders up front: the desktop link is checked inside the first and the menu
        // folder inside the second.
        Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        Directory.CreateDirectory(Cwd);
    }

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// TrimEnd('/') stops a trailing slash in BaseDirectory from making GetDirectoryName return the
    /// same folder again.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "BraveVio.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    (int Code, int Pid, string Error) Run(string file, params string[] args)
    {
        // Both streams are redirected so that a failing child's messages end up in the assertion
        // text.
        var start = new ProcessStartInfo(file) { WorkingDirectory = Cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // HOME is replaced and the XDG variables removed so that mono resolves user folders under
        // this test's home.
        start.Environment["HOME"] = Home;
        start.Environment.Remove("XDG_DATA_HOME");
        start.Environment.Remove("XDG_CONFIG_HOME");
        using var process = Process.Start(start)!;
        // Reads both streams asynchronously before waiting, so a full pipe on either cannot block
        // the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Fails the test if the child runs past 60 seconds.
        Assert.True(process.WaitForExit(60000), file + " did not exit");
        return (process.ExitCode, process.Id, output.Result + error.Result);
    }

    // Setup's Install(desktopShortcut: true), the install button's work, called by a small mono harness.
    int Install()
    {
        var harness = Path.Combine(temp, "Harness.cs");
        // The harness takes the setup path as its only argument and invokes Install(true) on the
        // Setup type.
        File.WriteAllText(harness, "class Harness { static void Main(string[] a) { System.Reflection.Assembly.LoadFrom(a[0]).GetType(\"Setup\")" +
            ".GetMethod(\"Install\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { true }); } }");
        // Compiles the harness next to its source; a non-zero exit fails with the compiler output.
        var compile = Run("mcs", "-out:" + Path.ChangeExtension(harness, ".exe"), harness);
        Assert.True(compile.Code == 0, compile.Error);
        var install = Run("mono", Path.ChangeExtension(harness, ".exe"), SetupExe);
        Assert.True(install.Code == 0, install.Error);
        // Returns the harness's process id; by now that process has exited.
        return install.Pid;
    }

    [Fact]
    public void VerifyPayloadExitsZero() => Assert.Equal(0, Run("mono", SetupExe, "--verify-payload").Code);

    [Fact]
    public void VerifyPayloadExitsOneWhenTheHashDoesNotMatch()
    {
        // The expected hash is read from the build's intermediate folder and must appear as text
        // inside the executable.
        var hash = File.ReadAllText(Path.Combine(Root, "001_part", "obj", Config, "net48", "payload", "payload.sha256")).Trim();
        // Latin1 maps each byte to one char and back, so replacing text in the string and encoding
        // it again changes only the hash bytes.
        var bytes = Encoding.Latin1.GetString(File.ReadAllBytes(SetupExe));
        Assert.Contains(hash, bytes);
        var copy = Path.Combine(temp, "Setup.exe");
        // The replacement has the same length as the hash, so nothing else in the file shifts.
        File.WriteAllBytes(copy, Encoding.Latin1.GetBytes(bytes.Replace(hash, new string('0', 64))));
        Assert.Equal(1, Run("mono", copy, "--verify-payload").Code);
    }

    [Fact]
    public void InstallLeavesProgramShortcutsAndUninstallKey()
    {
        Install();
        Assert.True(File.Exists(Path.Combine(InstallDir, "BraveVio.exe")));
        Assert.True(File.Exists(Path.Combine(InstallDir, "Uninstall.exe")));
        // Shortcuts are checked as text holding a TargetPath line that points at the installed
        // program.
        Assert.Contains("TargetPath=" + Path.Combine(InstallDir, "BraveVio.exe"), File.ReadAllText(DesktopLink));
        Assert.Contains("TargetPath=" + Path.Combine(InstallDir, "BraveVio.exe"), File.ReadAllText(Path.Combine(MenuFolder, "BraveVio Online.lnk")));
        // Maps each value element's name to its text; a duplicate name would make ToDictionary
        // throw.
        var values = XDocument.Load(Path.Combine(KeyDir, "values.xml")).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal("BraveVio Online", values["DisplayName"]);
        Assert.Equal("1.1.0", values["DisplayVersion"]);
        Assert.Equal(InstallDir, values["InstallLocation"]);
        Assert.Equal("\"" + Path.Combine(InstallDir, "Uninstall.exe") + "\"", values["UninstallString"]);
    }

    [Fact]
    public void CleanupRemovesFolderShortcutsAndKey()
    {
        // The harness has exited, like the uninstaller that starts the cleanup copy.
        var pid = Install();
        // Runs the installed uninstaller's cleanup with the exited harness's id, after which every
        // installed trace must be gone.
        Assert.Equal(0, Run("mono", Path.Combine(InstallDir, "Uninstall.exe"), "--cleanup", pid.ToString()).Code);
        Assert.False(Directory.Exists(InstallDir));
        Assert.False(File.Exists(DesktopLink));
        Assert.False(Directory.Exists(MenuFolder));
        Assert.False(Directory.Exists(KeyDir));
    }

    [Fact]
    public void CleanupWithoutAProcessIdExitsOne() => Assert.Equal(1, Run("mono", UninstallExe, "--cleanup", "abc").Code);
}
