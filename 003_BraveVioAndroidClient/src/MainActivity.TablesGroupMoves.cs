/*
 * Handles group membership for the main activity. It can add one student to a learning-module
 * group, or move a checked set of a group's students to another group of the same module. Each
 * write and its audit entry run inside one RunOnlineAtomicAsync call, and then the source group is
 * shown again. Errors appear as alerts showing the exception message. The part also holds static
 * tables for tab keys, permission titles and alert labels, module definitions built once, escaping
 * helpers for HTML and CSV, and a WebView client that fires a print callback once.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Print;
using Android.Provider;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraveVio.AndroidClient;

public partial class MainActivity : global::Android.App.Activity
{
    /// <summary>
    /// Module keys whose groups take students; any other module sends
    /// AddStudentToGroup back to the registration screen.
    /// </summary>
    private static readonly string[] LearningModules = ["rotations", "monthly-groups", "formations", "extra-sessions", "waiting-list"];
    /// <summary>
    /// These are three of the learning module keys; extra-sessions and waiting-list are not
    /// included.
    /// </summary>
    private static readonly string[] TabGroupKeys = ["rotations", "monthly-groups", "formations"];
    /// <summary>
    /// Each entry pairs a permission key with the title shown for it.
    /// </summary>
    private static readonly (string Key, string Title)[] TabExtraPermissions = [
        ("backup", "إنشاء نسخة احتياطية"), ("restore", "استعادة نسخة احتياطية"), ("export", "تصدير الملفات"),
        ("scanner", "الماسح والاستيراد"), ("audit", "عرض سجل العمليات"),
        ("mandatory-receipt-print", "إجبار طباعة الوصولات"), ("delete-receipt-from-payments", "إلغاء وصولات الدفع"),
        ("cashbox:manage", "إدارة الصناديق"), ("cashbox:view-all", "عرض جميع الصناديق"),
        ("cashbox:deposit", "القبض والإيداع"), ("cashbox:spend", "الصرف")];
    private static readonly (string Section, string[] Labels)[] TabAlertSections = [
        ("payments", ["تأخر دفع الأفواج", "تأخر دفع الأفواج الشهرية", "تأخر دفع الدورات", "تأخر دفع الحصص الإضافية", "تذكيرات الدفع", "تأخر دفع الأساتذة"]),
        ("learning", ["حصص بلا حالة", "أفواج بلا برنامج", "أفواج شهرية بلا برنامج", "دورات بلا برنامج", "فوج انتظار مكتمل"]),
        ("general", ["أشهر بلا مصاريف", "لم تُرسل رسائل", "كتب لم تُرجع", "لا توجد قاعات"]),
        ("settings", ["تاريخ التسجيل", "تذييل الرسائل", "مجلد الصور", "بيانات المؤسسة", "القانون الداخلي", "شروط الوصل", "حجم قاعدة البيانات"])];
    /// <summary>
    /// This runs once, during static initialisation of the class.
    /// </summary>
    private static readonly Dictionary<string, ModuleDefinition> TabStaticDefinitions = BuildTabStaticDefinitions();
    internal static string EscapeHtml(string value) => WebUtility.HtmlEncode(value);
    /// <summary>
    /// Doubles embedded quotes and turns CR and LF into spaces, so each value stays on one CSV
    /// line; for example, a"b becomes "a""b".
    /// </summary>
    internal static string QuoteCsv(string value) => "\"" + value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";

    private sealed class ReadyToPrint(Action ready) : WebViewClient
    {
        /// <summary>
        /// OnPageFinished can fire more than once, so this flag makes ready run only once per
        /// client instance.
        /// </summary>
        private bool _printed;
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            if (_printed) return;
            _printed = true;
            ready();
        }
    }

    private async void AddStudentToGroup(DataRecord student, string module, DataRecord group)
    {
        try
        {
            // Groups in other modules do not take students, so the student's registration screen
            // opens instead.
            if (!LearningModules.Contains(module)) { ShowRegistration(student); return; }
            // Checks the student's current groups in this module first, so the same membership is
            // never added twice.
            if (Store.GetRelated(student.Id, "student-group", module, true).Any(g => g.Id == group.Id))
            { Alert("التلميذ موجود في الفوج."); return; }
            // The new relation gets a zero amount and the active status.
            await RunOnlineAtomicAsync(() => { Store.AddRelation(student.Id, group.Id, "student-group", decimal.Zero, "نشط", ""); Audit("إضافة تلميذ إلى فوج", module, $"{Display(student)} • {Display(group)}"); });
            ShowRecord(module, group);
        }
        catch (Exception exception) { Alert(exception.Message); }
    }

    private void MoveStudentsToAnotherGroup(string module, DataRecord group)
    {
        var targets = Rows(module).Where(r => r.Id != group.Id).ToList();
        if (targets.Count == 0) { Text("أضف فوجًا آخر أولًا."); return; }
        // SelectedItemPosition is -1 when nothing is chosen; Math.Max maps that to the first
        // target.
        var target = Choices("الفوج الجديد", targets.Select(Display).ToArray());
        var students = Store.GetRelated(group.Id, "student-group", "students", false).ToList();
        // Keyed by student Id; ToDictionary throws if the same student is related twice.
        var checks = students.ToDictionary(s => s.Id, s => new CheckBox(this) { Text = Display(s) });
        foreach (var check in checks.Values) Body.AddView(check);
        ActionButton("نقل المحدد", async () =>
        {
            try
            {
                // Each checked student is removed from this group and then added to the target.
                // The audit counts the checked boxes, so it still records a move when that count
                // is zero.
                await RunOnlineAtomicAsync(() => { foreach (var id in checks.Where(c => c.Value.Checked).Select(c => c.Key)) { Store.RemoveRelation(id, group.Id, "student-group"); Store.AddRelation(id, targets[Math.Max(0, target.SelectedItemPosition)].Id, "student-group"); } Audit("نقل جماعي", module, $"إلى {Display(targets[Math.Max(0, target.SelectedItemPosition)])} • {checks.Count(c => c.Value.Checked)} تلميذ"); });
                // Shows the source group again, so moved students are no longer listed.
                ShowRecord(module, group);
            }
            catch (Exception exception) { Alert(exception.Message); }
        });
    }
}
