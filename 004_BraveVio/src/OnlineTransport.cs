/*
 * Sends requests to a school server over HTTP and defines the JSON shapes exchanged with it: login
 * results, the full store state, journaled operations and transaction requests. SendAsync and
 * DownloadAsync both go through SendRawAsync, which attaches the current Token and a serialized
 * body, so callers only ever receive successful responses. Token is mutable state read on every
 * request, so it must be set before calls that need authorization. RecoverPendingAsync uses this
 * transport to read api/state and, when needed, to repost a saved transaction to api/transactions.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BraveVio;

/// <summary>
/// HTTP client of the school server: JSON bodies in camelCase, the login token as a bearer header,
/// and every answer outside 2xx turned into an <see cref="OnlineApiException"/> with the server's message.
/// </summary>
internal sealed class OnlineTransport : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching on read; the same options
    /// serialize requests, read responses and read the pending file, so all three agree on naming.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _client;

    internal OnlineTransport(string baseUrl, HttpMessageHandler? handler)
    {
        // All trailing slashes are trimmed and exactly one is added back, e.g. ".../school//"
        // becomes ".../school/", so relative paths such as api/state resolve under the base path
        // instead of replacing its last segment.
        BaseUrl = baseUrl.TrimEnd('/');
        // Passing false keeps a supplied handler alive when the client is disposed, leaving it
        // owned by the caller.
        _client = handler is null ? new HttpClient() : new HttpClient(handler, false);
        _client.BaseAddress = new Uri(BaseUrl + "/");
    }

    internal string BaseUrl { get; }
    /// <summary>
    /// Null sends no Authorization header at all.
    /// </summary>
    internal string? Token { get; set; }

    internal async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken = default)
    {
        using var response = await SendRawAsync(method, path, body, cancellationToken).ConfigureAwait(false);
        var result = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
        // A body that is the JSON literal null deserializes to null and is reported as an
        // OnlineApiException carrying the success status code.
        return result ?? throw new OnlineApiException("أرسل الخادم ردًا فارغًا.", (int)response.StatusCode);
    }

    internal async Task<byte[]> DownloadAsync(string path, CancellationToken cancellationToken = default)
    {
        using var response = await SendRawAsync(HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false);
        // The response is disposed after the read, so the whole body is buffered in memory first.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // The request is disposed on return, while a successful response is handed to the caller,
        // who must dispose it.
        using var request = new HttpRequestMessage(method, path);
        if (Token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // The runtime type is serialized, so properties of the actual object are written rather
        // than none from the static object type.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;
        // Failed responses never reach the caller, so they are read and disposed here.
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // ErrorMessage returns null only for a blank body; then the fallback names the code,
            // e.g. an empty 403 reply yields a message ending in (403).
            throw new OnlineApiException(ErrorMessage(text) ?? $"رفض الخادم الطلب ({(int)response.StatusCode}).", (int)response.StatusCode);
        }
    }

    /// <summary>The "error" or "message" field of a JSON error body, else the body itself.</summary>
    private static string? ErrorMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var json = JsonDocument.Parse(text);
            // Names are tried in order and the first string-valued one wins, e.g. with both
            // message and error present, error is used.
            foreach (var name in new[] { "error", "message", "detail", "title" })
                if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
        }
        catch (JsonException) { }
        // Reached for invalid JSON, a non-object root, or an object without a string field among
        // the four names.
        return text;
    }

    public void Dispose() => _client.Dispose();
}

public sealed class OnlineApiException(string message, int statusCode) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public sealed class OnlinePrincipal
{
    public string UserName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsAdmin { get; set; }
    public List<string> PermissionKeys { get; set; } = [];
    public List<string> ModulePermissions { get; set; } = [];
    public long TeacherId { get; set; }
    public long EmployeeId { get; set; }
    public bool RequiresPasswordChange { get; set; }
}

public sealed class OnlineLoginResult
{
    public string? Token { get; set; }
    public OnlinePrincipal Principal { get; set; } = new();
    public bool RequiresPasswordChange { get; set; }
    public OnlineState State { get; set; } = new();
}

/// <summary>The whole server store, as a client installs it.</summary>
public sealed class OnlineState
{
    public long Revision { get; set; }
    public string ServerEpoch { get; set; } = "";
    public long IdentityFloor { get; set; }
    /// <summary>
    /// Setting and module keys match case-insensitively, while file keys stay ordinal.
    /// </summary>
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<DataRecord>> Modules { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<RelationRecord> Links { get; set; } = [];
    public Dictionary<string, OnlineFile> Files { get; set; } = new(StringComparer.Ordinal);
}

public sealed class OnlineFile
{
    public string Name { get; set; } = "";
    public long Length { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>One journaled change: a store primitive, or a workflow "call" that the server runs again.</summary>
public sealed class OnlineOperation
{
    public string Kind { get; set; } = "";
    public string? Service { get; set; }
    public string? Method { get; set; }
    public JsonElement Arguments { get; set; }
}

public sealed class OnlineTransactionRequest
{
    /// <summary>
    /// Together with ServerEpoch this identifies the server state the operations were built on;
    /// RecoverPendingAsync compares both before resending.
    /// </summary>
    public long BaseRevision { get; set; }
    public string ServerEpoch { get; set; } = "";
    public string SourceModule { get; set; } = "";
    public List<OnlineOperation> Operations { get; set; } = [];
}

public sealed class OnlineTransactionResult
{
    public OnlineState State { get; set; } = new();
}

public sealed class OnlineYearResult
{
    public OnlineState State { get; set; } = new();
    public int Count { get; set; }
}

public sealed class OnlineYearArchive
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed partial class OnlineCoordinator
{
    /// <summary>
    /// Settles the request that online-pending.json kept when its answer was lost. While the
    /// server still stands on the request's base (same revision and epoch), it never applied it,
    /// so it is sent again; otherwise the server has moved on and the file is dropped. Either way
    /// the server's state is installed. A file of another user or server is left alone.
    /// </summary>
    private async Task RecoverPendingAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_pendingPath)) return;
        var pending = JsonSerializer.Deserialize<PendingRequest>(
            await File.ReadAllTextAsync(_pendingPath, cancellationToken).ConfigureAwait(false), OnlineTransport.Json);
        if (pending is null || pending.UserName != Principal?.UserName || pending.BaseUrl != BaseUrl) return;
        var state = await _transport.SendAsync<OnlineState>(HttpMethod.Get, "api/state", null, cancellationToken).ConfigureAwait(false);
        // Both must match: an equal revision under a different epoch counts as the server having
        // moved on.
        if (state.Revision == pending.Request.BaseRevision && state.ServerEpoch == pending.Request.ServerEpoch)
        {
            try
            {
                state = (await _transport.SendAsync<OnlineTransactionResult>(
                    HttpMethod.Post, "api/transactions", pending.Request, cancellationToken).ConfigureAwait(false)).State;
            }
            catch (OnlineApiException)
            {
                // A rejected resend deletes the file before rethrowing, so the same request is not
                // tried again and no state is installed.
                File.Delete(_pendingPath);
                throw;
            }
        }
        await ApplyStateAsync(state, cancellationToken).ConfigureAwait(false);
        // Deletion comes only after the state is installed, so a failure while installing leaves
        // the file for a later attempt.
        File.Delete(_pendingPath);
    }

    /// <summary>
    /// Blocks the calling thread until recovery finishes; exceptions surface unwrapped through
    /// GetResult.
    /// </summary>
    private void RecoverPendingSync() => RecoverPendingAsync().GetAwaiter().GetResult();
}
