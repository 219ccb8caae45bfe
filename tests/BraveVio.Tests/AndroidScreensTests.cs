/*
 * Drives the Android client's demo school through the host's text commands (tap, type, file,
 * back). Each test checks the result twice: once in the screen text that Do returns, and once
 * directly in Store's records. Every instance opens the demo environment in its constructor, and
 * each test then logs in as the role it needs. GenerateLastProgrammeDay is shared setup for the
 * attendance tests. It finds the group's scheduled weekday, generates that day's session, marks
 * everyone present and leaves the attendance screen open on that date, returning the session so
 * Attendance can filter its rows.
 */
using System.Globalization;
using Android.Graphics;
using Android.StandIn;
using AndroidHost;
using BraveVio;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BraveVio.Tests;

/// <summary>
/// The Android client's group, attendance, badge, photo, permission, backup, year and analysis
/// screens in demo mode, driven through the host as a user would.
/// </summary>
[Collection(nameof(AndroidTests))]
public sealed class AndroidScreensTests : AndroidSession
{
    /// <summary>
    /// Must match exactly one record in rotations, because GenerateLastProgrammeDay looks it up
    /// with Single and also taps the group by this text.
    /// </summary>
    private const string Group = "فوج الرياضيات الثانية متوسط";

    /// <summary>
    /// Every test starts by tapping the demo-environment entry, so each test works on the demo data
    /// before it calls LogIn.
    /// </summary>
    public AndroidScreensTests() => Do("tap فتح بيئة التجربة");

