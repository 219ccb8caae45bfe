using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    private void ShowBadgeFile(DataRecord badge)
    {
        if (!Can("module:badges")) { Alert("لا تملك صلاحية البطاقات."); return; }
        // Look the badge up again in the current rows instead of trusting the passed record, so a
        // stale or out-of-scope badge is refused before anything is shown.
        var current = Rows("badges").FirstOrDefault(row => row.Id == badge.Id && IsBadgePersonVisible(row));
        if (current == null) { Alert("احفظ البطاقة أولًا أو اختر بطاقة ضمن نطاق حسابك."); return; }
        EnterRecordContext("badges");
        Screen("ملف البطاقة • " + current["person"], () =>
        {
            TabDetails(TabRowDefinition("badges"), current);
            if (IsAdmin || PermissionRuntime.CanCommand("badges", "حفظ وإفراغ F5")) ActionButton("تعديل البطاقة", () => ShowBadgeEditor(current));
            if (IsAdmin || PermissionRuntime.CanCommand("badges", "حفظ وإفراغ F5")) ActionButton("استيراد ملف بصمة", () => Screen("استيراد ملف بصمة", () => ShowFingerprintImport(current), true));
            if (IsAdmin || PermissionRuntime.CanCommand("badges", "طباعة F3") || PermissionRuntime.CanCommand("badges", "طباعة باركود")) ActionButton("معاينة البطاقة والباركود وطباعتهما", () =>
            {
                // Print from a clone so the name, barcode and photo fields added for the badge
                // never reach the stored row. The badge number wins, and the record code is used
                // only when it is empty.
                var printable = current.Clone(); printable["name"] = current["person"]; printable["barcode"] = current["badge"].Length > 0 ? current["badge"] : current["code"];
                var person = TabBadgePerson(current); if (person is not null) printable["photo"] = person.Value.record["photo"];
                // The printed barcode is Code39, which accepts only these 43 characters. Lower
                // case passes because the check upper-cases first.
                if (!TabCode39Text(printable["barcode"])) { Alert("رقم البطاقة غير قابل للطباعة بصيغة Code39؛ صححه قبل الطباعة."); return; }
                ShowBadge(printable);
            });
            var path = current["fingerprint"];
            // A return here ends only the screen-building callback. The print and edit buttons
            // above are already added.
            if (path.Length == 0) { Text("لا يوجد ملف بصمة مرتبط."); return; }
            if (!File.Exists(path)) { Text("ملف البصمة غير موجود على هذا الجهاز."); return; }
            Text("الملف: " + Path.GetFileName(path));
            // A bounds-only decode reads the image size without allocating pixels, so a huge or
            // non-image file costs nothing here. A zero width or height means the file is not a
            // decodable image.
            var bounds = new BitmapFactory.Options { InJustDecodeBounds = true };
            BitmapFactory.DecodeFile(path, bounds);
            Bitmap? bitmap = null;
            if (bounds.OutWidth > 0 && bounds.OutHeight > 0)
            {
                int sample = 1;
                while ((double)bounds.OutWidth / sample > 1200 || (double)bounds.OutHeight / sample > 1200) sample *= 2;
                bitmap = BitmapFactory.DecodeFile(path, new BitmapFactory.Options { InSampleSize = sample });
            }
            if (bitmap is not null)
            {
                var image = new ImageView(this) { }; image.SetImageBitmap(bitmap); image.SetAdjustViewBounds(true); Body.AddView(image);
            }
            else
            {
                // Reached when the file exists but does not decode as a bitmap. The link is kept
                // and shown as a plain attachment.
                Text("الملف محفوظ كمرفق بصمة؛ هذه الصيغة لا توفر معاينة صور في هذه النسخة.");
            }
            if (IsAdmin || Can("extra:export")) ActionButton("حفظ نسخة من الملف", () => CreateDocument("application/octet-stream", Path.GetFileName(path), destination =>
            {
                // The stream is read straight from the stored path into the destination the user
                // picked.
                using var source = File.OpenRead(path);
                source.CopyTo(destination);
            }));
        }, true);
    }
