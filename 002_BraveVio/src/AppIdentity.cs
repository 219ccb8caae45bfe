/*
 * Collects the constants that name the application and its data, and works out the data folder,
 * the running version and the executable path at the moment each one is read.
 */
using System;
using System.IO;
using System.Reflection;

namespace BraveVio;

internal static class AppIdentity
{
    internal const string ProductId = "bravevio-online";
    internal const string ProductName = "برنامج تسيير المدارس الخاصة ومدارس الدعم";
    internal const string ShortName = "BraveVio";
    internal const string DataFolderName = "BraveVioOnline";
    internal const string DatabaseFileName = "bravevio.db";
    internal const string UpdateExtension = ".rsupdate";
    internal const string ExecutableTitle = "برنامج تسيير المدارس الخاصة ومدارس الدعم";

    /// <summary>
    /// The path sits in a Cache subfolder of DataFolderName, under the current user's local
    /// application data folder.
    /// </summary>
    internal static string DefaultDataDirectory =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), DataFolderName, "Cache");

    internal static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 18, 0);

    /// <summary>
    /// All four version components are shown, so the fallback displays as 1.0.18.0.
    /// </summary>
    internal static string DisplayVersion => CurrentVersion.ToString(4);

    /// <summary>
    /// When ProcessPath is null, the path is rebuilt from the base directory and ShortName, e.g.
    /// BraveVio.exe.
    /// </summary>
    internal static string ExecutablePath => Environment.ProcessPath ??
        Path.Combine(AppContext.BaseDirectory, ShortName.Replace(" ", string.Empty) + ".exe");
}