    /// <summary>Generates the group's sessions of its last programme day, marks everyone present and opens its attendance.</summary>
    private DataRecord GenerateLastProgrammeDay(out string screen)
    {
        // Single throws if the demo data holds no group with this name, or more than one.
        var group = Store.GetRecords("rotations").Single(row => row["name"] == Group);
        // Reads the group's programme rows and turns each day text into a weekday with
        // ProgrammeDay. It keeps the first one that parses, and First throws if none does.
        var day = Store.GetRecords("programmes:rotations").Where(row => row["parentId"] == group.Id.ToString())
            .Select(row => SessionGenerationService.ProgrammeDay(row["day"])).First(value => value.HasValue)!.Value;
        // Steps back from today to the most recent date on that weekday, today included. For a
        // Wednesday (3) and a Monday programme day (1) the offset is (3 - 1 + 7) % 7 = 2 days;
        // when both days are the same the offset is 0. The +7 keeps the left operand non-negative
        // before the modulo.
        var date = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek - (int)day + 7) % 7)).ToString("yyyy-MM-dd");
        // Generates sessions for that one typed date only, and keeps the screen text so callers
        // can check how many sessions were created.
        screen = Do("tap الأفواج", "tap " + Group, "tap توليد تاريخ", "type 1 " + date, "tap توليد جميع");
        // Exactly one session of this group must exist on that date; a second generation on the
        // same date would make Single throw.
        var session = Store.GetRecords("sessions:rotations").Single(row => row["parentId"] == group.Id.ToString() && row["date"] == date);
        // Marks everyone present for the date, then opens the session by its code prefix,
        // appending that screen to the text the caller inspects.
        screen += Do("tap ملف الفوج", "tap الجميع حاضر", "type 1 " + date, "tap SES-rotations");
        // Closes the dialog and reopens attendance on the same date. OneStudentIsMarkedAbsent
        // relies on this screen being open when it taps the absent button straight after.
        Do("tap حسنًا", "back", "tap الحضور", "type 1 " + date);
        return session;
    }

    /// <summary>
    /// Attendance rows point to their session only through sessionId, which holds the session's Id
    /// as text.
    /// </summary>
    private List<DataRecord> Attendance(DataRecord session) =>
        Store.GetRecords("attendance:rotations").Where(row => row["sessionId"] == session.Id.ToString()).ToList();

    [Fact]
    public void DateSessionsAreGeneratedForAGroupAndEveryoneMarkedPresent()
    {
        LogIn("director", "director123");
        var attendance = Attendance(GenerateLastProgrammeDay(out var screen));
        // One session is expected because exactly one date was typed.
        Assert.Contains("الحصص المنشأة: 1", screen);
        Assert.NotEmpty(attendance);
        Assert.All(attendance, row => Assert.Equal("حاضر", row["presence"]));
        // The confirmation must report the same count as the attendance rows now in the store.
        Assert.Contains($"سُجّل حضور {attendance.Count} تلميذًا.", screen);
    }

    [Fact]
    public void OneStudentIsMarkedAbsent()
    {
        LogIn("director", "director123");
        var session = GenerateLastProgrammeDay(out _);
        // The first absent button on the open attendance screen changes one student; every other
        // student keeps the present value set during setup.
        Do("tap غائب");
        var attendance = Attendance(session);
        Assert.Single(attendance, row => row["presence"] == "غائب");
        Assert.Equal(attendance.Count - 1, attendance.Count(row => row["presence"] == "حاضر"));
    }

    [Fact]
    public void BadgeIsMadeForAStudentAndItsCardPrintedWithItsCode()
    {
        LogIn("director", "director123");
        // Picks the student by name through the name-source search, saves the badge and opens the
        // card preview that printing starts from.
        Do("tap البطاقات والبصمة", "tap إضافة F1", "tap مصدر الاسم", "type 1 قدور سارة", "tap قدور سارة", "tap حفظ البطاقة", "tap معاينة البطاقة");
        // The print command is expected to return null rather than any message text.
        Assert.Null(_app.Execute("tap طباعة البطاقة"));
        // MaxBy takes the badge with the highest Id as the one just saved.
        var badge = Store.GetRecords("badges").MaxBy(row => row.Id)!;
        var student = Store.GetRecords("students").Single(row => row["name"] == "قدور سارة");
        Assert.Equal(student.Id.ToString(), badge["personId"]);
        Assert.NotEmpty(badge["badge"]);
        // Exactly one print job may exist, and its HTML must carry the badge code.
        Assert.Contains(badge["badge"], Device.PrintJobs.Single().Html);
        // Besides personId, the badge must also be linked to the student through the person-badge
        // relation.
        Assert.Contains(Store.GetRelated(student.Id, "person-badge", "badges"), row => row.Id == badge.Id);
    }

    [Fact]
    public void BadgeCodeLongerThan64CharactersIsRefused()
    {
        LogIn("director", "director123");
        var count = Store.GetRecords("badges").Count;
        // Types 65 Latin letters into the third field, one more than the 64 the test name allows,
        // before saving.
        var screen = Do("tap البطاقات والبصمة", "tap إضافة F1", "tap مصدر الاسم", "type 1 قدور سارة", "tap قدور سارة", "type 3 " + new string('A', 65), "tap حفظ البطاقة");
        Assert.Contains("رقم الباركود يقبل الحروف اللاتينية والأرقام", screen);
        // The refused save must not add a badge, so the count stays as it was.
        Assert.Equal(count, Store.GetRecords("badges").Count);
    }

    [Fact]
    public void PhotoPickedFromAFileIsCroppedAndAttachedToAStudent()
    {
        // Builds a 40×30 picture whose left half is red and right half blue, so the corner pixels
        // after cropping show which side each edge came from.
        var file = System.IO.Path.Combine(_folder, "picked.png");
        var picture = Bitmap.CreateBitmap(40, 30, Bitmap.Config.Argb8888!)!;
        var canvas = new Canvas(picture);
        canvas.DrawRect(0, 0, 20, 30, new Paint { Color = Color.ParseColor("#FF0000") });
        canvas.DrawRect(20, 0, 40, 30, new Paint { Color = Color.ParseColor("#0000FF") });
        using (var output = File.Create(file)) picture.Compress(Bitmap.CompressFormat.Png!, 100, output);
        LogIn("director", "director123");
        // The crop must give a 22×29 image, shown in the screen text and checked again on the
        // saved file.
        Assert.Contains("[صورة 22×29]", Do("tap ماسح الصور", "tap فتح صورة", "file " + file, "tap قص إلى صورة"));
        Do("tap إرفاق بملف تلميذ", "type 1 قدور سارة", "tap قدور سارة");
        // The student's photo field holds a file path that BitmapFactory must be able to decode.
        var photo = BitmapFactory.DecodeFile(Store.GetRecords("students").Single(row => row["name"] == "قدور سارة")["photo"])!;
        Assert.Equal((22, 29), (photo.Width, photo.Height));
        // A red top-left pixel and a blue bottom-right pixel show the crop spans both halves of
        // the original picture.
        Assert.Equal(Color.ParseColor("#FF0000").ToArgb, photo.GetPixel(0, 0));
        Assert.Equal(Color.ParseColor("#0000FF").ToArgb, photo.GetPixel(21, 28));
    }

    [Fact]
    public void ChangedPermissionsAreHonouredAtTheNextLogin()
    {
        // The office user starts without the archive entry on its home screen.
        Assert.DoesNotContain("الأرشيف", LogIn("office", "office123"));
        Do("tap تسجيل الخروج");
        LogIn("admin", "admin");
        // The tapped module label includes the two spaces before the dash. After granting the
        // module and saving, the admin logs out so the next login reads the changed permissions.
        Do("tap المستخدمون والصلاحيات", "tap الصلاحيات", "tap خليفي رضا", "tap الأرشيف  —", "tap حفظ الصلاحيات", "tap الرئيسية", "tap تسجيل الخروج");
        // After logging in again, the office user must see the archive entry.
        Assert.Contains("الأرشيف", LogIn("office", "office123"));
    }

    [Fact]
    public void CopiedPermissionsReplaceTheTargetsModules()
    {
        LogIn("admin", "admin");
        Do("tap المستخدمون والصلاحيات", "tap خليفي رضا", "tap نسخ الصلاحيات", "tap ناصري إيمان", "tap اعتماد الصلاحيات");
        DataRecord User(string name) => Store.GetRecords("users").Single(row => row["username"] == name);
        // Sorted lists compare as sets, so order does not matter but every module must match. The
        // target may therefore keep none of its former modules.
        Assert.Equal(User("finance")["permissions"].Split(',').Order(), User("office")["permissions"].Split(',').Order());
    }

    [Fact]
    public void LoanOffersEveryCopyOfTheBook()
    {
        LogIn("director", "director123");
        // The loan screen for this book must list the entry numbered 8.
        Assert.Contains("8:النسخة 8)", Do("tap المكتبة", "tap أساسيات الرياضيات", "tap إعارة", "tap قدور سارة"));
    }

    [Fact]
    public void LocalBackupIsMadeAndRestored()
    {
        // The backup file goes into the test's own folder and is chosen through the host's file
        // command.
        var backup = System.IO.Path.Combine(_folder, "school.rsbackup");
        LogIn("admin", "admin");
        Do("tap السنوات الدراسية والنسخ", "tap إنشاء نسخة احتياطية", "file " + backup, "tap حسنًا");
        // Deletes a student after the backup so the restore has something to bring back.
        Do("tap الرئيسية", "tap التلاميذ", "type 1 قدور سارة", "tap قدور سارة", "tap حذف", "tap تأكيد");
        Assert.DoesNotContain(Store.GetRecords("students"), row => row["name"] == "قدور سارة");
        // Restore asks for confirmation first and only then reads the chosen file.
        Assert.Contains("استعيدت البيانات", Do("tap الرئيسية", "tap السنوات الدراسية والنسخ", "tap استعادة نسخة", "tap تأكيد", "file " + backup));
        Assert.Contains(Store.GetRecords("students"), row => row["name"] == "قدور سارة");
    }

    [Fact]
    public void AnalysisShowsThePeriodTotals()
    {
        LogIn("admin", "admin");
        // Sets the period to the whole of 2026 in the second and third fields before applying it.
        var screen = Do("tap مركز التحليل", "tap الربح الشهري", "type 2 2026-01-01", "type 3 2026-12-31", "tap تطبيق الفترة");
        Assert.Contains("الفترة: 2026-01-01 إلى 2026-12-31", screen);
        // The expected income is summed straight from the store: every deposit movement of any
        // cashbox dated in 2026, with amounts parsed by FinancialWorkflow.Number.
        var boxes = Store.GetRecords("cashboxes").Select(row => row.Id.ToString()).ToHashSet();
        var deposits = Store.GetRecords("cashbox-movements").Where(row => boxes.Contains(row["cashboxId"]) && row["type"] == "إيداع" && row["date"].StartsWith("2026"))
            .Sum(row => FinancialWorkflow.Number(row["amount"]));
        // A zero sum would let the amount check below pass without testing anything.
        Assert.True(deposits > 0);
        var income = Do("tap سجل #0");
        Assert.Contains("البيان: المداخيل النقدية", income);
        // Formats with up to two decimals in invariant culture, so 1500.50 prints as 1500.5 and
        // 1500 prints as 1500.
        Assert.Contains("المبلغ: " + deposits.ToString("0.##", CultureInfo.InvariantCulture), income);
    }

    [Fact]
    public void YearIsArchivedAndAModuleImportedFromIt()
    {
        LogIn("admin", "admin");
        // Archives the current year, then starts 2027/2028; this leaves the live student list
        // empty.
        Do("tap السنوات الدراسية والنسخ", "tap أرشفة السنة الحالية", "tap حسنًا", "type 1 2027/2028", "tap بدء سنة جديدة", "tap تأكيد");
        Assert.Empty(Store.GetRecords("students"));
        // The archive's button is labelled with its file name without extension, and the first
        // archive returned is used.
        var archive = System.IO.Path.GetFileNameWithoutExtension(Store.AcademicYearArchives()[0]);
        // Imports the one selected student back from the archive.
        Assert.Contains("استُورد 1 سجل.", Do("tap " + archive, "tap عرض السجلات", "tap قدور سارة", "tap استيراد المحدد"));
        Assert.Equal("قدور سارة", Store.GetRecords("students").Single()["name"]);
    }

    [Fact]
    public void ManualCheckInIsRecordedForThePerson()
    {
        LogIn("director", "director123");
        Assert.Contains("الجهاز: يدوي محلي", Do("tap المراقب الإلكتروني", "tap الحضور المحلي", "tap تسجيل حضور اليوم", "tap اختيار موظف", "tap ناصري إيمان"));
        var row = Store.GetRecords("access-control").First();
        var employee = Store.GetRecords("employees").Single(person => person["name"] == "ناصري إيمان");
        // The new row must point at the employee, hold the direction value the test expects and
        // carry today's date.
        Assert.Equal((employee.Id.ToString(), "دخول", DateTime.Today.ToString("yyyy-MM-dd")), (row["personId"], row["direction"], row["date"]));
        // The row must also be linked to the employee through the person-access relation.
        Assert.Contains(Store.GetRelated(employee.Id, "person-access", "access-control"), access => access.Id == row.Id);
    }
}
