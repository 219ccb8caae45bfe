/*
 * Drives the Android client through a HostSession the same way the console host does: each test
 * starts a new app on its own temporary device folder, feeds it tap/type/pick/back lines and
 * checks the rendered screen text. AndroidSession starts the app in its constructor. On dispose it
 * stops the app, resets the process-wide PermissionRuntime, clears SQLite pools and deletes the
 * folder. The n in "type n" is the marker Render gives editable fields in screen order, so it
 * follows the layout of whatever screen is showing.
 */
using AndroidHost;
using BraveVio;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BraveVio.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other, since Device's
/// lists and main looper are static and every HostSession shares them.
/// </summary>
[CollectionDefinition(nameof(AndroidTests), DisableParallelization = true)]
public sealed class AndroidCollection;

/// <summary>
/// The Android client (MainActivity) on the Android stand-in, driven as a user would through the
/// host's input lines (tap / type / pick / back). Alone in its collection: signing in sets the
/// process-wide PermissionRuntime that other tests read.
/// </summary>
public abstract class AndroidSession : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own folder, so no records carry over between
    /// tests.
    /// </summary>
    protected readonly string _folder = Path.Combine(Path.GetTempPath(), "bravevio-android-" + Guid.NewGuid().ToString("N"));
    protected readonly HostSession _app;

    protected AndroidSession()
    {
        // The device data sits in a "device" subfolder so a server folder can sit beside it, and
        // Dispose removes both.
        _app = new HostSession(Path.Combine(_folder, "device"));
        _app.Start();
    }

    public void Dispose()
    {
        _app.Stop();
        PermissionRuntime.Configure(false, []);
        // Pools are cleared before the delete because pooled connections can keep the database
        // files open; an IOException from the delete is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    protected DataStore Store => _app.Activity.Store;

    protected string Do(params string[] lines)
    {
        // Execute returns a message only when a line was not understood, so Assert.Null fails the
        // test on an unknown command, a bad field number or tap text that matches nothing.
        foreach (var line in lines) Assert.Null(_app.Execute(line));
        // Render also empties the toast and print lists, so the returned screen is the only place
        // those show up.
        return _app.Render();
    }

    /// <summary>
    /// Fields 1 and 2 are the two login boxes.
    /// </summary>
    protected string LogIn(string user, string password) => Do("type 1 " + user, "type 2 " + password, "tap دخول");
    protected string DemoLogIn(string user = "director", string password = "director123") { Do("tap فتح بيئة التجربة"); return LogIn(user, password); }
}

[Collection(nameof(AndroidTests))]
public sealed class AndroidTests : AndroidSession
{

    [Fact]
    public void StartsOnTheLoginScreen()
    {
        var screen = _app.Render();
        Assert.Contains("برنامج تسيير المدارس", screen);
        Assert.Contains("اسم المستخدم", screen);
        Assert.Contains("[دخول]", screen);
    }

    [Fact]
    public void DemoLoginShowsTheModulesTheAccountMayOpen()
    {
        var screen = DemoLogIn("registration", "register123");
        Assert.Contains("مرحبًا، موساوي حكيم", screen);
        Assert.Contains("● التلاميذ", screen);
        Assert.Contains("✚ التسجيلات", screen);
        Assert.DoesNotContain("الصناديق", screen);
        Assert.DoesNotContain("إعدادات المدرسة", screen);
        Assert.Contains("الصناديق", Do("tap تسجيل الخروج", "type 1 director", "type 2 director123", "tap دخول"));
    }

    [Fact]
    public void StudentsListOpensAndSearches()
    {
        DemoLogIn("registration", "register123");
        Assert.Contains("50 نتيجة", Do("tap التلاميذ"));
        var found = Do("type 1 قدور");
        Assert.Contains("3 نتيجة", found);
        Assert.Contains("[قدور سارة]", found);
        Assert.DoesNotContain("[سعيدي ياسين]", found);
    }

