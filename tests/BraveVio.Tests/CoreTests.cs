/*
 * Exercises DataStore and the workflows built on it against real stores in a temporary folder for
 * each test. The tests cover ids, codes and settings surviving a reopen, role and hashed-password
 * checks, backup and restore, loading and removing demo data, and a registration writing its
 * payment, relations and cash movement. The constructor configures PermissionRuntime before each
 * test. Dispose clears SQLite pools before deleting the folder so that open database files do not
 * block the delete.
 */
using BraveVio;
using Xunit;

namespace BraveVio.Tests;

/// <summary>The desktop core's jobs, through DataStore as the program uses it.</summary>
public sealed class CoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravevio-core-" + Guid.NewGuid().ToString("N"));

    public CoreTests() => PermissionRuntime.Configure(true, [], "admin", "المدير");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each call opens a new DataStore on the named folder, so two calls with the default name see
    /// the same data, which is how the restart test reopens.
    /// </summary>
    private DataStore Open(string name = "school") => new(Path.Combine(_folder, name));

    /// <summary>
    /// The whole list is read, extended and written back, and the test then reads Id from the very
    /// instance it passed in, relying on SetRecords to have assigned it.
    /// </summary>
    private static DataRecord Student(DataStore store, string name)
    {
        var students = store.GetRecords("students");
        var student = new DataRecord { ["name"] = name };
        students.Add(student);
        store.SetRecords("students", students);
        return student;
    }

    [Fact]
    public void RecordsKeepTheirIdsAndCodesAcrossARestart()
    {
        long id;
        {
            var store = Open();
            id = Student(store, "سارة بن علي").Id;
            Assert.True(id > 0);
            store.Data.Settings["phone"] = "0550 12 34 56";
            // Settings changes reach disk only through Save; the reopened store reads them back.
            store.Save();
        }
        var reopened = Open();
        Assert.Equal("0550 12 34 56", reopened.Data.Settings["phone"]);
        var student = Assert.Single(reopened.GetRecords("students"));
        Assert.Equal(id, student.Id);
        Assert.Equal("سارة بن علي", student["name"]);
        Assert.StartsWith("STU-", student["code"]);
        // A field that was never set reads as "" instead of throwing.
        Assert.Equal("", student["missing"]);
    }

    [Fact]
    public void AnAccountWithTheAdministratorRoleOpensEveryModule()
    {
        var store = Open();
        store.SetRecords("users", [new DataRecord { ["username"] = "nadia", ["password"] = "secret", ["role"] = "admin" }]);
        Assert.True(store.IsAdministrator("nadia"));
        // The admin role yields one permission for each module in ModuleCatalog.All.
        Assert.Equal(ModuleCatalog.All.Count, store.PermissionsFor("nadia").Count);
    }

    [Fact]
    public void APasswordStoredAsItsHashSignsItsUserIn()
    {
        var store = Open();
        // The stored password is MobilePassword's hash, and ValidateLogin must accept the plain
        // text against it and refuse any other.
        store.SetRecords("users", [new DataRecord { ["username"] = "nadia", ["password"] = BraveVio.AndroidClient.MobilePassword.Hash("secret-pass") }]);
        Assert.True(store.ValidateLogin("nadia", "secret-pass"));
        Assert.False(store.ValidateLogin("nadia", "wrong-pass"));
    }

    [Fact]
    public void ABackupRestoresTheRecordsItHeld()
    {
        var store = Open();
        Student(store, "أمين");
        var backup = Path.Combine(_folder, "school.rsbackup");
        store.CreateBackup(backup);
        store.SetRecords("students", []);
        Assert.Empty(store.GetRecords("students"));

        store.RestoreBackup(backup);
        Assert.Equal("أمين", Assert.Single(store.GetRecords("students"))["name"]);
    }

    [Fact]
    public void DemoDataLoadsAndIsRemovedAgain()
    {
        var store = Open();
        var mine = Student(store, "تلميذ حقيقي");
        var loaded = DemoDataSeeder.Load(store);
        Assert.True(loaded.Students > 0 && loaded.Users == DemoDataSeeder.Accounts.Length);
        Assert.Contains(store.GetRecords("audit"), row => row["user"] == "finance");
        Assert.True(store.ValidateLogin("director", "director123"));

        DemoDataSeeder.Remove(store);
        Assert.Equal(0, DemoDataSeeder.Current(store).Total);
        // Remove takes away only demo rows: the student added before Load keeps its id and is the
        // only one left.
        Assert.Equal(mine.Id, Assert.Single(store.GetRecords("students")).Id);
    }

    [Fact]
    public void ARegistrationWritesItsPaymentAndRelations()
    {
        var store = Open();
        DemoDataSeeder.Load(store);
        var student = Student(store, "ياسين");
        var group = store.GetRecords("rotations").First();

        // 1500 and 500 give a net of 1000 (1500 − 500), which the assertions then find as the
        // payment amount and as the cashbox movement, linked through the payment's receipt.
        var result = RegistrationWorkflow.Create(store, student, group, "rotations", 1500, 500, "2026-02-10", "admin", "test");

        Assert.NotNull(result);
        Assert.Equal(1000, result.NetAmount);
        Assert.Equal("مسجل ومدفوع", store.GetRecord(result.Registration.Id)!["status"]);
        var payment = Assert.Single(store.GetRelated(result.Registration.Id, "registration-payment", "student-payments"));
        Assert.Equal("1000", payment["amount"]);
        Assert.Contains(store.GetRelated(student.Id, "student-group", "rotations"), row => row.Id == group.Id);
        Assert.Contains(store.GetRecords("cashbox-movements"), row => row["reference"] == payment["receipt"] && row["amount"] == "1000");
    }

    [Fact]
    public void ARegistrationWithNothingToPayIsRefusedAndWritesNothing()
    {
        var store = Open();
        var student = Student(store, "ياسين");
        var group = new DataRecord { Id = 99, ["name"] = "فوج" };
        // 500 against 700 would leave a net of −200, and the second call has an empty table name;
        // both return null, and no registration or payment is written.
        Assert.Null(RegistrationWorkflow.Create(store, student, group, "rotations", 500, 700, "", "admin", "test"));
        Assert.Null(RegistrationWorkflow.Create(store, student, group, "", 500, 0, "", "admin", "test"));
        Assert.Empty(store.GetRecords("registrations"));
        Assert.Empty(store.GetRecords("student-payments"));
    }
}
