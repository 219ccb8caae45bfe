// Stand-in, not the real thing: Android.Content (Context and its folders, Intent, preferences kept
// in a JSON file, ContentResolver over file: URIs, ContentProvider), Android.Content.PM and
// Android.Content.Res, with only the members the client calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, GrantWriteUriPermission = 2, NewTask = 0x10000000 }

    public class Context : Java.Lang.Object
    {
        public const string PrintService = "print";
        private static string Folder(string name) { var path = System.IO.Path.Combine(StandIn.Device.DataRoot, name); Directory.CreateDirectory(path); return path; }
        public virtual Java.IO.File? FilesDir => new(Folder("files"));
        public virtual Java.IO.File? CacheDir => new(Folder("cache"));
        public virtual Res.AssetManager? Assets => new();
        public virtual Res.Resources? Resources => Res.Resources.System;
        public virtual PM.PackageManager? PackageManager => new();
        public virtual string? PackageName => StandIn.Device.PackageName;
        public virtual ContentResolver? ContentResolver => new();
        /// <summary>
        /// This stub knows only the print service, and any other name gives null. Android returns
        /// its system services for their names.
        /// </summary>
        public virtual Java.Lang.Object? GetSystemService(string name) => name == PrintService ? new Print.PrintManager() : null;
        /// <summary>
        /// This stub only records the intent and launches nothing.
        /// </summary>
        public virtual void StartActivity(Intent intent) => StandIn.Device.StartedActivities.Add((intent, null));
        public virtual ISharedPreferences? GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(System.IO.Path.Combine(Folder("shared_prefs"), name + ".json"));
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public Intent() { }
        public Intent(string? action) => Action = action;
        public string? Action { get; set; }
        public string? Type { get; private set; }
        public Net.Uri? Data { get; set; }
        public ClipData? ClipData { get; set; }
        public ActivityFlags Flags { get; private set; }
        public List<string> Categories { get; } = new();
        /// <summary>
        /// This stub always has a bundle, even with no extras. Android's getExtras returns null
        /// when the intent has none.
        /// </summary>
        public OS.Bundle? Extras { get; } = new();
        public Dictionary<string, object?> ExtraValues { get; } = new();
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetType(string? type) { Type = type; return this; }
        public Intent SetDataAndType(Net.Uri? data, string? type) { Data = data; Type = type; return this; }
        public Intent PutExtra(string name, string? value) { ExtraValues[name] = value; Extras!.Put(name, value is null ? null : (Java.Lang.Object)value); return this; }
        public Intent PutExtra(string name, Java.Lang.Object? value) { ExtraValues[name] = value; Extras!.Put(name, value); return this; }
        public Intent PutExtra(string name, Intent? value) { ExtraValues[name] = value; Extras!.Put(name, value); return this; }
        public static Intent CreateChooser(Intent target, string? title) => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        /// <summary>No other app is installed on the stand-in device, so nothing resolves.</summary>
        public ComponentName? ResolveActivity(PM.PackageManager packageManager) => null;
        /// <summary>
        /// A missing extra gives "" here and a non-string extra gives its ToString. Android's
        /// getStringExtra returns null in both cases.
        /// </summary>
        public string GetStringExtra(string name) => ExtraValues.TryGetValue(name, out var value) ? value?.ToString() ?? "" : "";
    }

    public sealed class ComponentName : Java.Lang.Object { }

    public sealed class ClipData : Java.Lang.Object
    {
        public Net.Uri Uri { get; }
        private ClipData(Net.Uri uri) => Uri = uri;
        /// <summary>
        /// This stub drops the label; Android keeps it in the clip's description.
        /// </summary>
        public static ClipData NewRawUri(string? label, Net.Uri uri) => new(uri);
    }

    public interface ISharedPreferences
    {
        string? GetString(string key, string? defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor? Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor? PutString(string key, string? value);
        ISharedPreferencesEditor? PutBoolean(string key, bool value);
        void Apply();
        bool Commit();
    }

    /// <summary>Preferences of one name, kept as a JSON object in shared_prefs/NAME.json.</summary>
    internal sealed class SharedPreferences(string file) : Java.Lang.Object, ISharedPreferences
    {
        private Dictionary<string, JsonElement> Read() => File.Exists(_file) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_file)) ?? new() : new();
        /// <summary>
        /// A stored value of another type gives the default here. Android's getString throws
        /// ClassCastException for it.
        /// </summary>
        public string? GetString(string key, string? defValue) => Read().TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : defValue;
        public bool GetBoolean(string key, bool defValue) => Read().TryGetValue(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : defValue;
        public ISharedPreferencesEditor Edit() => new Editor(this);

        private sealed class Editor(SharedPreferences owner) : Java.Lang.Object, ISharedPreferencesEditor
        {
            private readonly Dictionary<string, object?> _changes = new();
            public ISharedPreferencesEditor PutString(string key, string? value) { _changes[key] = value; return this; }
            public ISharedPreferencesEditor PutBoolean(string key, bool value) { _changes[key] = value; return this; }
            public void Apply() => Commit();
            public bool Commit()
            {
                var values = new Dictionary<string, object?>();
                foreach (var pair in owner.Read()) values[pair.Key] = pair.Value;
                foreach (var pair in _changes) values[pair.Key] = pair.Value;
                File.WriteAllText(owner._file, JsonSerializer.Serialize(values));
                return true;
            }
        }
        private readonly string _file = file;
    }

    /// <summary>Opens file: URIs (the stand-in device's document picker hands out files).</summary>
    public sealed class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// This stub opens only file: URIs, and any other scheme, content: included, throws
        /// FileNotFoundException. Android's resolver also opens content: URIs through their
        /// provider.
        /// </summary>
        private static string PathOf(Net.Uri uri) => uri.Scheme == "file" ? uri.Path! : throw new FileNotFoundException("No provider for " + uri);
        public Stream? OpenInputStream(Net.Uri uri) => File.OpenRead(PathOf(uri));
        public Stream? OpenOutputStream(Net.Uri uri, string mode)
        {
            var path = PathOf(uri);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            return mode.Contains('a') ? new FileStream(path, FileMode.Append) : new FileStream(path, mode.Contains('t') ? FileMode.Create : FileMode.OpenOrCreate);
        }
    }

    public sealed class ContentValues : Java.Lang.Object { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentProviderAttribute(string[] authorities) : Attribute
    {
        public string[] Authorities { get; } = authorities;
        public bool Exported { get; set; }
        public bool GrantUriPermissions { get; set; }
    }

    public abstract class ContentProvider : Java.Lang.Object
    {
        protected ContentProvider() { }
        protected ContentProvider(IntPtr javaReference, Runtime.JniHandleOwnership transfer) { }
        public Context? Context { get; } = new();
        public abstract bool OnCreate();
        public virtual OS.ParcelFileDescriptor? OpenFile(Net.Uri uri, string mode) => throw new FileNotFoundException(uri.ToString());
        public abstract string? GetType(Net.Uri uri);
        public abstract Database.ICursor? Query(Net.Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder);
        public abstract Net.Uri? Insert(Net.Uri uri, ContentValues? values);
        public abstract int Delete(Net.Uri uri, string? selection, string[]? selectionArgs);
        public abstract int Update(Net.Uri uri, ContentValues? values, string? selection, string[]? selectionArgs);
    }

    public sealed class DialogClickEventArgs(int which) : EventArgs
    {
        public int Which { get; } = which;
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    [Flags]
    public enum PackageInfoFlags { MetaData = 0x80, Signatures = 0x40, SigningCertificates = 0x8000000 }

    public sealed class PackageManager : Java.Lang.Object
    {
        public sealed class NameNotFoundException(string? message) : Exception(message) { }
        /// <summary>Only the app itself is installed on the stand-in device.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            packageName == StandIn.Device.PackageName ? StandIn.Device.InstalledPackage : throw new NameNotFoundException(packageName);
        /// <summary>The stand-in cannot read an APK's binary manifest, so no archive parses.</summary>
        public PackageInfo? GetPackageArchiveInfo(string archiveFilePath, PackageInfoFlags flags) => null;
    }

    public sealed class PackageInfo : Java.Lang.Object
    {
        public string? PackageName { get; set; }
        public string? VersionName { get; set; }
        public int VersionCode { get; set; }
        public long LongVersionCode { get; set; }
        public IList<Signature>? Signatures { get; set; } = new List<Signature>();
        public SigningInfo? SigningInfo { get; set; } = new();
    }

    public sealed class SigningInfo : Java.Lang.Object
    {
        public Signature[] Signers { get; set; } = [];
        public Signature[]? GetApkContentsSigners() => Signers;
    }

    public sealed class Signature(byte[] bytes) : Java.Lang.Object
    {
        public byte[] ToByteArray() => (byte[])bytes.Clone();
    }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        internal static Resources System { get; } = new();
        public Configuration? Configuration { get; } = new();
        public Util.DisplayMetrics? DisplayMetrics { get; } = new();
    }

    public sealed class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// A fixed width in this stub; Android reports the device's own smallest width.
        /// </summary>
        public int SmallestScreenWidthDp { get; set; } = 360;
    }

    /// <summary>Reads the files of Device.AssetsRoot.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => File.OpenRead(System.IO.Path.Combine(StandIn.Device.AssetsRoot, fileName));
    }
}