#if UNJOINED
    private void ImportBadgeFingerprint(DataRecord badge)
    {
        if (!Can("module:badges") || (!IsAdmin && !PermissionRuntime.CanCommand("badges", "حفظ وإفراغ F5"))) { Alert("لا تملك صلاحية ربط ملف بصمة."); return; }
        if (!Rows("badges").Any(row => row.Id == badge.Id)) { Alert("احفظ البطاقة أولًا أو اختر بطاقة ضمن نطاق حسابك."); return; }
        EnterRecordContext("badges");
        Screen("استيراد ملف بصمة", () =>
        {
            var state = ArchiveState("badges", badge);
            Entry("مسار ملف البصمة", state, "fingerprint"); Text("انسخ الملف داخل التطبيق أولًا، ثم أدخل المسار الظاهر هنا؛ يُقبل أي نوع ملف آمن حتى 256 ميغابايت.");
            ActionButton("ربط الملف", () =>
            {
                var path = state["fingerprint"].Trim();
                // The trimmed path must pass the database's own file check before it is saved onto
                // the badge.
                if (!NativeDatabase.FileIsValid(path)) { Alert("مسار ملف البصمة غير صالح."); return; }
                // Order matters: save first, then announce the new revision, then invalidate local
                // change tracking, and only then leave the screen.
                var saved = Database.Save("badges", state); badge = saved.Row; DataChangedSince(saved.Revision); LocalChanges.Invalidate("badges"); Back();
            });
        }, true);
    }
#endif
    private (string module, DataRecord record)? TabBadgePerson(DataRecord badge)
    {
        // A missing or non-numeric personId yields null. Students are searched before teachers and
        // employees, so the first module with a matching id wins.
        if (!long.TryParse(badge["personId"], out var requestedId)) return null;
        foreach (var module in new[] { "students", "teachers", "employees" })
        {
            var person = Rows(module).FirstOrDefault(row => row.Id == requestedId);
            if (person is not null) return (module, person);
        }
        return null;
    }
    /// <summary>A badge is visible when it is among the badge rows this account may see.</summary>
    private bool IsBadgePersonVisible(DataRecord badge) => Rows("badges").Any(row => row.Id == badge.Id);
    private HashSet<long> BadgePersonScopeIds() => new(Rows("students").Concat(Rows("teachers")).Concat(Rows("employees")).Select(person => person.Id));

    private List<DataRecord> TabVisibleBadges()
    {
        var badges = Rows("badges");
        // Admins and accounts bound to no teacher or employee see every badge. Otherwise only
        // badges whose personId is one of the visible people are kept.
        if (IsAdmin || _boundTeacherId == 0 && _boundEmployeeId == 0) return badges;
        var ids = BadgePersonScopeIds();
        return badges.Where(row => long.TryParse(row["personId"], out var id) && ids.Contains(id)).ToList();
    }
    private static string TabBadgeType(string module) => module == "students" ? "تلميذ" : module == "teachers" ? "أستاذ" : "موظف";
    private static bool TabCode39Text(string code) => code.Length > 0 && code.ToUpperInvariant().All(character => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ -.$/+%".Contains(character));
    private void TabAccessControl(int index, Action refresh)
    {
        if (index == 0) TabList("الحضور المحلي", "access-control", Rows("access-control"), "access-control", refresh, true, true, extraButtons: () =>
        {
            if (Can("module:access-control") && PermissionRuntime.CanCommand("access-control", "حضور اليوم")) ActionButton("تسجيل حضور اليوم", ShowManualAccessToday);
        });
        else ShowAttendanceImport();
    }
    private void TabArchive(int index, Action refresh)
    {
        if (index == 0)
        {
            // A pupil counts as archived when the status contains any of the three markers,
            // matched as substrings.
            var archived = Rows("students")
                .Where(row => row["status"].Contains("محظور") || row["status"].Contains("مشطوب") || row["status"].Contains("مؤرشف"));
            TabList("أرشيف التلاميذ", "students", archived, "archive", refresh, rowButtons: row => AddArchiveRestoreAction(row, refresh));
        }
#if UNJOINED
        else Screen("النسخ الاحتياطية", () =>
        {
            // The backup file is created before its record is written. Id "0" saves the record as
            // a new row.
            ActionButton("إنشاء نسخة", () => { Database.CreateBackup(); Database.Save("backups", new DataRecord { ["id"]="0" , ["label"]="نسخة تلقائية "+DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), ["createdAt"]=DateTime.Now.ToString("O"), ["note"]="احتياطي يومي"}); });
            foreach (var b in Rows("backups")) Text(b["label"] + " • " + Display("backups", "createdAt", b));
        }, true);
#else
        else Screen("النسخ الاحتياطية", ShowBackups, true);
#endif
    }
    private void TabPassword() => ShowPassword();
    private void TabPermissions(string dataModule, DataRecord user, string section, Action refresh) => Screen(
        section == "analysis" ? "صلاحيات التحليل" : section == "alerts" ? "صلاحيات التنبيهات" : section == "extras" ? "صلاحيات إضافية" : "الصلاحيات",
        () => PermissionsScreen(dataModule, user, section, refresh), true);
}
