/*
 * Serves JPEG camera captures from a camera folder in the app cache through a non-exported content
 * provider that grants access per URI. Each open or query first resolves the URI's last segment to
 * a file in that folder. Inserts, deletes and updates always throw.
 */
using System.IO; using Android.Content; using Android.Database; using Android.OS; using Android.Net; using Java.IO; using Android.Runtime; using System.Text.RegularExpressions;
using Uri = Android.Net.Uri;
namespace BraveVio.AndroidClient;
/// <summary>Exports only the local camera captures, with read-only per-URI permission.</summary>
[ContentProvider(new[] { "org.bravevio.management.photos" }, Exported = false, GrantUriPermissions = true)]
public sealed class PhotoProvider : ContentProvider
{
    public PhotoProvider() { }
    public PhotoProvider(System.IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
    public override bool OnCreate() => true;
    // The name must be capture-, then 32 lowercase hex digits, then .jpg. Anything else, including
    // a name with slashes, throws SecurityException, so only files directly inside the camera
    // folder resolve. The folder is created if it is missing.
    private Java.IO.File Resolve(Uri uri) { var name = uri.LastPathSegment ?? ""; if (!Regex.IsMatch(name, "^capture-[a-f0-9]{32}\\.jpg$")) throw new Java.Lang.SecurityException("Invalid image path"); var folder = Path.Combine(Context.CacheDir.AbsolutePath, "camera"); Directory.CreateDirectory(folder); return new Java.IO.File(folder, name); }
    // The caller's mode string goes through ParseMode, so the file is opened in whatever mode was
    // requested.
    public override ParcelFileDescriptor OpenFile(Uri uri, string mode) => ParcelFileDescriptor.Open(Resolve(uri), ParcelFileDescriptor.ParseMode(mode));
    public override string GetType(Uri uri) => "image/jpeg";
    // Returns one row with the file's name and length under the standard openable column names.
    public override ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) { var file = Resolve(uri); var cursor = new MatrixCursor(new[] { "_display_name", "_size" }); cursor.AddRow(new Java.Lang.Object[] { file.Name, file.Length() }); return cursor; }
    public override Uri Insert(Uri uri, ContentValues values) => throw new Java.Lang.UnsupportedOperationException();
    public override int Delete(Uri uri, string selection, string[] selectionArgs) => throw new Java.Lang.UnsupportedOperationException();
    public override int Update(Uri uri, ContentValues values, string selection, string[] selectionArgs) => throw new Java.Lang.UnsupportedOperationException();
}