    [Fact]
    public void ListPagesForwardAndBack()
    {
        DemoLogIn("registration", "register123");
        // Appending one record to the demo students makes 51, which the list shows as two pages.
        Store.SetRecords("students", Store.GetRecords("students").Append(new DataRecord { ["name"] = "جديد أمين" }));
        Assert.Contains("51 نتيجة • الصفحة 1 من 2", Do("tap التلاميذ"));
        Assert.Contains("الصفحة 2 من 2", Do("tap التالي"));
        Assert.Contains("الصفحة 1 من 2", Do("tap السابق"));
    }

    [Fact]
    public void PaymentAddedFromTheAmountsListIsListedThere()
    {
        DemoLogIn();
        // "type 14" depends on the payment form's fourteenth field being the one that takes the
        // student's name; adding or reordering fields before it breaks this test.
        Do("tap المبالغ", "tap دفعات التلاميذ", "tap إضافة", "type 1 700", "type 14 جديد أمين");
        var list = Do("tap حفظ", "type 1 جديد أمين");
        Assert.Contains("1 نتيجة", list);
        Assert.Contains("[جديد أمين]", list);
    }

    [Fact]
    public void EditedStudentIsStillThereAfterARestart()
    {
        DemoLogIn("registration", "register123");
        Do("tap التلاميذ", "type 1 قدور سارة", "tap قدور سارة", "tap تعديل", "type 9 0555 123 456", "tap حفظ");
        Assert.Contains("تم الحفظ", _app.Render());
        // Restart builds a new MainActivity on the same data folder, so the phone number must come
        // back from stored data; the demo data is already stored, so plain LogIn is enough.
        _app.Restart();
        LogIn("registration", "register123");
        Assert.Contains("الهاتف: 0555 123 456", Do("tap التلاميذ", "type 1 قدور سارة", "tap قدور سارة"));
    }

    [Fact]
    public void SaveWithTheRequiredFieldEmptyIsRefused()
    {
        DemoLogIn("registration", "register123");
        // Execute trims the line, so "type 3  " becomes "type 3" and sets field 3 to an empty
        // string.
        var screen = Do("tap التلاميذ", "type 1 قدور سارة", "tap قدور سارة", "tap تعديل", "type 3  ", "tap حفظ");
        Assert.Contains("أدخل اللقب", screen);
        Assert.Contains("تعديل التلاميذ", screen);
    }

    [Fact]
    public async Task FirstAdminLogsInThroughTheServerChangesThePasswordAndSeesItsRecords()
    {
        var serverData = Path.Combine(_folder, "server");
        new DataStore(serverData).SetRecords("students", [new DataRecord { ["lastName"] = "خادمي", ["firstName"] = "سامي", ["name"] = "خادمي سامي" }]);
        // The seeding store's pooled connections are released before the server opens the same
        // folder.
        SqliteConnection.ClearAllPools();
        // Port 0 lets the system choose a free port, read back through server.Urls.Single().
        await using var server = SchoolServer.Build(["--urls", "http://127.0.0.1:0", "--SchoolData", serverData,
            "--AdminPassword", "first-admin-pass", "--Logging:LogLevel:Default", "Warning"]);
        await server.StartAsync();
        Do("tap إعداد عنوان الخادم", "type 1 " + server.Urls.Single(), "tap حفظ عنوان الخادم");
        Assert.Contains("الدخول الأول يتطلب كلمة مرور جديدة", LogIn("admin", "first-admin-pass"));
        // The same new password goes into both fields.
        var dashboard = Do("type 1 changed-admin-pass", "type 2 changed-admin-pass", "tap حفظ كلمة المرور وبدء العمل");
        Assert.Contains("مرحبًا، المدير العام", dashboard);
        Assert.Contains("1 تلميذًا", dashboard);
        Assert.Contains("[خادمي سامي]", Do("tap التلاميذ"));
    }
}
