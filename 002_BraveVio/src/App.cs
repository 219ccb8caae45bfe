using System.Windows;

namespace BraveVio;

/// <summary>
/// The start of the desktop program. The local cache of the school data lives in
/// OnlineDesktopSettings.CacheDirectory (%LOCALAPPDATA%\BraveVioOnline\Cache, or the folder named by
/// MIVABEX_ONLINE_DATA_DIR); the server is the one named in connection.json beside that folder.
/// </summary>
internal sealed class App : Application
{
    [STAThread]
    internal static void Main()
    {
        var app = new App();
        // A command that fails (a rejected transaction, a lost connection, a refused file) shows
        // its message and leaves the program running. When the server data had changed (409), the
        // fresh state is already installed, so the open screen is built again from it.
        app.DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            MessageBox.Show(args.Exception.GetBaseException().Message, AppIdentity.ShortName, MessageBoxButton.OK, MessageBoxImage.Warning);
            if (args.Exception.GetBaseException() is OnlineApiException { StatusCode: 409 })
                app.Windows.OfType<MainWindow>().FirstOrDefault(window => window.IsVisible)?.Reload();
        };
        var store = new DataStore(OnlineDesktopSettings.CacheDirectory, seedDemo: false);
        store.EnableOnline(OnlineDesktopSettings.ReadEndpoint());
        OnlineDesktopRuntime.Store = store;
        LocalSettings.Configure(store.Data.Settings);
        app.Run(new LoginWindow(store));
    }
}
