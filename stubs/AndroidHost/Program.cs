// Stand-in, not the real thing: the Android system's part for the client, on a console. Runs
// MainActivity on the stand-in device and reads one line of input at a time from standard input
// (tap <text> | type <n> <text> | pick <n> <item> | back | file <path>); "quit" or end of input closes the app.
// The app's private files live under --data <folder> (by default a folder in the user's local data).
using AndroidHost;

var dataRoot = args.SkipWhile(arg => arg != "--data").Skip(1).FirstOrDefault()
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveVio", "android-host");
Console.OutputEncoding = System.Text.Encoding.UTF8;
var session = new HostSession(dataRoot);
void Guard(Action action)
{
    try { action(); }
    catch (Exception exception) { Console.WriteLine("!! توقف التطبيق: " + exception); }
}
Guard(session.Start);
while (true)
{
    Console.WriteLine(new string('─', 60));
    Console.Write(session.Render());
    if (session.Activity.IsFinishing) break;
    Console.Write("> ");
    var line = Console.ReadLine();
    if (line is null || line.Trim() == "quit") break;
    Guard(() => { if (session.Execute(line) is { } message) Console.WriteLine(message); });
}
Guard(session.Stop);
