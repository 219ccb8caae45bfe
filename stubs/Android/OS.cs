// Stand-in, not the real thing: Android.OS (the main looper and its handlers, Bundle,
// ParcelFileDescriptor), with only the members the client calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Android.OS;

public sealed class Looper : Java.Lang.Object
{
    private readonly object _gate = new();
    private readonly List<(Handler? Owner, Action Action, long Due)> _queue = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StandIn.MainThreadContext _context;
    private Looper() => _context = new StandIn.MainThreadContext(this);
    public static Looper? MainLooper { get; } = new();

    internal void Enqueue(Handler? owner, Action action, long delayMillis)
    {
        lock (_gate) { _queue.Add((owner, action, _clock.ElapsedMilliseconds + Math.Max(0, delayMillis))); Monitor.PulseAll(_gate); }
    }
    internal void Remove(Handler owner) { lock (_gate) _queue.RemoveAll(item => item.Owner == owner); }
    internal void Wake() { lock (_gate) Monitor.PulseAll(_gate); }
    internal void Clear() { lock (_gate) _queue.Clear(); _context.Pending = 0; }
    internal bool IsCurrent => SynchronizationContext.Current == _context;

    /// <summary>Runs action as the main thread, then every queued message that is due, until no message
    /// is due and no async operation of the app is still running. Returns false on timeout.</summary>
    internal bool Run(Action action, TimeSpan timeout)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_context);
        try
        {
            action();
            var end = _clock.ElapsedMilliseconds + (long)timeout.TotalMilliseconds;
            while (true)
            {
                Action? next = null;
                lock (_gate)
                {
                    var now = _clock.ElapsedMilliseconds;
                    // The first due message in posting order runs, not the earliest due as Android
                    // orders them.
                    var index = _queue.FindIndex(item => item.Due <= now);
                    if (index >= 0) { next = _queue[index].Action; _queue.RemoveAt(index); }
                    else if (Volatile.Read(ref _context.Pending) <= 0) return true;
                    else if (now >= end) return false;
                    else Monitor.Wait(_gate, 20);
                }
                next?.Invoke();
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }
}

public class Handler : Java.Lang.Object
{
    private readonly Looper _looper;
    public Handler(Looper looper) => _looper = looper;
    public bool Post(Action action) { _looper.Enqueue(this, action, 0); return true; }
    public bool PostDelayed(Action action, long delayMillis) { _looper.Enqueue(this, action, delayMillis); return true; }
    /// <summary>
    /// The token is ignored and every message of this handler is removed, as Android does only for
    /// a null token.
    /// </summary>
    public void RemoveCallbacksAndMessages(Java.Lang.Object? token) => _looper.Remove(this);
}

public sealed class Bundle : Java.Lang.Object
{
    private readonly Dictionary<string, object?> _values = new();
    public Java.Lang.Object? Get(string key) => _values.TryGetValue(key, out var value) ? value as Java.Lang.Object : null;
    public void Put(string key, object? value) => _values[key] = value;
}

public enum ParcelFileMode { ReadOnly = 0x10000000, WriteOnly = 0x20000000, ReadWrite = 0x30000000, Create = 0x08000000, Truncate = 0x04000000, Append = 0x02000000 }

public sealed class ParcelFileDescriptor : Java.Lang.Object
{
    public string Path { get; }
    public ParcelFileMode Mode { get; }
    private ParcelFileDescriptor(string path, ParcelFileMode mode) { Path = path; Mode = mode; }
    public static ParcelFileDescriptor Open(Java.IO.File file, ParcelFileMode mode)
    {
        // Unlike Android, the file is neither opened nor created, even with Create; only the path
        // and mode are kept.
        if ((mode & ParcelFileMode.Create) == 0 && !File.Exists(file.AbsolutePath)) throw new FileNotFoundException(file.AbsolutePath);
        return new ParcelFileDescriptor(file.AbsolutePath, mode);
    }
    /// <summary>"r", "w", "wt", "wa", "rw", "rwt" as Android parses them.</summary>
    public static ParcelFileMode ParseMode(string mode) => mode switch
    {
        "r" => ParcelFileMode.ReadOnly,
        "w" or "wt" => ParcelFileMode.WriteOnly | ParcelFileMode.Create | ParcelFileMode.Truncate,
        "wa" => ParcelFileMode.WriteOnly | ParcelFileMode.Create | ParcelFileMode.Append,
        "rw" => ParcelFileMode.ReadWrite | ParcelFileMode.Create,
        "rwt" => ParcelFileMode.ReadWrite | ParcelFileMode.Create | ParcelFileMode.Truncate,
        _ => throw new ArgumentException("Bad mode: " + mode),
    };
}
