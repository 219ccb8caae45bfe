// Stand-in of the school server: the endpoints OnlineCoordinator calls, over the server's own DataStore.
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using BraveVio;
using BraveVio.AndroidClient;
using Microsoft.Data.Sqlite;

SchoolServer.Build(args).Run();

/// <summary>
/// Settings (command line <c>--Name value</c> or environment variable <c>Name=value</c>):
/// SchoolData (the DataStore folder), AdminUser (default "admin") and AdminPassword (the first admin's
/// first password; a random one is printed when it is missing). Every store change runs under one lock,
/// because PermissionRuntime is static.
/// </summary>
internal sealed class SchoolServer
{
    private static readonly string[] Services =
    [
        "FinancialWorkflow", "RegistrationWorkflow", "SessionGenerationService", "CashboxOnlineWorkflow",
        "LatePaymentWorkflow", "SecondaryWorkflowService", "RotationRoundService", "EmployeePayrollService",
        "TeacherCompensationService", "OnlineStudentWorkflow", "AndroidBusinessOnlineWorkflow"
    ];
    private static readonly string[] LocalOnly = ["defaultPassword", "photosFolder", "autoBackupPath"];
    private readonly object _gate = new();
    private readonly DataStore _store;
    private readonly string _statePath;
    private readonly string _adminUser;
    private readonly string? _adminPassword;
    private readonly Dictionary<string, string> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, OnlineFile> _fileMeta = new(StringComparer.Ordinal);
    private long _revision;
    private string _epoch = "";

