#if WINDOWS
using System.Windows;
using System.Windows.Controls;
#endif
using System.Text.Json;
using System.IO;

namespace BraveVio;

#if WINDOWS
/// <summary>Defers modal messages while the server transaction is open and replays them after commit/rollback.</summary>
internal static class OnlineDesktopRuntime
{
    private static readonly List<Action> CompletedActions = [];
    internal static DataStore? Store { get; set; }
    internal static bool IsExecuting { get; private set; }

    internal static void AfterCommit(Action action)
    {
        // Queued actions run only after a successful commit; a failed transaction discards them.
        if (IsExecuting) { CompletedActions.Add(action); return; }
        action();
    }

    internal static void Execute(Action action)
    {
        // Runs the action directly when already inside a transaction, offline, or awaiting a
        // password change, so nested calls join the outer transaction.
        if (IsExecuting || Store is null || !(Store.Online?.HasSession ?? false) || (Store.Online.Principal?.RequiresPasswordChange ?? false)) { action(); return; }
        IsExecuting = true;
        try
        {
            Store.RunAtomic(action);
            LocalSettings.Configure(Store.Data.Settings);
            // Cleared before replaying so deferred messages show immediately instead of being
            // queued again.
            IsExecuting = false;
            // Copied and cleared first so actions queued during replay don't modify the list being
            // iterated.
            var pending = CompletedActions.ToArray(); CompletedActions.Clear();
            foreach (var completed in pending) completed();
        }
        catch { CompletedActions.Clear(); throw; }
        finally { IsExecuting = false; }
    }

    internal static DataRecord ChooseCashbox(Window owner, DataStore store, bool outgoing, string source)
    {
        var boxes = store.GetRecords("cashboxes").Where(box => SecondaryWorkflowService.CanOperateBox(
            box, PermissionRuntime.CurrentUser, outgoing, source)).ToList();
        // Fails rather than prompting when the current user may operate no box for this direction
        // and source.
        if (boxes.Count == 0) throw new InvalidOperationException("لا يوجد صندوق مسموح لهذه العملية. يحدد المدير الصناديق والصلاحيات أولاً.");
        return boxes.Count == 1 ? boxes[0] : WorkspaceUi.ChooseRecord(owner, "اختيار صندوق العملية", boxes.Select(box => ("صندوق", box)));
    }
}

internal static class OnlineMessageBox
{
    internal static MessageBoxResult Show(string message, string caption = "BraveVio", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult result = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None)
    {
        // Only OK-only messages are deferred, since they need no answer; OK is returned at once.
        // Messages asking a question still show during the transaction.
        if (buttons == MessageBoxButton.OK && OnlineDesktopRuntime.IsExecuting) { OnlineDesktopRuntime.AfterCommit(() => MessageBox.Show(message, caption, buttons, icon, result, options)); return MessageBoxResult.OK; }
        return MessageBox.Show(message, caption, buttons, icon, result, options);
    }
    internal static MessageBoxResult Show(Window owner, string message, string caption = "BraveVio", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult result = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None)
    {
        if (buttons == MessageBoxButton.OK && OnlineDesktopRuntime.IsExecuting)
        {
            // The owner may have closed by commit time, so an ownerless box is used then.
            OnlineDesktopRuntime.AfterCommit(() => { if (owner.IsVisible) MessageBox.Show(owner, message, caption, buttons, icon, result, options); else MessageBox.Show(message, caption, buttons, icon, result, options); });
            return MessageBoxResult.OK;
        }
        return MessageBox.Show(owner, message, caption, buttons, icon, result, options);
    }
}
#endif

internal static class OnlineDesktopSettings
{
    internal const string DefaultEndpoint = "https://api.school.example";
    internal static string CacheDirectory => Path.Combine(Environment.GetEnvironmentVariable("MIVABEX_ONLINE_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppIdentity.DataFolderName), "Cache");
    /// <summary>
    /// connection.json sits beside the Cache folder, in its parent directory.
    /// </summary>
    private static string ConfigurationFile => Path.Combine(Path.GetDirectoryName(CacheDirectory)!, "connection.json");

    internal static string ReadEndpoint()
    {
        // Any missing file, bad JSON, missing key or invalid address falls back to the default
        // endpoint.
        try { if (File.Exists(ConfigurationFile)) { using var json = JsonDocument.Parse(File.ReadAllText(ConfigurationFile)); return ValidateEndpoint(json.RootElement.GetProperty("apiBaseUrl").GetString() ?? DefaultEndpoint); } } catch { }
        return DefaultEndpoint;
    }
    internal static string ValidateEndpoint(string value)
    {
        // Accepts only a bare HTTPS origin: no credentials, query, fragment or path beyond "/".
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/") throw new ArgumentException("اكتب عنوان الخادم الكامل بصيغة HTTPS، مثل https://api.school.example دون مسار إضافي.");
        // Returns scheme, host and port only, dropping the trailing slash.
        return uri.GetLeftPart(UriPartial.Authority);
    }
    internal static void SaveEndpoint(string endpoint) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationFile)!); File.WriteAllText(ConfigurationFile, JsonSerializer.Serialize(new { apiBaseUrl = ValidateEndpoint(endpoint) })); }
}
