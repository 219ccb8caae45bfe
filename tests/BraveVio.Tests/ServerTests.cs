/*
 * Starts the school server in-process on a free local port, with a fresh data folder and a first
 * admin password. Each test then works with clients that keep their own local folders and go
 * online against that server. Admin handles the first-login rule once per test instance: the first
 * call logs in with the initial password and changes it, and every call then logs in with the new
 * one. Save adds a record by reading a module and writing it back, which sends an online write to
 * the server. LosesTransactionAnswers lets a transaction reach the server while the client sees a
 * failure.
 */
using System.Text.Json;
using BraveVio;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BraveVio.Tests;

/// <summary>
/// Disabling parallelization means this collection never runs at the same time as any other
/// collection.
/// </summary>
[CollectionDefinition(nameof(ServerTests), DisableParallelization = true)]
public sealed class ServerCollection;

/// <summary>
/// The online path end to end: client stores (DataStore + OnlineCoordinator) against the school
/// server's stand-in, run in-process on 127.0.0.1.
/// </summary>
[Collection(nameof(ServerTests))]
public sealed class ServerTests : IAsyncLifetime
{
    private const string FirstPassword = "first-admin-pass";
    private const string NewPassword = "changed-admin-pass";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravevio-server-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set in InitializeAsync, before any test body runs.
    /// </summary>
    private WebApplication _app = null!;
    private string _url = "";
    /// <summary>
    /// Starts false in every test, because xUnit makes a new instance per test and the server
    /// folder is new as well.
    /// </summary>
    private bool _changed;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; the bound address is read back from Urls after
        // start.
        _app = SchoolServer.Build(["--urls", "http://127.0.0.1:0", "--SchoolData", Path.Combine(_folder, "server"),
            "--AdminPassword", FirstPassword, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        // Single expects exactly one bound address, matching the one --urls value.
        _url = _app.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        // Disposes the server and clears the pools first, so the SQLite files can be deleted.
        await _app.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private DataStore Client(string name, HttpMessageHandler? handler = null)
    {
        var store = new DataStore(Path.Combine(_folder, name));
        // A handler from the test replaces the normal HTTP path; this is how the tests drop
        // transaction answers.
        if (handler is null) store.EnableOnline(_url); else store.EnableOnlineForTests(_url, handler);
        return store;
    }

    private async Task<DataStore> Admin(string name, HttpMessageHandler? handler = null)
    {
        var store = Client(name, handler);
        // Only the first admin client in a test changes the password; after that the first
        // password no longer works.
        if (!_changed)
        {
            await store.Online!.LoginAsync("admin", FirstPassword);
            await store.Online.ChangePasswordAsync(FirstPassword, NewPassword);
            _changed = true;
        }
        await store.Online!.LoginAsync("admin", NewPassword);
        return store;
    }

    /// <summary>
    /// Reads the whole module, appends the new record and writes the list back. The record is
    /// returned so tests can compare its Id.
    /// </summary>
    private static DataRecord Save(DataStore store, string module, string name)
    {
        var records = store.GetRecords(module);
        var record = new DataRecord { ["name"] = name };
        records.Add(record);
        store.SetRecords(module, records);
        return record;
    }

    [Fact]
    public async Task FirstAdminChangesThePasswordThenLogsInAgainAndSaves()
    {
        var store = Client("a");
        var first = await store.Online!.LoginAsync("admin", FirstPassword);
        // The first admin login must be flagged as an admin that needs a password change.
        Assert.True(first.IsAdmin && first.RequiresPasswordChange);
        await store.Online.ChangePasswordAsync(FirstPassword, NewPassword);
        // After the change, the old password is refused with 401.
        var old = await Assert.ThrowsAsync<OnlineApiException>(() => store.Online.LoginAsync("admin", FirstPassword));
        Assert.Equal(401, old.StatusCode);
        Assert.False((await store.Online.LoginAsync("admin", NewPassword)).RequiresPasswordChange);
        var student = Save(store, "students", "سارة");
        // The saved record keeps the Id it was given on the client.
        Assert.Equal(student.Id, Assert.Single(store.GetRecords("students")).Id);
    }

    [Fact]
    public async Task RegistrationOnOneClientReachesAnotherWithTheSameIds()
    {
        var a = await Admin("a");
        var student = Save(a, "students", "سارة");
        var group = Save(a, "rotations", "فوج الرياضيات");
        var result = RegistrationWorkflow.Create(a, student, group, "rotations", 1500, 0, "2025-10-01", "admin", "استقبال")!;

        // A second client with its own folder logs in and must see the same registration, payment
        // and relations, with matching Ids and number.
        var b = await Admin("b");
        var registration = Assert.Single(b.GetRecords("registrations"));
        Assert.Equal(result.Registration.Id, registration.Id);
        Assert.Equal(result.Registration["number"], registration["number"]);
        Assert.Equal(result.Payment!.Id, Assert.Single(b.GetRelated(registration.Id, "registration-payment", "student-payments")).Id);
        Assert.Equal(registration.Id, Assert.Single(b.GetRelated(student.Id, "student-registration", "registrations")).Id);
    }

    [Fact]
    public async Task StaleTransactionGets409AndChangesNothing()
    {
        Save(await Admin("a"), "students", "سارة");
        // A raw transport is used so that the transaction's base revision can be set by hand.
        using var transport = new OnlineTransport(_url, null);
        var login = await transport.SendAsync<OnlineLoginResult>(HttpMethod.Post, "api/auth/login", new { username = "admin", password = NewPassword });
        transport.Token = login.Token;
        var stale = new OnlineTransactionRequest
        {
            BaseRevision = login.State.Revision - 1,
            ServerEpoch = login.State.ServerEpoch,
            Operations = [new OnlineOperation { Kind = "set-records", Arguments = JsonSerializer.SerializeToElement(new { moduleKey = "students", records = Array.Empty<DataRecord>() }, OnlineTransport.Json) }]
        };
        var error = await Assert.ThrowsAsync<OnlineApiException>(() => transport.SendAsync<OnlineTransactionResult>(HttpMethod.Post, "api/transactions", stale));
        Assert.Equal(409, error.StatusCode);
        var state = await transport.SendAsync<OnlineState>(HttpMethod.Get, "api/state", null);
        // The revision is unchanged and the one saved student is still there, so the stale
        // request, which would have emptied students, was not applied.
        Assert.Equal(login.State.Revision, state.Revision);
        Assert.Single(state.Modules["students"]);
    }

    [Fact]
    public async Task LostAnswerIsSettledAtTheNextLogin()
    {
        // Wraps a real HttpClientHandler so requests still reach the server.
        var network = new LosesTransactionAnswers { InnerHandler = new HttpClientHandler() };
        var store = await Admin("a", network);
        var pending = Path.Combine(store.DataDirectory, "online-pending.json");
        network.Lose = true;
        // With answers lost, Save throws and leaves a pending file. No student shows locally, even
        // though the server received the transaction.
        Assert.Throws<InvalidOperationException>(() => Save(store, "students", "سارة"));
        Assert.True(File.Exists(pending));
        Assert.Empty(store.GetRecords("students"));

        network.Lose = false;
        // Logging in again must settle the pending transaction: the file is removed and the
        // server's student appears.
        await store.Online!.LoginAsync("admin", NewPassword);
        Assert.False(File.Exists(pending));
        Assert.Equal("سارة", Assert.Single(store.GetRecords("students"))["name"]);
    }

    [Fact]
    public async Task BackupIsDownloadedAndRestored()
    {
        var store = await Admin("a");
        Save(store, "students", "سارة");
        // The backup holds one student; the one saved afterwards must be gone after the restore.
        var backup = await store.Online!.DownloadServerBackupAsync();
        Save(store, "students", "ليلى");
        await store.Online.RestoreBackupAsync(backup);
        // Logs in again after the restore before reading students.
        await store.Online.LoginAsync("admin", NewPassword);
        Assert.Equal("سارة", Assert.Single(store.GetRecords("students"))["name"]);
    }

    [Fact]
    public async Task YearIsArchivedAndItsRecordsReadBack()
    {
        var store = await Admin("a");
        Save(store, "students", "سارة");
        // Archiving must produce exactly one year, whose students can be read back by its Id.
        await store.Online!.ArchiveYearAsync();
        var year = Assert.Single(await store.Online.ListYearsAsync());
        Assert.Equal("سارة", Assert.Single(await store.Online.ReadArchiveAsync(year.Id, "students"))["name"]);
    }

    [Fact]
    public async Task EmptyingTheSchoolReachesTheServerAfterABackupAndKeepsTheAdmin()
    {
        var store = await Admin("a");
        var student = Save(store, "students", "سارة");
        store.AddRelation(student.Id, Save(store, "rotations", "فوج").Id, "student-group");
        // EmptySchoolData returns a path that must exist, and the test expects the backup to be
        // written there.
        Assert.True(File.Exists(store.EmptySchoolData()));
        // A second client then sees no students and no relations, only the admin user, with the
        // data mode set to empty.
        var other = await Admin("b");
        Assert.Empty(other.GetRecords("students"));
        Assert.Empty(other.GetRelated(student.Id, "student-group", "rotations"));
        Assert.Equal("admin", Assert.Single(other.GetRecords("users"))["username"]);
        Assert.Equal("empty", other.Data.Settings["schoolDataMode"]);
        // The server's own folders are not handed to its clients.
        Assert.False(other.Data.Settings.ContainsKey("photosFolder"));
    }

    /// <summary>The server gets and commits the transaction; its answer never comes back.</summary>
    private sealed class LosesTransactionAnswers : DelegatingHandler
    {
        public bool Lose;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request is always sent first, so the server has handled it before the answer is
            // dropped.
            var response = await base.SendAsync(request, cancellationToken);
            // Only transaction requests are affected, and only while Lose is true; logins and
            // state reads pass through.
            if (!Lose || !request.RequestUri!.AbsolutePath.EndsWith("api/transactions")) return response;
            response.Dispose();
            throw new HttpRequestException("the answer was lost");
        }
    }
}
