using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BraveVio;

public sealed partial class OnlineCoordinator : IDisposable
{
    private readonly DataStore _store;
    private readonly OnlineTransport _transport;
    private readonly string _pendingPath;
    /// <summary>
    /// Operations gathered since BeforeAtomic; CommitAtomic sends them all as one transaction and
    /// then clears the list.
    /// </summary>
    private readonly List<OnlineOperation> _journal = new();
    private readonly Dictionary<string, string> _attachmentRefs = new(StringComparer.Ordinal);
    /// <summary>
    /// Snapshot of settings taken in BeforeAtomic, so a save-settings record carries only the keys
    /// whose values differ from it.
    /// </summary>
    private readonly Dictionary<string, string> _settingsBefore = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nesting depth of open BeginCall scopes: only the outermost call is journalled, and Record
    /// adds nothing while this is above zero.
    /// </summary>
    private int _suppression;
    /// <summary>
    /// Bumped by every Record, even a suppressed one, so a call scope can tell whether anything
    /// changed while it was open.
    /// </summary>
    private long _mutationVersion;
    /// <summary>
    /// Revision and epoch of the last installed state; they are sent as the transaction base and
    /// compared with the server in BeforeAtomic.
    /// </summary>
    private long _revision;
    private string _serverEpoch = "";
    /// <summary>
    /// Set only after a transaction is confirmed, so that AfterAtomicCommit deletes the pending
    /// file just in that case.
    /// </summary>
    private bool _committedPending;
    public string BaseUrl => _transport.BaseUrl;
    public OnlinePrincipal? Principal { get; private set; }
    public bool HasSession => Principal != null && _transport.Token != null;
    public long Revision => _revision;
    public string SourceModule { get; set; } = "";

    public OnlineCoordinator(DataStore store, string baseUrl) : this(store, baseUrl, null) { }
    /// <summary>
    /// The pending-request file lives in the store's data directory, next to the Attachments folder
    /// used below.
    /// </summary>
    internal OnlineCoordinator(DataStore store, string baseUrl, HttpMessageHandler? handler)
    {
        _store = store;
        _transport = new OnlineTransport(baseUrl, handler);
        _pendingPath = Path.Combine(store.DataDirectory, "online-pending.json");
    }

