/*
 * Exports, prints and shares module records, passes file picking through one pending document
 * callback, and draws Code 39 barcodes for badges. ExportRecords builds CSV and hands a writer to
 * CreateDocument, while PrintRecords and ShowBadge build right-to-left HTML that PrintHtml loads
 * into a WebView before it opens the system print dialog. CreateDocument, ReadTextDocument and
 * PickDocument each store a callback in _documentCallback and start a picker. OnActivityResult
 * then clears or runs that callback, which first checks through VerifyDocumentSession that the
 * store and user are still the ones captured at launch. TryMobileNumber turns Arabic-Indic digits
 * into parseable numbers for the print and payment settings.
 */
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BraveVio.AndroidClient;

public partial class MainActivity
{
    /// <summary>
    /// Only an admin or a holder of "extra:export" may export. The header holds field labels and
    /// each record adds one line, with password and permissionTree left out. A key such as
    /// "students:archive" gives the name "students-archive-" plus today's yyyyMMdd and ".csv". The
    /// audit is queued inside the writer, so it happens only after the user picks a location and
    /// the bytes are written.
    /// </summary>
    internal void ExportRecords(string title, ModuleDefinition definition, IEnumerable<DataRecord> source)
    {
        if (!IsAdmin && !Can("extra:export")) { Alert("لا تملك صلاحية التصدير."); return; }
        // The source is materialized once, so the rows written and the count sent to the audit
        // come from the same enumeration.
        var rows = source.ToList();
        var fields = definition.Fields.Where(f => f.Key is not ("password" or "permissionTree")).ToList();
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(',', fields.Select(f => QuoteCsv(f.Label))));
        foreach (var row in rows) csv.AppendLine(string.Join(',', fields.Select(f => QuoteCsv(row[f.Key]))));
        CreateDocument("text/csv", definition.Key.Replace(':', '-') + "-" + DateTime.Today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".csv", stream =>
        {
            // The UTF-8 byte order mark goes first so readers detect the encoding of the Arabic
            // text. ReadTextDocument also strips it again on import.
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
            stream.Write(bytes);
            QueueAudit("تصدير", definition.Key, rows.Count.ToString());
        });
    }

    /// <summary>
    /// Photo is excluded as well as the secret fields. Receipt mode is chosen when the module key
    /// contains "payment" or the title contains "وصل". It prints a two-column label/value table
    /// with one row per non-empty field. Every other case prints a grid with one column per field.
    /// </summary>
    internal void PrintRecords(string title, ModuleDefinition definition, IEnumerable<DataRecord> source)
    {
        var fields = definition.Fields
            .Where(f => f.Key is not ("password" or "permissionTree") && f.Key != "photo")
            .ToList();
        // Every setting and record value passes through HTML encoding before it is appended, so
        // stored text cannot inject markup.
        static string E(string value) => WebUtility.HtmlEncode(value);
        var rows = source.ToList();
        bool receipt = definition.Key.Contains("payment") || title.Contains("وصل");
        var html = new StringBuilder("<!doctype html><html lang='ar' dir='rtl'><meta charset='utf-8'><style>body{font-family:sans-serif;color:#193c43;font-size:12px}h1{font-size:21px}table{width:100%;border-collapse:collapse}th,td{padding:7px;border:1px solid #bbcbd0}th{background:#eef5f5}tr{break-inside:avoid}footer{margin-top:18px}</style><body>");
        var logoPath = Store.Data.Settings.GetValueOrDefault("schoolLogoPath", "");
        // The logo is embedded as a base64 data URI because PrintHtml disables file access in the
        // WebView.
        if (File.Exists(logoPath))
            html.Append("<img style='width:25mm;max-height:25mm;object-fit:contain' src='data:image/png;base64,")
                .Append(Convert.ToBase64String(File.ReadAllBytes(logoPath))).Append("'>");
        html.Append("<h1>").Append(E(Store.Data.Settings.GetValueOrDefault("schoolName", "تسيير المدارس"))).Append("</h1>")
            .Append("<h2>").Append(E(title)).Append("</h2><p>").Append(E(DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))).Append("</p><table><thead><tr>");
        if (receipt) html.Append("<th>البيان</th><th>التفاصيل</th>"); else foreach (var f in fields) html.Append("<th>").Append(E(f.Label)).Append("</th>");
        html.Append("</tr></thead><tbody>");
        foreach (var record in rows)
        {
            if (receipt) foreach (var f in fields.Where(f => record[f.Key].Length > 0)) html.Append("<tr><td>").Append(E(f.Label)).Append("</td><td>").Append(E(record[f.Key])).Append("</td></tr>");
            else { html.Append("<tr>"); foreach (var f in fields) html.Append("<td>").Append(E(record[f.Key])).Append("</td>"); html.Append("</tr>"); }
        }
        html.Append("</tbody></table><footer>").Append(E(Store.Data.Settings.GetValueOrDefault("reportFooterText", "")))
            .Append("</footer></body></html>");
        var stampPath = Store.Data.Settings.GetValueOrDefault("schoolStampPath", "");
        // The document always ends with "</body></html>", which is 14 characters, so inserting at
        // Length - 14 places the stamp after the footer and inside the body.
        if (File.Exists(stampPath))
            html.Insert(html.Length - 14, "<img style='width:25mm;max-height:25mm;object-fit:contain' src='data:image/png;base64," +
                Convert.ToBase64String(File.ReadAllBytes(stampPath)) + "'>");
        // The receipt width in millimetres defaults to 58 and is clamped to 40–112. An unparseable
        // value becomes 0 through Numeric and so ends up as 40. It is only used in receipt mode.
        var width = (int)Math.Clamp(Numeric(Store.Data.Settings.GetValueOrDefault("receiptWidth", "58")), 40m, 112m);
        PrintHtml(title, html.ToString(), receipt ? width : null);
    }
    /// <summary>
    /// The WebView is kept in _printView so the load callback can build its print adapter from it.
    /// JavaScript, file access and content access are all off, so the page can only use inline
    /// data. Printing starts only once ReadyToPrint reports that the HTML is loaded.
    /// </summary>
    private void PrintHtml(string title, string html, int? receiptWidth = null)
    {
        _printView = new Android.Webkit.WebView(this);
        _printView.Settings.JavaScriptEnabled = false;
        _printView.Settings.AllowFileAccess = false;
        _printView.Settings.AllowContentAccess = false;
        _printView.SetWebViewClient(new ReadyToPrint(() =>
        {
            var manager = (Android.Print.PrintManager)GetSystemService(PrintService)!;
            var paper = Store.Data.Settings.GetValueOrDefault("reportPaper", "A4");
            // Media sizes are in mils (thousandths of an inch). A 58 mm receipt gives 58 / 25.4 ×
            // 1000 ≈ 2283 mils wide, and the fixed height of 11811 mils is about 300 mm. For
            // reports, the paper setting is tested for A5, then A3, then Letter
            // case-insensitively, and A4 is used otherwise.
            var size = receiptWidth is { } width ? new Android.Print.PrintAttributes.MediaSize("receipt", "وصل",
                (int)(width / 25.4d * 1000), 11811) :
                paper.Contains("A5") ? Android.Print.PrintAttributes.MediaSize.IsoA5 : paper.Contains("A3") ?
                Android.Print.PrintAttributes.MediaSize.IsoA3 : paper.Contains("Letter", StringComparison.OrdinalIgnoreCase) ?
                Android.Print.PrintAttributes.MediaSize.NaLetter : Android.Print.PrintAttributes.MediaSize.IsoA4;
            // Margins are converted from millimetres to mils the same way, so the default 4 gives
            // 157. Only the left margin has a separate receipt key, and any negative result is
            // raised to 0 when the margins are built.
            var left = (int)(Numeric(Store.Data.Settings.GetValueOrDefault(receiptWidth is null ? "reportLeftMargin" : "receiptLeftMargin", "4")) / 25.4m * 1000);
            var right = (int)(Numeric(Store.Data.Settings.GetValueOrDefault("reportRightMargin", "4")) / 25.4m * 1000);
            var top = (int)(Numeric(Store.Data.Settings.GetValueOrDefault("reportTopMargin", "4")) / 25.4m * 1000);
            var bottom = (int)(Numeric(Store.Data.Settings.GetValueOrDefault("reportBottomMargin", "4")) / 25.4m * 1000);
            // The resolution is clamped to 72–1200 dpi and defaults to 300.
            var dpi = (int)Math.Clamp(Numeric(Store.Data.Settings.GetValueOrDefault("printResolution", "300")), 72m, 1200m);
            manager.Print(title, _printView.CreatePrintDocumentAdapter(title), new Android.Print.PrintAttributes.Builder()
                .SetMediaSize(size).SetResolution(new Android.Print.PrintAttributes.Resolution("school", "تسيير المدارس", dpi, dpi))
                .SetMinMargins(new Android.Print.PrintAttributes.Margins(Math.Max(0, left), Math.Max(0, top),
                    Math.Max(0, right), Math.Max(0, bottom))).Build());
            // The audit records that the print dialog was requested, not that anything was
            // actually printed.
            QueueAudit("طلب طباعة", "print", title);
        }));
        _printView.LoadDataWithBaseURL("https://localhost/", html, "text/html", "utf-8", null);
    }
    /// <summary>
    /// Opens the system share chooser with the title as the subject and the text as the body.
    /// </summary>
    private void ShareText(string title, string text)
    {
        var intent = new Android.Content.Intent(Android.Content.Intent.ActionSend).SetType("text/plain");
        intent.PutExtra(Android.Content.Intent.ExtraSubject, title); intent.PutExtra(Android.Content.Intent.ExtraText, text);
        StartActivity(Android.Content.Intent.CreateChooser(intent, "مشاركة"));
    }

    /// <summary>
    /// The store and user are captured now and checked again when the picker returns. There is only
    /// one pending callback, so a newer picker request replaces an unresolved one. The "wt" mode
    /// truncates any existing content at the chosen URI before write runs.
    /// </summary>
    internal void CreateDocument(string mime, string fileName, Action<System.IO.Stream> write)
    {
        var documentStore = Store;
        var documentUser = UserName;
        _documentCallback = uri =>
        {
            VerifyDocumentSession(documentStore, documentUser);
            using var stream = ContentResolver!.OpenOutputStream(uri, "wt")!; write(stream); Alert("تم حفظ الملف.");
        };
        var intent = new Android.Content.Intent(Android.Content.Intent.ActionCreateDocument).AddCategory(Android.Content.Intent.CategoryOpenable).SetType(mime);
        intent.PutExtra(Android.Content.Intent.ExtraTitle, fileName);
        StartActivityForResult(intent, 301);
    }
    /// <summary>
    /// Any MIME type can be chosen. The StreamReader detects byte order marks, so the BOM written
    /// by ExportRecords is removed, and UTF-8 is assumed otherwise.
    /// </summary>
    internal void ReadTextDocument(Action<string> read)
    {
        var documentStore = Store;
        var documentUser = UserName;
        _documentCallback = uri =>
        {
            VerifyDocumentSession(documentStore, documentUser);
            using var stream = ContentResolver!.OpenInputStream(uri)!; using var reader = new System.IO.StreamReader(stream, Encoding.UTF8, true); read(reader.ReadToEnd());
        };
        var intent = new Android.Content.Intent(Android.Content.Intent.ActionOpenDocument).AddCategory(Android.Content.Intent.CategoryOpenable).SetType("*/*");
        StartActivityForResult(intent, 302);
    }

    /// <summary>
    /// This shares request code 302 with ReadTextDocument, and OnActivityResult treats both the
    /// same way, so only the stored callback differs.
    /// </summary>
    private void PickDocument(string mime, Action<System.IO.Stream> read)
    {
        var documentStore = Store;
        var documentUser = UserName;
        _documentCallback = uri =>
        {
            VerifyDocumentSession(documentStore, documentUser);
            using var stream = ContentResolver!.OpenInputStream(uri)!; read(stream);
        };
        var intent = new Android.Content.Intent(Android.Content.Intent.ActionOpenDocument).AddCategory(Android.Content.Intent.CategoryOpenable).SetType(mime);
        StartActivityForResult(intent, 302);
    }
    /// <summary>
    /// The store is compared by reference, so a newly loaded store instance fails the check even if
    /// its data is the same. The user name is compared without regard to case. The exception is
    /// turned into an alert by OnActivityResult.
    /// </summary>
    private void VerifyDocumentSession(DataStore documentStore, string documentUser)
    {
        if (!ReferenceEquals(Store, documentStore) ||
            !UserName.Equals(documentUser, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("تغير الحساب أو بيئة المدرسة؛ اختر الملف من جديد بعد الدخول.");
    }

    /// <summary>
    /// Any non-OK result discards both pending callbacks. For the camera (303), the full-size file
    /// at _capturePath is preferred, with the "data" extra bitmap as the fallback. For documents
    /// (301/302), a missing URI does nothing. All exceptions, including I/O errors and session
    /// mismatches, become a single alert.
    /// </summary>
    protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        if (resultCode != Android.App.Result.Ok)
        {
            _documentCallback = null;
            _cameraCallback = null;
            return;
        }
        try
        {
            if (requestCode == 303)
            {
                var photo = _capturePath is not null && File.Exists(_capturePath) ?
                    DecodePhotoFile(_capturePath) :
                    data?.Extras?.Get("data") as Bitmap;
                if (photo is null) throw new InvalidOperationException("لم تُحفظ صورة من الكاميرا.");
                _cameraCallback?.Invoke(photo);
                _cameraCallback = null;
                _capturePath = null;
            }
            else if (requestCode is 301 or 302)
            {
                var uri = data?.Data;
                // The callback is cleared before it runs, so a callback that opens another picker
                // can set its own callback without it being wiped afterwards.
                if (uri is not null) { var callback = _documentCallback; _documentCallback = null; callback?.Invoke(uri); }
            }
        }
        catch (Exception ex) { Alert("تعذر فتح أو حفظ الملف: " + ex.Message); }
    }

    /// <summary>
    /// Any unparseable input, null included, becomes 0.
    /// </summary>
    internal decimal Numeric(string value) =>
        TryMobileNumber(value, out var parsed) ? parsed : 0m;
    /// <summary>
    /// Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits are mapped to
    /// ASCII, and U+066B becomes '.'. Input with both ',' and '.' is rejected because the
    /// separators are ambiguous. A single comma counts as the decimal point, so "١٢,٥" becomes
    /// "12.5" and then 12.5, while "1,234.5" fails. Only a leading sign and a decimal point are
    /// allowed, and surrounding spaces are already trimmed.
    /// </summary>
    internal static bool TryMobileNumber(string value, out decimal parsed)
    {
        var trimmed = (value ?? "").Trim();
        var normalized = new string(trimmed.Select(ch =>
            ch is >= '\u0660' and <= '\u0669' ? (char)('0' + ch - '\u0660') :
            ch is >= '\u06F0' and <= '\u06F9' ? (char)('0' + ch - '\u06F0') :
            ch == '\u066B' ? '.' : ch).ToArray());
        if (normalized.Contains(',') && normalized.Contains('.')) {
            parsed = default;
            return false;
        }
        normalized = normalized.Replace(',', '.');
        return decimal.TryParse(normalized, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out parsed);
    }

    /// <summary>
    /// When no student can be resolved, it opens the student picker with itself as the callback, so
    /// the chosen record comes back through here. After saving, it prints the exit permit. The key
    /// and title meet neither receipt condition, so the permit prints as a grid.
    /// </summary>
    private void ShowExit(DataRecord? record)
    {
        var student = ResolveStudent(record);
        if (student is null) { PickRecord("students", ShowExit); return; }
        var values = new DataRecord { ["studentId"] = student.Id.ToString(), ["student"] = Display(student), ["date"] = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), ["time"] = DateTime.Now.ToString("HH:mm") };
        EditRecord("student-exits", values, new ModuleDefinition("student-exits", "إذن خروج", "", "", "", "", "", [new("date", "التاريخ", "date"), new("time", "وقت الخروج", "text"), new("reason", "السبب", "text"), new("authorizedBy", "المصرّح", "text"), new("note", "ملاحظات", "text")]), saved =>
            PrintRecords("إذن خروج", RowDefinition("student-exits", [saved]), [saved]));
    }
    /// <summary>
    /// The reminder is linked through parentId to the record's Id, and saving returns to that
    /// record's view in its own module.
    /// </summary>
    private void AddReminder(string module, DataRecord record)
    {
        var values = new DataRecord { ["parentId"] = record.Id.ToString(), ["person"] = Display(record), ["date"] = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) };
        EditRecord("payment-reminders", values, new ModuleDefinition("payment-reminders", "تذكير", "", "", "", "", "", [new("date", "التاريخ", "date"), new("message", "الرسالة", "multiline"), new("status", "الحالة", "text")]), _ => ShowRecord(module, record));
    }
    /// <summary>
    /// Students reach groups through the "student-group" relation in each learning module. Anyone
    /// else matches groups whose teacher equals their display name or whose teacherId equals their
    /// Id. The programmes of each matched group are then collected from "programmes:&lt;module&gt;"
    /// and shown with the rotations definition.
    /// </summary>
    private void ShowSchedule(string module, DataRecord person)
    {
        var programmes = (module == "students" ?
            LearningModules.SelectMany(m => Store.GetRelated(person.Id, "student-group", m, true).Select(g => (Module: m, Group: g))) :
            LearningModules.SelectMany(m => Rows(m).Where(g => g["teacher"] == Display(person) || g["teacherId"] == person.Id.ToString()).Select(g => (Module: m, Group: g))))
            .SelectMany(g => Rows("programmes:" + g.Module)
                .Where(p => LearningStockWorkspaces.BelongsToGroup(p, g.Group)))
            .ToList();
        ShowRows("جدول توقيت " + Display(person), "programmes:rotations", programmes);
    }
    /// <summary>
    /// Restricted to admins. In copy mode, the chosen user's permission tree is copied and the
    /// target gets its own "user:&lt;normalized name&gt;" entry. The result is stored on a clone,
    /// and the method re-enters in edit mode, so nothing is saved until EditPermissions completes.
    /// After editing, the stored user with the same identity is reloaded, or the passed record is
    /// used if none is found.
    /// </summary>
    private void ShowUserPermissions(string module, DataRecord record, bool copy)
    {
        if (!IsAdmin) { Alert("إدارة الصلاحيات خاصة بالمدير العام."); return; }
        if (copy)
        {
            PickRecord(module, source =>
            {
                try
                {
                    var copied = PermissionState.Copy(source);
                    copied.Add("user:" + RecordDomain.Normalize(Display(record)));
                    var edited = record.Clone();
                    edited["permissionTree"] = PermissionState.Serialize(copied);
                    ShowUserPermissions(module, edited, false);
                }
                catch (Exception ex)
                {
                    Alert(ex.Message);
                }
            });
            return;
        }
        EditPermissions(record, () =>
        {
            var saved = Rows("users").FirstOrDefault(r => RecordDomain.SameIdentity(r, record)) ?? record;
            ShowRecord("users", saved);
        });
    }
    /// <summary>
    /// The clone gets Id 0 and the status "نشط". The duplicate check, add, save and audit all run
    /// inside the delegate passed to RunOnlineAtomicAsync, and a thrown duplicate stops the work
    /// before SaveRows. The check compares codes only when the code is non-empty, so uncoded
    /// students are always added.
    /// </summary>
    private void RestoreArchivedStudent(DataRecord archived)
    {
        Confirm("استرجاع التلميذ إلى القائمة الحالية؟", async () =>
        {
            try
            {
                var student = archived.Clone();
                student.Id = 0;
                student["status"] = "نشط";
                await RunOnlineAtomicAsync(() =>
                {
                    var rows = Rows("students");
                    if (rows.Any(r => r["code"] == student["code"] && student["code"].Length > 0))
                        throw new InvalidOperationException("التلميذ موجود بالفعل.");
                    rows.Add(student);
                    SaveRows("students", rows);
                    Audit("استرجاع تلميذ", "students", Display(student));
                });
                ShowRecord("students", student);
            }
            catch (Exception ex) { Alert(ex.Message); }
        });
    }

    /// <summary>
    /// The badge code is the barcode field, or the code field when that is empty. The year is shown
    /// when the setting is "true" or "نعم", and the default is "true". The barcode bitmap is drawn
    /// once and used by both the save and the print buttons.
    /// </summary>
    private void ShowBadge(DataRecord record) => Screen("بطاقة " + Display(record), () =>
    {
        Text(Store.Data.Settings.GetValueOrDefault("schoolName", ""));
        Text(Display(record)).TextSize = 23;
        var code = record["barcode"].Length > 0 ? record["barcode"] : record["code"];
        Text("الرمز: " + code);
        var showYear = Store.Data.Settings.GetValueOrDefault("showYearOnBadge", "true") is "true" or "نعم";
        if (showYear) Text("السنة: " + Store.Data.Settings.GetValueOrDefault("academicYear", ""));
        if (File.Exists(record["photo"]))
        {
            var photoView = new ImageView(this);
            photoView.SetImageBitmap(BitmapFactory.DecodeFile(record["photo"]));
            Body.AddView(photoView, new LinearLayout.LayoutParams(Dp(160), Dp(210)));
        }
        var barcode = Code39(code);
        var barcodeView = new ImageView(this);
        barcodeView.SetImageBitmap(barcode);
        Body.AddView(barcodeView, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, Dp(120)));
        // PNG is lossless, so the quality value of 100 has no effect on the saved file.
        ActionButton("حفظ الباركود", () => CreateDocument("image/png", code + "-barcode.png", s => barcode.Compress(Android.Graphics.Bitmap.CompressFormat.Png!, 100, s)));
        ActionButton("طباعة البطاقة", () =>
        {
            using var memory = new MemoryStream();
            barcode.Compress(Android.Graphics.Bitmap.CompressFormat.Png!, 100, memory);
            var image = File.Exists(record["photo"]) ? "<img style='width:24mm;height:32mm;object-fit:cover' src='data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(record["photo"])) + "'>" : "";
            var accent = Store.Data.Settings.GetValueOrDefault(record["type"].Contains("تلميذ") ? "badgeStudentColor" : "badgeEmployeeColor", Teal);
            // A 9-character colour such as "#FF1A2B3C" is treated as ARGB and cut to "#1A2B3C".
            // Anything that is still not #RRGGBB falls back to Teal, because the value is inserted
            // into CSS unescaped. The card measures 85.6 × 54 mm, the standard ID-1 card size.
            if (accent.Length == 9) accent = "#" + accent[3..];
            if (!System.Text.RegularExpressions.Regex.IsMatch(accent, "^#[0-9a-fA-F]{6}$")) accent = Teal;
            var html = "<html dir='rtl' lang='ar'><meta charset='utf-8'><style>body{font-family:sans-serif}.card{width:85.6mm;min-height:54mm;border:1px solid " + accent + ";padding:4mm;border-radius:3mm}h2{font-size:15px}h3{font-size:18px}</style><div class='card'><h2>" + EscapeHtml(Store.Data.Settings.GetValueOrDefault("schoolName", "")) + "</h2>" + image + "<h3>" + EscapeHtml(Display(record)) + "</h3><img style='width:70mm;height:12mm' src='data:image/png;base64," + Convert.ToBase64String(memory.ToArray()) + "'><p>" + EscapeHtml(code) + (showYear ? " • " + EscapeHtml(Store.Data.Settings.GetValueOrDefault("academicYear", "")) : "") + "</p></div></html>";
            PrintHtml("بطاقة " + Display(record), html);
        });
    }, true);

    /// <summary>
    /// Blank input becomes "000000". The text is trimmed and upper-cased, and characters outside
    /// the alphabet or a literal '*' become '-', while '*' wraps the data as start and stop. Each
    /// pattern has nine elements that alternate bar and space: 'w' is 6 px and 'n' is 2 px, and a 2
    /// px gap follows each character.
    /// </summary>
    private Android.Graphics.Bitmap Code39(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) raw = "000000";
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";
        string[] patterns = ["nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw", "wnnwwnnnn", "nnwwwnnnn", "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn", "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw", "wnnnwwnnn", "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn",
            "nnwnnwwnn", "nnnnwwwnn", "wnnnnnnww", "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn", "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn", "nnwnnnwwn", "nnnnwnwwn", "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn", "nwwnwnnnn",
            "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnwnwnnn", "nwnwnnnwn", "nwnnnwnwn", "nnnwnwnwn", "nwnnwnwnn"];
        var data = "*" + new string(raw.Trim().ToUpperInvariant().Select(c => alphabet.Contains(c) && c != '*' ? c : '-').ToArray()) + "*";
        // Each pattern has three wide and six narrow elements, so a character takes 18 + 12 + 2 =
        // 32 px. With a 20 px margin on each side, "000000" (8 symbols with the stars) gives 40 +
        // 256 = 296 px.
        int width = 40 + data.Sum(c => patterns[alphabet.IndexOf(c)].Sum(w => w == 'w' ? 6 : 2) + 2);
        var bitmap = Android.Graphics.Bitmap.CreateBitmap(width, 140, Android.Graphics.Bitmap.Config.Argb8888!)!;
        var canvas = new Android.Graphics.Canvas(bitmap);
        canvas.DrawColor(Android.Graphics.Color.White);
        using var paint = new Android.Graphics.Paint { Color = Android.Graphics.Color.Black };
        float x = 20;
        foreach (var c in data)
        {
            int index = alphabet.IndexOf(c);
            var pattern = patterns[index];
            for (int i = 0; i < pattern.Length; i++)
            {
                var bar = pattern[i] == 'w' ? 6f : 2;
                // Only even positions are bars. Odd positions are spaces that just move x forward
                // over the white background.
                if (i % 2 == 0) canvas.DrawRect(x, 5, x + bar, 135, paint);
                x += bar;
            }
            x += 2;
        }
        return bitmap;
    }

    /// <summary>
    /// Lists only students whose DueNow total across their payment targets is positive, formatted
    /// to two decimals in the current culture.
    /// </summary>
    private void ShowDueStudents() => Screen("المستحقات", () =>
    {
        foreach (var student in Rows("students"))
        {
            var due = StudentPaymentService.GetTargets(Store, student).Sum(t => t.DueNow);
            if (due > 0) ActionButton(Display(student) + " • " + due.ToString("N2"), () => ShowStudentPayment(student));
        }
    }, true);
}
