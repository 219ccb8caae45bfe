// Stand-in, not the real thing: the device side of the Android stand-in. It holds what the Android
// system keeps for a running app (its folders, the dialogs and toasts on screen, the activities it
// was asked to start, print jobs) and runs the main thread's queue, so that a host (stubs/AndroidHost,
// the tests) can start an activity, deliver its lifecycle calls and wait until the app is idle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Android.StandIn;

public static class Device
{
    /// <summary>Folder that holds the app's private files (files/, cache/, shared_prefs/).</summary>
    public static string DataRoot { get; set; } = Path.Combine(Path.GetTempPath(), "android-standin");
    /// <summary>Folder whose files the app reads through its AssetManager.</summary>
    public static string AssetsRoot { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets");
    /// <summary>The app's package (the manifest's package name) and what the package manager reports for it.</summary>
    public static string PackageName { get; set; } = "org.bravevio.management";
    public static Content.PM.PackageInfo InstalledPackage { get; set; } = new() { PackageName = "org.bravevio.management", VersionName = "1.1.0", VersionCode = 1, LongVersionCode = 1 };
    /// <summary>Dialogs on screen, the last one on top.</summary>
    public static List<App.Dialog> Dialogs { get; } = new();
    /// <summary>Toast texts shown since the host last cleared the list.</summary>
    public static List<string> Toasts { get; } = new();
    /// <summary>Activities the app asked the system to start (document pickers, share, camera...).</summary>
    public static List<(Content.Intent Intent, int? RequestCode)> StartedActivities { get; } = new();
    /// <summary>Documents handed to the print framework: job name and the page's HTML.</summary>
    public static List<(string Name, string Html)> PrintJobs { get; } = new();

    /// <summary>Forgets the on-screen state (a new app start).</summary>
    public static void Reset()
    {
        Dialogs.Clear(); Toasts.Clear(); StartedActivities.Clear(); PrintJobs.Clear();
        OS.Looper.MainLooper!.Clear();
    }

    /// <summary>Runs action on the main thread and then its queue until the app is idle.</summary>
    public static void Run(Action action, TimeSpan? timeout = null) => OS.Looper.MainLooper!.Run(action, timeout ?? TimeSpan.FromSeconds(60));
}

/// <summary>The main thread's synchronization context: continuations of the app's awaits come back here.</summary>
internal sealed class MainThreadContext : SynchronizationContext
{
    private readonly OS.Looper _looper;
    internal int Pending;
    internal MainThreadContext(OS.Looper looper) => _looper = looper;
    public override void Post(SendOrPostCallback d, object? state) => _looper.Enqueue(null, () => d(state), 0);
    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Current == this) { d(state); return; }
        using var done = new ManualResetEventSlim();
        _looper.Enqueue(null, () => { try { d(state); } finally { done.Set(); } }, 0);
        done.Wait();
    }
    public override void OperationStarted() => Interlocked.Increment(ref Pending);
    public override void OperationCompleted() { Interlocked.Decrement(ref Pending); _looper.Wake(); }
    public override SynchronizationContext CreateCopy() => this;
}