    public async Task<OnlinePrincipal> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // Clears any previous token, principal and journal before a new user signs in.
        Logout();
        var result = await _transport.SendAsync<OnlineLoginResult>(
            HttpMethod.Post, "api/auth/login", new { username, password }, cancellationToken).ConfigureAwait(false);
        // An empty token is rejected before any session state is set.
        if (string.IsNullOrWhiteSpace(result.Token))
            throw new InvalidOperationException("لم يرسل الخادم جلسة دخول صالحة.");
        _transport.Token = result.Token;
        Principal = result.Principal;
        // The flag is ORed, so either the principal or the login result can force a password
        // change.
        Principal.RequiresPasswordChange |= result.RequiresPasswordChange;
        // If installing the state or recovering a pending request fails, the session is dropped
        // again, so HasSession stays false after a failed login.
        try
        {
            await ApplyStateAsync(result.State, cancellationToken).ConfigureAwait(false);
            await RecoverPendingAsync(cancellationToken).ConfigureAwait(false);
            return Principal;
        }
        catch
        {
            Logout();
            throw;
        }
    }

    /// <summary>
    /// Clears only the session and journal; the installed data, revision, epoch and pending file
    /// are left as they are.
    /// </summary>
    public void Logout()
    {
        Principal = null;
        _transport.Token = null;
        _journal.Clear();
        _suppression = 0;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        RequireSession();
        // A pending request is dealt with before the fresh state is fetched and installed.
        await RecoverPendingAsync(cancellationToken).ConfigureAwait(false);
        var state = await _transport.SendAsync<OnlineState>(
            HttpMethod.Get, "api/state", null, cancellationToken).ConfigureAwait(false);
        await ApplyStateAsync(state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously and blocks on the network calls. It refuses to start while a first-login
    /// password change is due, then checks that the local copy is still current before it opens a
    /// journal.
    /// </summary>
    internal void BeforeAtomic()
    {
        RequireSession();
        RecoverPendingSync();
        if (Principal!.RequiresPasswordChange)
            throw new InvalidOperationException("غيّر كلمة مرور الدخول الأول قبل استخدام بيانات المدرسة.");
        // Module permissions get a "module:" prefix unless they already have one, e.g. "grades"
        // becomes "module:grades".
        PermissionRuntime.Configure(Principal!.IsAdmin, Principal.PermissionKeys.Concat(
            Principal.ModulePermissions.Select(m => m.StartsWith("module:") ? m : "module:" + m)),
            Principal.UserName, Principal.DisplayName);
        var current = _transport.SendAsync<OnlineState>(HttpMethod.Get, "api/state", null).GetAwaiter().GetResult();
        // If another change or a server restart moved the revision or epoch, the newer state is
        // installed and a 409 is thrown, so the edit has to be redone on current data.
        if (current.Revision != _revision || current.ServerEpoch != _serverEpoch)
        {
            ApplyStateSync(current);
            throw new OnlineApiException("تغيرت البيانات أو جلسة الخادم. تم تحديثها؛ افتح السجل مجددًا ثم أعد العملية.", 409);
        }
        // Resets the journal and nesting and snapshots settings, so this edit sends only its own
        // changes.
        _journal.Clear();
        _suppression = 0;
        _settingsBefore.Clear();
        foreach (var pair in _store.Data.Settings)
            _settingsBefore[pair.Key] = pair.Value;
    }

    internal void CommitAtomic()
    {
        // An empty journal sends nothing and writes no pending file.
        if (_journal.Count == 0) return;
        var request = new OnlineTransactionRequest
        {
            BaseRevision = _revision,
            ServerEpoch = _serverEpoch,
            SourceModule = SourceModule,
            Operations = _journal.ToList()
        };
        // Files are uploaded before the pending file is written, so the saved request already
        // holds attachment references and not local paths.
        ReplaceFileReferencesAsync(request).GetAwaiter().GetResult();
        var pending = new PendingRequest { UserName = Principal!.UserName, BaseUrl = BaseUrl, Request = request };
        // The request is on disk before it is sent, so it survives a lost reply.
        SavePending(pending);
        var sent = false;
        try
        {
            var result = _transport.SendAsync<OnlineTransactionResult>(
                HttpMethod.Post, "api/transactions", request).GetAwaiter().GetResult();
            // Set only once the server has answered; this decides below whether the pending file
            // may be dropped.
            sent = true;
            ApplyStateSync(result.State);
            // Each record the store lists as touched gets a copy of the values now installed for
            // the same id.
            foreach (var record in _store.OnlineTouched)
            {
                var committed = _store.GetRecord(record.Id);
                if (committed != null) record.Values = new Dictionary<string, string>(committed.Values, StringComparer.OrdinalIgnoreCase);
            }
            _committedPending = true;
            _journal.Clear();
        }
        catch (OnlineApiException) when (!sent)
        {
            File.Delete(_pendingPath);
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException || (sent && ex is OnlineApiException))
        {
            throw new InvalidOperationException(
                "تعذر تأكيد نتيجة الحفظ من الخادم. احتُفظ بالطلب لاستعادة نتيجته عند عودة الاتصال؛ لا تعِد إدخال العملية.", ex);
        }
    }

    /// <summary>
    /// Discards the journal but leaves any pending file on disk.
    /// </summary>
    internal void FailedAtomic()
    {
        _journal.Clear();
        _suppression = 0;
        _committedPending = false;
    }

    /// <summary>
    /// Deletes the pending file only after a confirmed commit; if the delete hits an IOException,
    /// the file stays and the flag is still cleared.
    /// </summary>
    internal void AfterAtomicCommit()
    {
        if (!_committedPending) return;
        try { File.Delete(_pendingPath); } catch (IOException) { }
        _committedPending = false;
    }

    internal IDisposable BeginCall(string service, string method, object? arguments)
    {
        // While the store is installing server state, calls are not journalled.
        if (_store.OnlineApplying) return Scope.Empty;
        RequireSession();
        OnlineOperation? operation = null;
        var before = _mutationVersion;
        // Post-increment: only the call that finds the depth at zero adds an entry; nested calls
        // just raise the depth.
        if (_suppression++ == 0)
        {
            operation = new OnlineOperation
            {
                Kind = "call",
                Service = service,
                Method = method,
                Arguments = JsonSerializer.SerializeToElement(arguments, OnlineTransport.Json)
            };
            _journal.Add(operation);
        }
        return new Scope(() =>
        {
            _suppression--;
            // If no Record ran during the scope, e.g. the version was 5 at the start and is still
            // 5 at dispose, the call entry is removed, so a call that changed nothing is not sent.
            if (operation != null && _mutationVersion == before) _journal.Remove(operation);
        });
    }

    internal void Record(string kind, object? arguments)
    {
        RequireSession();
        // Counted before the suppression check, so a Record inside a call still keeps that call's
        // journal entry.
        _mutationVersion++;
        if (_suppression > 0) return;
        // Settings are sent as a diff. With snapshot {A=1} and current {A=2,B=3}, values become
        // {A:2,B:3} and the snapshot is updated, so a later save in the same edit sends only newer
        // changes. Keys removed from settings are not sent.
        if (kind == "save-settings")
        {
            var changed = _store.Data.Settings.Where(p => !_settingsBefore.TryGetValue(p.Key, out var v) || v != p.Value)
                                .ToDictionary(p => p.Key, p => p.Value);
            if (changed.Count == 0) return;
            arguments = new { values = changed };
            foreach (var pair in changed) _settingsBefore[pair.Key] = pair.Value;
        }
        _journal.Add(new OnlineOperation
        {
            Kind = kind,
            Arguments = JsonSerializer.SerializeToElement(arguments, OnlineTransport.Json)
        });
    }

    private void RequireSession()
    {
        if (!HasSession) throw new InvalidOperationException("سجّل الدخول إلى خادم المدرسة أولًا.");
    }

    /// <summary>
    /// Writes a temporary file with write-through and a flush to disk, then moves it over the
    /// target, so the pending path holds either the old file or a complete new one.
    /// </summary>
    private void SavePending(PendingRequest pending)
    {
        var tmp = _pendingPath + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(fs, pending, OnlineTransport.Json);
            fs.Flush(true);
        }
        File.Move(tmp, _pendingPath, true);
    }

    /// <summary>
    /// Attachment references are resolved before install, so the store receives local paths;
    /// revision and epoch change only after the install succeeds.
    /// </summary>
    private async Task ApplyStateAsync(OnlineState state, CancellationToken cancellationToken = default)
    {
        await PrepareStateAsync(state, cancellationToken).ConfigureAwait(false);
        _store.InstallOnlineState(state);
        _revision = state.Revision;
        _serverEpoch = state.ServerEpoch;
    }

    private void ApplyStateSync(OnlineState state)
    {
        PrepareStateAsync(state).GetAwaiter().GetResult();
        _store.InstallOnlineState(state);
        _revision = state.Revision;
        _serverEpoch = state.ServerEpoch;
    }

    /// <summary>
    /// Rewrites every record value and setting in place through MaterializeAsync, rebuilding the
    /// path-to-reference map from scratch.
    /// </summary>
    private async Task PrepareStateAsync(OnlineState state, CancellationToken cancellationToken = default)
    {
        _attachmentRefs.Clear();
        foreach (var record in state.Modules.Values.SelectMany(r => r))
            foreach (var key in record.Values.Keys.ToArray())
                record.Values[key] = await MaterializeAsync(record.Values[key], state, cancellationToken).ConfigureAwait(false);
        foreach (var key in state.Settings.Keys.ToArray())
            state.Settings[key] = await MaterializeAsync(state.Settings[key], state, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> MaterializeAsync(string value, OnlineState state, CancellationToken cancellationToken)
    {
        if (!value.StartsWith("attachment://", StringComparison.Ordinal)) return value;
        var id = value["attachment://".Length..];
        // The id may hold only ASCII letters, digits and hyphens, so it cannot add directory parts
        // to the file name built below.
        if (id.Length == 0 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw new InvalidOperationException("مرجع المرفق غير صالح.");
        // A reference whose id is missing from the state's file list becomes an empty string.
        if (!state.Files.TryGetValue(id, out var meta)) return "";
        // Only the file-name part of the server's name is kept, so the file always lands directly
        // in the Attachments folder.
        var safeName = Path.GetFileName(meta.Name);
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "file.bin";
        var folder = Path.Combine(_store.DataDirectory, "Attachments");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, id + "-" + safeName);
        // A cached file is reused only if both its length and its SHA-256 match the metadata;
        // otherwise it is downloaded again.
        var stale = !File.Exists(path) || new FileInfo(path).Length != meta.Length;
        if (!stale) stale = !Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)))
            .Equals(meta.Sha256, StringComparison.OrdinalIgnoreCase);
        if (stale)
        {
            var bytes = await _transport.DownloadAsync("api/files/" + id, cancellationToken).ConfigureAwait(false);
            // Downloaded bytes are checked against the length and hash before anything is written.
            if (bytes.Length != meta.Length || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(meta.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("فشل فحص سلامة المرفق.");
            await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        }
        _attachmentRefs[path] = value;
        return path;
    }

    private async Task ReplaceFileReferencesAsync(OnlineTransactionRequest request)
    {
        foreach (var op in request.Operations)
        {
            // Each operation's arguments are parsed into a mutable tree, rewritten, and serialized
            // back into the operation.
            var node = JsonNode.Parse(op.Arguments.GetRawText());
            await ReplaceNodeAsync(node!).ConfigureAwait(false);
            op.Arguments = JsonSerializer.SerializeToElement(node, OnlineTransport.Json);
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively, passing every string at any depth through
    /// UploadIfLocalAsync; numbers, booleans and nulls are left alone.
    /// </summary>
    private async Task ReplaceNodeAsync(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            foreach (var key in obj.Select(p => p.Key).ToArray())
            {
                if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text))
                {
                    obj[key] = await UploadIfLocalAsync(text).ConfigureAwait(false);
                }
                else if (obj[key] is { } child)
                {
                    await ReplaceNodeAsync(child).ConfigureAwait(false);
                }
            }
        }
        else if (node is JsonArray array)
        {
            for (var i = 0; i < array.Count; i++)
            {
                if (array[i] is JsonValue value && value.TryGetValue<string>(out var text))
                    array[i] = await UploadIfLocalAsync(text).ConfigureAwait(false);
                else if (array[i] is { } child) await ReplaceNodeAsync(child).ConfigureAwait(false);
            }
        }
    }

    private async Task<string> UploadIfLocalAsync(string text)
    {
        // A path seen at install or already uploaded maps straight back to its reference.
        if (_attachmentRefs.TryGetValue(text, out var cached)) return cached;
        // Only absolute paths to existing files are considered; any other string is returned as it
        // is.
        if (!Path.IsPathFullyQualified(text) || !File.Exists(text)) return text;
        var full = Path.GetFullPath(text);
        // The separator is appended so that a sibling folder such as "Photos2" does not match
        // "Photos".
        if (!new[] { "Photos", "Fingerprints", "Attachments" }.Any(folder =>
            full.StartsWith(Path.Combine(_store.DataDirectory, folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            return text;
        // The whole file is read and sent as base64 inside the JSON body.
        var bytes = await File.ReadAllBytesAsync(full).ConfigureAwait(false);
        var uploaded = await _transport.SendAsync<UploadedFile>(
            HttpMethod.Post, "api/files", new { name = Path.GetFileName(full), contentBase64 = Convert.ToBase64String(bytes) }).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(uploaded.Id)) throw new InvalidOperationException("تعذر رفع المرفق.");
        cached = "attachment://" + uploaded.Id;
        // Caching under the full path lets repeats of the same file within a commit reuse this
        // upload.
        _attachmentRefs[full] = cached;
        return cached;
    }

    /// <summary>
    /// Limited to admins; returns the raw backup bytes from the server.
    /// </summary>
    public async Task<byte[]> DownloadServerBackupAsync(CancellationToken cancellationToken = default)
    {
        RequireSession();
        if (!Principal!.IsAdmin) throw new InvalidOperationException("هذه العملية للمدير العام.");
        return await _transport.DownloadAsync("api/backup", cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadBackupAsync(string path, CancellationToken cancellationToken = default)
    {
        var bytes = await DownloadServerBackupAsync(cancellationToken).ConfigureAwait(false);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        RequireSession();
        await _transport.SendAsync<JsonElement>(HttpMethod.Post, "api/auth/change-password",
            new { currentPassword, newPassword }, cancellationToken).ConfigureAwait(false);
        // After a successful change the session is dropped, so the user has to log in again.
        Logout();
    }

    public async Task RestoreBackupAsync(byte[] bytes, CancellationToken cancellationToken = default)
    {
        RequireSession();
        if (!Principal!.IsAdmin) throw new InvalidOperationException("الاستعادة للمدير العام.");
        await _transport.SendAsync<JsonElement>(HttpMethod.Post, "api/backup/restore",
            new { contentBase64 = Convert.ToBase64String(bytes) }, cancellationToken).ConfigureAwait(false);
        // After a restore the session is dropped, because the server data has been replaced.
        Logout();
    }

    public async Task ArchiveYearAsync(CancellationToken cancellationToken = default)
    {
        RequireSession();
        var result = await _transport.SendAsync<OnlineYearResult>(HttpMethod.Post, "api/years/archive", new { }, cancellationToken).ConfigureAwait(false);
        // The server's new state after archiving is installed at once.
        await ApplyStateAsync(result.State, cancellationToken).ConfigureAwait(false);
    }

    public async Task StartYearAsync(string year, CancellationToken cancellationToken = default)
    {
        RequireSession();
        var result = await _transport.SendAsync<OnlineYearResult>(HttpMethod.Post, "api/years/start", new { year }, cancellationToken).ConfigureAwait(false);
        await ApplyStateAsync(result.State, cancellationToken).ConfigureAwait(false);
    }

    public async Task<List<OnlineYearArchive>> ListYearsAsync(CancellationToken cancellationToken = default)
    {
        RequireSession();
        return await _transport.SendAsync<List<OnlineYearArchive>>(HttpMethod.Get, "api/years", null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<List<DataRecord>> ReadArchiveAsync(string id, string module, CancellationToken cancellationToken = default)
    {
        RequireSession();
        // Both id and module are URL-escaped before they go into the path and query.
        return await _transport.SendAsync<List<DataRecord>>(HttpMethod.Get,
            "api/years/" + Uri.EscapeDataString(id) + "/records?module=" + Uri.EscapeDataString(module), null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> ImportArchiveAsync(string id, string module, long[] ids, CancellationToken cancellationToken = default)
    {
        RequireSession();
        var result = await _transport.SendAsync<OnlineYearResult>(HttpMethod.Post,
            "api/years/" + Uri.EscapeDataString(id) + "/import", new { module, ids }, cancellationToken).ConfigureAwait(false);
        await ApplyStateAsync(result.State, cancellationToken).ConfigureAwait(false);
        // The count comes from the server's result, after the returned state has been installed.
        return result.Count;
    }

    public void Dispose() => _transport.Dispose();

    /// <summary>
    /// Runs its action once per Dispose call; Empty has no action and does nothing.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        public static readonly Scope Empty = new(null);
        private Action? _dispose;
        public Scope(Action? dispose) => _dispose = dispose;
        public void Dispose() => _dispose?.Invoke();
    }
    /// <summary>
    /// The request is stored with the user name and server URL it was made for.
    /// </summary>
    public sealed class PendingRequest
    {
        public string UserName { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public OnlineTransactionRequest Request { get; set; } = new();
    }
    private sealed class UploadedFile { public string Id { get; set; } = ""; }
}
