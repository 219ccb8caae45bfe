// Stand-in, not the real thing: Android.Net.Uri, Android.Print, Android.Webkit, Android.Provider,
// Android.Database, Android.Runtime and Android.Util, with only the members the client calls.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly System.Uri? _uri;
        private readonly string _text;
        private Uri(string text) { _text = text; System.Uri.TryCreate(text, UriKind.Absolute, out _uri); }
        public static Uri Parse(string uriString) => new(uriString);
        public static Uri FromFile(Java.IO.File file) => new(new System.Uri(file.AbsolutePath).AbsoluteUri);
        public string? Scheme => _uri?.Scheme;
        public string? Authority => _uri?.Authority;
        /// <summary>
        /// A string that is not an absolute URI gives a null Path here, while Android still returns
        /// the path of a relative URI.
        /// </summary>
        public string? Path => _uri is null ? null : System.Uri.UnescapeDataString(_uri.AbsolutePath);
        public string? LastPathSegment => Path is { } path && path.TrimEnd('/').Split('/') is { Length: > 0 } parts && parts[^1].Length > 0 ? parts[^1] : null;
        public override string ToString() => _text;
    }
}

namespace Android.Print
{
    public sealed class PrintAttributes : Java.Lang.Object
    {
        public MediaSize? Size { get; private set; }
        public Resolution? Dpi { get; private set; }
        public Margins? MinMargins { get; private set; }

        public sealed class MediaSize(string id, string label, int widthMils, int heightMils) : Java.Lang.Object
        {
            public string Id { get; } = id;
            public string Label { get; } = label;
            public int WidthMils { get; } = widthMils;
            public int HeightMils { get; } = heightMils;
            public static MediaSize? IsoA3 { get; } = new("ISO_A3", "A3", 11690, 16540);
            public static MediaSize? IsoA4 { get; } = new("ISO_A4", "A4", 8270, 11690);
            public static MediaSize? IsoA5 { get; } = new("ISO_A5", "A5", 5830, 8270);
            public static MediaSize? NaLetter { get; } = new("NA_LETTER", "Letter", 8500, 11000);
        }
        public sealed class Resolution(string id, string label, int horizontalDpi, int verticalDpi) : Java.Lang.Object
        {
            public int HorizontalDpi { get; } = horizontalDpi;
            public int VerticalDpi { get; } = verticalDpi;
        }
        public sealed class Margins(int leftMils, int topMils, int rightMils, int bottomMils) : Java.Lang.Object
        {
            public int LeftMils { get; } = leftMils;
            public int TopMils { get; } = topMils;
            public int RightMils { get; } = rightMils;
            public int BottomMils { get; } = bottomMils;
        }
        public sealed class Builder : Java.Lang.Object
        {
            private readonly PrintAttributes _attributes = new();
            public Builder SetMediaSize(MediaSize? size) { _attributes.Size = size; return this; }
            public Builder SetResolution(Resolution? resolution) { _attributes.Dpi = resolution; return this; }
            public Builder SetMinMargins(Margins? margins) { _attributes.MinMargins = margins; return this; }
            public PrintAttributes Build() => _attributes;
        }
    }

    public class PrintDocumentAdapter : Java.Lang.Object
    {
        internal PrintDocumentAdapter(string html) => Html = html;
        internal string Html { get; }
    }

    public sealed class PrintJob : Java.Lang.Object { }

    /// <summary>Hands the document to the stand-in device's print queue (Device.PrintJobs).</summary>
    public sealed class PrintManager : Java.Lang.Object
    {
        public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes? attributes)
        {
            // Nothing is printed and no dialog is shown: the job name and page HTML are queued,
            // and the attributes are ignored.
            StandIn.Device.PrintJobs.Add((printJobName, documentAdapter.Html));
            return new PrintJob();
        }
    }
}

namespace Android.Webkit
{
    public sealed class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool AllowFileAccess { get; set; } = true;
        public bool AllowContentAccess { get; set; } = true;
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView? view, string? url) { }
    }

    /// <summary>Keeps the loaded page; the page finishes loading on the main thread's next turn.</summary>
    public class WebView : Views.View
    {
        private WebViewClient? _client;
        public WebView(Context? context) : base(context) { }
        public WebSettings Settings { get; } = new();
        public string Html { get; private set; } = "";
        public void SetWebViewClient(WebViewClient client) => _client = client;
        public void LoadDataWithBaseURL(string? baseUrl, string data, string? mimeType, string? encoding, string? historyUrl)
        {
            Html = data;
            new OS.Handler(OS.Looper.MainLooper!).Post(() => _client?.OnPageFinished(this, baseUrl));
        }
        public Print.PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName) => new(Html);
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
    }

    public sealed class MatrixCursor(string[] columnNames) : Java.Lang.Object, ICursor
    {
        public string[] ColumnNames { get; } = columnNames;
        public List<Java.Lang.Object?[]> Rows { get; } = new();
        public int Count => Rows.Count;
        public void AddRow(Java.Lang.Object?[] columnValues) => Rows.Add(columnValues);
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.Util
{
    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 1f;
    }

    public static class Log
    {
        /// <summary>
        /// Writes to standard error, not the device log, and returns 0 where Android returns the
        /// number of bytes written.
        /// </summary>
        public static int Warn(string tag, string msg) { Console.Error.WriteLine($"W/{tag}: {msg}"); return 0; }
    }
}