    private SchoolServer(string dataDirectory, string adminUser, string? adminPassword)
    {
        _store = new DataStore(dataDirectory, seedDemo: false, importLegacyJson: false);
        _statePath = Path.Combine(_store.DataDirectory, "server-state.json");
        _adminUser = adminUser.Trim();
        _adminPassword = string.IsNullOrEmpty(adminPassword) ? null : adminPassword;
        if (File.Exists(_statePath))
        {
            var saved = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(_statePath));
            _revision = saved.GetProperty("revision").GetInt64();
            _epoch = saved.GetProperty("serverEpoch").GetString() ?? "";
        }
        else NewEpoch();
        EnsureAdmin();
    }

    internal static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        var settings = builder.Configuration;
        var server = new SchoolServer(
            settings["SchoolData"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveVioSchoolServer"),
            settings["AdminUser"] ?? "admin", settings["AdminPassword"]);
        var app = builder.Build();
        // Every error answers {"error": message}, which OnlineTransport turns into OnlineApiException.
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = ex switch
                {
                    ApiError error => error.Status,
                    InvalidOperationException or InvalidDataException or ArgumentException or JsonException or FormatException => 400,
                    _ => 500
                };
                await context.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });
        app.MapPost("api/auth/login", (LoginRequest body) => server.Login(body));
        app.MapPost("api/auth/change-password", (HttpContext context, PasswordChange body) => server.ChangePassword(context, body));
        app.MapGet("api/state", (HttpContext context) => server.Run(context, false, _ => server.State(), allowPendingChange: true));
        app.MapPost("api/transactions", (HttpContext context, OnlineTransactionRequest body) => server.Run(context, false, principal => server.Commit(principal, body)));
        app.MapPost("api/files", (HttpContext context, FileUpload body) => server.Run(context, false, _ => server.Upload(body)));
        app.MapGet("api/files/{id}", (HttpContext context, string id) => server.Run(context, false, _ => Results.Bytes(File.ReadAllBytes(server.FilePath(id)))));
        app.MapGet("api/backup", (HttpContext context) => server.Run(context, true, _ => Results.File(server.Backup(), "application/zip", "school.rsbackup")));
        app.MapPost("api/backup/restore", (HttpContext context, BackupUpload body) => server.Run(context, true, _ => server.Restore(body)));
        app.MapPost("api/years/archive", (HttpContext context) => server.Run(context, true, _ => server.ArchiveYear()));
        app.MapPost("api/years/start", (HttpContext context, YearStart body) => server.Run(context, true, _ => server.StartYear(body)));
        app.MapGet("api/years", (HttpContext context) => server.Run(context, true, _ => server.Years()));
        app.MapGet("api/years/{id}/records", (HttpContext context, string id, string module) =>
            server.Run(context, true, _ => server._store.ReadRecordsFromArchive(server.ArchivePath(id), module)));
        app.MapPost("api/years/{id}/import", (HttpContext context, string id, YearImport body) => server.Run(context, true, _ => server.Import(id, body)));
        return app;
    }

    private object Login(LoginRequest body)
    {
        lock (_gate)
        {
            var user = FindUser(body.Username ?? "");
            if (user is null || !Allowed(user) || user["password"].Length == 0 || !MobilePassword.Verify(body.Password ?? "", user["password"]))
                throw new ApiError(401, "اسم المستخدم أو كلمة المرور غير صحيحة.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _sessions[token] = user["username"];
            var principal = PrincipalFor(user);
            return new OnlineLoginResult { Token = token, Principal = principal, RequiresPasswordChange = principal.RequiresPasswordChange, State = State() };
        }
    }

    private object ChangePassword(HttpContext context, PasswordChange body) => Run(context, false, principal =>
    {
        var user = FindUser(principal.UserName)!;
        if (!MobilePassword.Verify(body.CurrentPassword ?? "", user["password"]))
            throw new ApiError(403, "كلمة المرور الحالية غير صحيحة.");
        if ((body.NewPassword ?? "").Length < 12) throw new ApiError(400, "كلمة المرور الجديدة 12 حرفًا على الأقل.");
        _store.RunAtomic(() =>
        {
            var users = _store.GetRecords("users");
            var row = users.First(record => record.Id == user.Id);
            row["password"] = MobilePassword.Hash(body.NewPassword!);
            row.Values.Remove("requiresPasswordChange");
            _store.SetRecords("users", users);
        });
        Bump();
        // The client drops its token after the change and signs in again.
        _sessions.Remove(context.Request.Headers.Authorization.ToString()["Bearer ".Length..].Trim());
        return new { };
    }, allowPendingChange: true);

    /// <summary>Checks the bearer token, then runs the action under the lock for the caller.</summary>
    private T Run<T>(HttpContext context, bool adminOnly, Func<OnlinePrincipal, T> action, bool allowPendingChange = false)
    {
        lock (_gate)
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
                !_sessions.TryGetValue(header["Bearer ".Length..].Trim(), out var userName) ||
                FindUser(userName) is not { } user || !Allowed(user))
                throw new ApiError(401, "انتهت جلسة الدخول؛ سجّل الدخول مجددًا.");
            var principal = PrincipalFor(user);
            if (principal.RequiresPasswordChange && !allowPendingChange)
                throw new ApiError(403, "غيّر كلمة مرور الدخول الأول قبل استخدام بيانات المدرسة.");
            if (adminOnly && !principal.IsAdmin) throw new ApiError(403, "هذه العملية للمدير العام.");
            return action(principal);
        }
    }

    private OnlineTransactionResult Commit(OnlinePrincipal principal, OnlineTransactionRequest request)
    {
        if (request.BaseRevision != _revision || request.ServerEpoch != _epoch)
            throw new ApiError(409, "تغيرت بيانات الخادم منذ آخر تحديث؛ حدّث البيانات ثم أعد العملية.");
        // The same permissions as the client's BeforeAtomic, for the workflows that read them.
        PermissionRuntime.Configure(principal.IsAdmin, principal.PermissionKeys.Concat(
            principal.ModulePermissions.Select(m => m.StartsWith("module:") ? m : "module:" + m)),
            principal.UserName, principal.DisplayName);
        _store.RunAtomic(() =>
        {
            foreach (var operation in request.Operations) Apply(principal, operation);
        });
        Bump();
        return new OnlineTransactionResult { State = State() };
    }

    private void Apply(OnlinePrincipal principal, OnlineOperation operation)
    {
        var arguments = Arguments(operation.Arguments);
        T Arg<T>(string name) => arguments.TryGetValue(name, out var value) ? value.Deserialize<T>(OnlineTransport.Json)! : default!;
        switch (operation.Kind)
        {
            case "set-records":
                var module = Arg<string>("moduleKey") ?? "";
                _store.SetRecords(module, Arg<List<DataRecord>>("records") ?? []);
                break;
            case "add-relation":
                _store.AddRelation(Arg<long>("sourceId"), Arg<long>("targetId"), Arg<string>("relationType") ?? "",
                    Arg<decimal>("amount"), Arg<string>("state") ?? "", Arg<string>("notes") ?? "");
                break;
            case "remove-relation":
                _store.RemoveRelation(Arg<long>("sourceId"), Arg<long>("targetId"), Arg<string>("relationType") ?? "");
                break;
            case "remove-relations":
                _store.RemoveRelationsFor(Arg<long>("recordId"));
                break;
            case "audit":
                _store.AppendAudit(principal.UserName, Arg<string>("action") ?? "", Arg<string>("module") ?? "", Arg<string>("details") ?? "");
                break;
            case "save-settings":
                foreach (var pair in Arg<Dictionary<string, string>>("values") ?? [])
                    if (!pair.Key.Equals("defaultPassword", StringComparison.OrdinalIgnoreCase)) _store.Data.Settings[pair.Key] = pair.Value;
                _store.Save();
                break;
            case "call":
                Call(operation.Service ?? "", operation.Method ?? "", arguments);
                break;
            default:
                throw new ApiError(400, "نوع عملية غير معروف: " + operation.Kind);
        }
    }

    /// <summary>Runs the same workflow method the client ran, its arguments bound by parameter name.</summary>
    private void Call(string service, string methodName, Dictionary<string, JsonElement> arguments)
    {
        var type = Services.Contains(service) ? typeof(DataStore).Assembly.GetType("BraveVio." + service) : null;
        var method = type?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == methodName && m.GetParameters() is [var first, ..] && first.ParameterType == typeof(DataStore))
            .Where(m => m.GetParameters().Skip(1).All(p => arguments.ContainsKey(p.Name!) || p.HasDefaultValue))
            .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault()
            ?? throw new ApiError(400, $"عملية غير معروفة: {service}.{methodName}");
        var values = method.GetParameters().Select((parameter, index) => index == 0 ? _store
            : arguments.TryGetValue(parameter.Name!, out var value) ? value.Deserialize(parameter.ParameterType, OnlineTransport.Json)
            : parameter.DefaultValue).ToArray();
        try { method.Invoke(null, values); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null) { ExceptionDispatchInfo.Throw(ex.InnerException); }
    }

    private static Dictionary<string, JsonElement> Arguments(JsonElement element)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (element.ValueKind == JsonValueKind.Object)
            foreach (var property in element.EnumerateObject()) result[property.Name] = property.Value;
        return result;
    }

    /// <summary>The whole store as the clients install it.</summary>
    private OnlineState State()
    {
        var state = new OnlineState { Revision = _revision, ServerEpoch = _epoch };
        // The server's own folders stay with it: a client keeps its photos and backups in its own folders.
        foreach (var setting in _store.Data.Settings.Where(s => !LocalOnly.Contains(s.Key, StringComparer.OrdinalIgnoreCase)))
            state.Settings[setting.Key] = setting.Value;
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _store.DatabaseFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, module_key, data_json FROM entity_records ORDER BY id DESC";
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                if (!state.Modules.TryGetValue(reader.GetString(1), out var records))
                    state.Modules[reader.GetString(1)] = records = [];
                records.Add(new DataRecord
                {
                    Id = reader.GetInt64(0),
                    Values = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(2)) ?? []
                });
            }
        command.CommandText = "SELECT id, source_id, target_id, relation_type, relation_date, amount, state, notes FROM entity_links ORDER BY id";
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                state.Links.Add(new RelationRecord(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetString(3),
                    DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    reader.GetDecimal(5), reader.GetString(6), reader.GetString(7)));
        // The id high-water mark: the clients number new records from here, as this store does.
        command.CommandText = "SELECT seq FROM sqlite_sequence WHERE name='entity_records'";
        state.IdentityFloor = command.ExecuteScalar() is long floor ? floor : 0;
        var folder = Path.Combine(_store.DataDirectory, "Attachments");
        if (Directory.Exists(folder))
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(path);
                if (name.IndexOf('-') != 32 || !name[..32].All(char.IsAsciiHexDigit)) continue;
                if (!_fileMeta.TryGetValue(path, out var meta))
                {
                    var bytes = File.ReadAllBytes(path);
                    _fileMeta[path] = meta = new OnlineFile { Name = name[33..], Length = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
                }
                state.Files[name[..32]] = meta;
            }
        return state;
    }

    /// <summary>Uploads are kept as Attachments/&lt;id&gt;-&lt;name&gt;, so the store's backups carry them.</summary>
    private object Upload(FileUpload body)
    {
        var id = Guid.NewGuid().ToString("N");
        var name = string.Concat(Path.GetFileName(body.Name ?? "").Select(c => char.IsLetterOrDigit(c) || c is '.' or '_' or '-' ? c : '_'));
        var folder = Path.Combine(_store.DataDirectory, "Attachments");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, id + "-" + (name.Length == 0 ? "file.bin" : name)), Convert.FromBase64String(body.ContentBase64 ?? ""));
        return new { id };
    }

    private string FilePath(string id)
    {
        var folder = Path.Combine(_store.DataDirectory, "Attachments");
        return id.Length == 32 && id.All(char.IsAsciiHexDigit) && Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, id + "-*").FirstOrDefault() ?? throw new ApiError(404, "المرفق غير موجود.")
            : throw new ApiError(404, "المرفق غير موجود.");
    }

    private byte[] Backup()
    {
        var path = Path.Combine(Path.GetTempPath(), "school-backup-" + Guid.NewGuid().ToString("N") + ".rsbackup");
        try
        {
            _store.CreateBackup(path);
            return File.ReadAllBytes(path);
        }
        finally { File.Delete(path); }
    }

    private object Restore(BackupUpload body)
    {
        var path = Path.Combine(Path.GetTempPath(), "school-restore-" + Guid.NewGuid().ToString("N") + ".rsbackup");
        try
        {
            File.WriteAllBytes(path, Convert.FromBase64String(body.ContentBase64 ?? ""));
            _store.RestoreBackup(path);
        }
        finally { File.Delete(path); }
        _fileMeta.Clear();
        EnsureAdmin();
        // A new epoch: every client holds data of the store that was replaced.
        NewEpoch();
        return new { };
    }

    private OnlineYearResult ArchiveYear()
    {
        _store.ArchiveCurrentAcademicYear();
        var state = State();
        return new OnlineYearResult { State = state, Count = state.Modules.Values.Sum(records => records.Count) };
    }

    private OnlineYearResult StartYear(YearStart body)
    {
        if (string.IsNullOrWhiteSpace(body.Year)) throw new ApiError(400, "اكتب السنة الجديدة.");
        var count = State().Modules.Values.Sum(records => records.Count);
        _store.StartNewAcademicYear(body.Year);
        Bump();
        return new OnlineYearResult { State = State(), Count = count };
    }

    private List<OnlineYearArchive> Years() => _store.AcademicYearArchives()
        .Select(path => Path.GetFileNameWithoutExtension(path))
        .Select(name => new OnlineYearArchive { Id = name, Name = name }).ToList();

    private string ArchivePath(string id) =>
        _store.AcademicYearArchives().FirstOrDefault(path => Path.GetFileNameWithoutExtension(path) == id)
        ?? throw new ApiError(404, "أرشيف السنة غير موجود.");

    private OnlineYearResult Import(string id, YearImport body)
    {
        var path = ArchivePath(id);
        var count = 0;
        _store.RunAtomic(() => count = _store.ImportRecordsFromArchive(path, body.Module ?? "", body.Ids ?? []));
        if (count > 0) Bump();
        return new OnlineYearResult { State = State(), Count = count };
    }

    private DataRecord? FindUser(string userName) => _store.GetRecords("users")
        .FirstOrDefault(user => user["username"].Equals(userName.Trim(), StringComparison.OrdinalIgnoreCase));

    // The login gate of the stores: the active flag and the status.
    private static bool Allowed(DataRecord user) =>
        user["active"] is not ("لا" or "0") && !user["active"].Equals("false", StringComparison.OrdinalIgnoreCase) &&
        !user["status"].Contains("معطل") && !user["status"].Contains("محظور");

    private OnlinePrincipal PrincipalFor(DataRecord user)
    {
        var name = user["username"];
        long.TryParse(user["teacherId"], out var teacherId);
        long.TryParse(user["employeeId"], out var employeeId);
        return new OnlinePrincipal
        {
            UserName = name,
            DisplayName = _store.UserDisplayName(name),
            IsAdmin = _store.IsAdministrator(name),
            PermissionKeys = _store.PermissionKeysFor(name).ToList(),
            ModulePermissions = _store.PermissionsFor(name).ToList(),
            TeacherId = teacherId,
            EmployeeId = employeeId,
            RequiresPasswordChange = user["requiresPasswordChange"] == "true"
        };
    }

    /// <summary>
    /// The first admin: a users record made from the settings, which must change its password at the
    /// first login. It is also the store's defaultUser, the account a new academic year keeps.
    /// </summary>
    private void EnsureAdmin()
    {
        if (FindUser(_adminUser) is not null) return;
        var password = _adminPassword ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
        if (_adminPassword is null) Console.WriteLine($"SchoolServer: first admin '{_adminUser}', first password: {password}");
        _store.RunAtomic(() =>
        {
            var users = _store.GetRecords("users");
            users.Add(new DataRecord
            {
                ["username"] = _adminUser, ["password"] = MobilePassword.Hash(password), ["displayName"] = "المدير العام",
                ["role"] = "مدير عام", ["active"] = "نعم", ["status"] = "نشط", ["requiresPasswordChange"] = "true"
            });
            _store.SetRecords("users", users);
            _store.Data.Settings["defaultUser"] = _adminUser;
            _store.Save();
        });
        Bump();
    }

    private void Bump()
    {
        _revision++;
        SaveServerState();
    }

    private void NewEpoch()
    {
        _epoch = Guid.NewGuid().ToString("N");
        SaveServerState();
    }

    private void SaveServerState() =>
        File.WriteAllText(_statePath, JsonSerializer.Serialize(new { revision = _revision, serverEpoch = _epoch }));

    private sealed class ApiError(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    private sealed record LoginRequest(string? Username, string? Password);
    private sealed record PasswordChange(string? CurrentPassword, string? NewPassword);
    private sealed record FileUpload(string? Name, string? ContentBase64);
    private sealed record BackupUpload(string? ContentBase64);
    private sealed record YearStart(string? Year);
    private sealed record YearImport(string? Module, long[]? Ids);
}
