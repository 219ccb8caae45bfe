using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace BraveVio;

/// <summary>
/// The window of a signed-in user and the owner of every workspace and dialog: the top bar (settings,
/// academic years, demo data, refresh, server backup and restore, update package, sign-out), the
/// module menu the user's permissions allow, and the open workspace with its header command.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly DataStore _store;
    private readonly ContentControl _host = new();
    private readonly TextBlock _title = WorkspaceUi.Label("", 22, FontWeights.SemiBold);
    private readonly StackPanel _headerActions = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _school = WorkspaceUi.Label("", 19, FontWeights.SemiBold, Brushes.White);
    private string _currentKey = "";

    internal MainWindow(DataStore store)
    {
        _store = store;
        Title = AppIdentity.ExecutableTitle + " • " + PermissionRuntime.CurrentDisplayName;
        Width = 1366; Height = 820; WindowState = WindowState.Maximized; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft; Background = WorkspaceUi.BrushOf("#FFF3F5F6");
        var root = new DockPanel();

        var topGrid = new Grid();
        topGrid.ColumnDefinitions.Add(new ColumnDefinition());
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var identity = new StackPanel();
        _school.Text = LocalSettings.Get("schoolName", AppIdentity.ProductName);
        identity.Children.Add(_school);
        identity.Children.Add(WorkspaceUi.Label($"{PermissionRuntime.CurrentDisplayName} ({PermissionRuntime.CurrentUser}) • {store.Online?.BaseUrl} • {AppIdentity.DisplayVersion}", 11, null, Brushes.White));
        topGrid.Children.Add(identity);
        var bar = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(TopButton("⌂ الرئيسية", (_, _) => GoHome()));
        // Settings, academic years, demo data and the update package are the administrator's.
        if (PermissionRuntime.IsAdministrator)
        {
            bar.Children.Add(TopButton("⚙ الإعدادات", (_, _) => Present("settings", "إعدادات البرنامج", SettingsWorkspaces.Create(this, _store, Audit("settings"), Saved, GoHome))));
            bar.Children.Add(TopButton("📅 السنوات الدراسية", (_, _) => Present("academic-years", "السنوات الدراسية", AcademicYearWorkspaces.Create(this, _store, Audit("academic-years"), GoHome))));
            bar.Children.Add(TopButton("◫ بيانات التجربة", (_, _) => Present("demo-data", "بيانات البداية والتجربة", DemoDataWorkspaces.Create(this, _store, Audit("demo-data"), GoHome, OpenModule))));
        }
        bar.Children.Add(TopButton("↻ تحديث", RefreshFromServer));
        if (PermissionRuntime.HasExtra("backup")) bar.Children.Add(TopButton("⇩ نسخة احتياطية", DownloadBackup));
        if (PermissionRuntime.HasExtra("restore")) bar.Children.Add(TopButton("⇧ استعادة نسخة", RestoreBackup));
        if (PermissionRuntime.IsAdministrator) bar.Children.Add(TopButton("⬆ حزمة تحديث", InstallUpdate));
        bar.Children.Add(TopButton("⎋ خروج", (_, _) => { _store.Online?.Logout(); FinishCentralLogout(); }));
        Grid.SetColumn(bar, 1);
        topGrid.Children.Add(bar);
        var top = new Border { Background = WorkspaceUi.BrushOf("#FF006667"), Padding = new Thickness(16, 8, 16, 8), Child = topGrid };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // The menu lists only the modules the user may open, grouped by category in catalogue order.
        var menu = new StackPanel { Margin = new Thickness(8) };
        foreach (var category in ModuleCatalog.All.Where(module => PermissionRuntime.CanModule(module.Key)).GroupBy(module => module.CategoryAr))
        {
            var heading = WorkspaceUi.Label(category.Key, 13, FontWeights.Bold, WorkspaceUi.BrushOf(category.First().Color));
            heading.Margin = new Thickness(6, 12, 6, 4);
            menu.Children.Add(heading);
            foreach (var module in category)
            {
                var entry = new Button
                {
                    Content = $"{module.Icon}   {module.TitleAr}",
                    Height = 34,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 0, 10, 0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                entry.Click += (_, _) => OpenModule(module.Key);
                menu.Children.Add(entry);
            }
        }
        var side = new Border { Width = 235, Background = Brushes.White, BorderBrush = WorkspaceUi.BrushOf("#FFE1E4E7"), BorderThickness = new Thickness(0, 0, 1, 0), Child = new ScrollViewer { Content = menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(side);

        var header = new DockPanel { Margin = new Thickness(16, 10, 16, 0) };
        DockPanel.SetDock(_headerActions, Dock.Right);
        header.Children.Add(_headerActions);
        header.Children.Add(_title);
        var workspace = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        workspace.Children.Add(header);
        workspace.Children.Add(_host);
        root.Children.Add(workspace);
        Content = root;
        GoHome();
    }

    /// <summary>
    /// Opens a module of the catalogue by the workspace kind of its blueprint.
    /// </summary>
    internal void OpenModule(string key)
    {
        var module = ModuleCatalog.Find(key);
        if (module is null || !PermissionRuntime.CanModule(module.Key))
        {
            OnlineMessageBox.Show(this, "لا تملك صلاحية فتح هذه البوابة.", AppIdentity.ShortName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Set before the workspace is built, since building may already write.
        if (_store.Online is not null) _store.Online.SourceModule = module.Key;
        var audit = Audit(module.Key);
        var currentUser = PermissionRuntime.CurrentUser;
        UIElement root = ModuleBlueprints.For(module.Key).Kind switch
        {
            WorkspaceKind.Reception => ReceptionWorkspaces.Create(this, _store, module, audit, OpenModule, currentUser),
            WorkspaceKind.Students => PeopleWorkspaces.CreateStudents(this, _store, module, audit),
            WorkspaceKind.Teachers => PeopleWorkspaces.CreateTeachers(this, _store, module, audit),
            WorkspaceKind.Employees => PeopleWorkspaces.CreateEmployees(this, _store, module, audit),
            WorkspaceKind.Badges => PeopleWorkspaces.CreateBadges(this, _store, module, audit),
            WorkspaceKind.Registrations => RegistrationWorkspaces.Create(this, _store, module, audit),
            WorkspaceKind.Finance => FinanceWorkspaces.Create(this, _store, module, audit),
            WorkspaceKind.Cashboxes => CashboxWorkspaces.Create(this, _store, module, audit, currentUser),
            WorkspaceKind.Notifications => SystemWorkspaces.CreateNotifications(this, _store, module, audit),
            WorkspaceKind.Absences => SystemWorkspaces.CreateAbsences(this, _store, module, audit),
            WorkspaceKind.Events => SystemWorkspaces.CreateEvents(this, _store, module, audit),
            WorkspaceKind.Users => SystemWorkspaces.CreateUsers(this, _store, module, audit),
            WorkspaceKind.Departments => SystemWorkspaces.CreateDepartments(this, _store, module, audit),
            WorkspaceKind.Scanner => SystemWorkspaces.CreateScanner(this, _store, module, audit),
            WorkspaceKind.AccessControl => SystemWorkspaces.CreateAccessControl(this, _store, module, audit),
            WorkspaceKind.Library => SystemWorkspaces.CreateLibrary(this, _store, module, audit),
            WorkspaceKind.Rooms => SystemWorkspaces.CreateRooms(this, _store, module, audit),
            WorkspaceKind.Vouchers => SystemWorkspaces.CreateVouchers(this, _store, module, audit),
            WorkspaceKind.Sms => SystemWorkspaces.CreateSms(this, _store, module, audit),
            WorkspaceKind.Analysis => SystemWorkspaces.CreateAnalysis(this, _store, module, audit),
            WorkspaceKind.Archive => SystemWorkspaces.CreateArchive(this, _store, module, audit),
            WorkspaceKind.Password => SystemWorkspaces.CreatePassword(this, _store, module, audit, currentUser),
            WorkspaceKind.Learning or WorkspaceKind.Stock => LearningStockWorkspaces.Create(this, _store, module, audit),
            _ => SystemWorkspaces.CreateRecords(this, _store, module, audit)
        };
        Present(module.Key, module.TitleAr, root);
        // Tabs and buttons the user's grants do not cover are hidden, the header command included.
        PermissionRuntime.Apply(root, module.Key);
        PermissionRuntime.Apply(_headerActions, module.Key);
    }

    /// <summary>
    /// Ends the local session after the server session has already ended (sign-out, a password
    /// change, a server restore): the grants are dropped, the screens are closed and the login
    /// window comes back. The server is not called.
    /// </summary>
    internal void FinishCentralLogout()
    {
        PermissionRuntime.Configure(false, Array.Empty<string>());
        if (_store.Online is not null) _store.Online.SourceModule = "";
        _host.Content = null;
        _headerActions.Children.Clear();
        // The window is hidden rather than closed at once: the command that ended the session may
        // still show its message over it. It closes with the login window that replaces it.
        Hide();
        var login = new LoginWindow(_store);
        login.Closed += (_, _) => Close();
        login.Show();
    }

    /// <summary>Builds the workspace of the current screen again from the store.</summary>
    internal void Reload()
    {
        if (ModuleCatalog.Find(_currentKey) is not null) OpenModule(_currentKey);
        else GoHome();
    }

    private void Present(string key, string title, UIElement root)
    {
        _currentKey = key;
        // The server journal names the screen each transaction came from.
        if (_store.Online is not null) _store.Online.SourceModule = key;
        _title.Text = title;
        _headerActions.Children.Clear();
        // A workspace may carry its main command in its Tag; it is shown beside the title.
        if (root is FrameworkElement { Tag: WorkspaceHeaderCommand command })
            _headerActions.Children.Add(WorkspaceUi.ActionButton(command.Text, command.Color, (_, _) => command.Execute(), 230));
        _host.Content = root;
    }

    private void GoHome()
    {
        var welcome = new StackPanel { Margin = new Thickness(10) };
        welcome.Children.Add(WorkspaceUi.Label(LocalSettings.Get("schoolName", AppIdentity.ProductName), 26, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF006667")));
        welcome.Children.Add(WorkspaceUi.Label($"مرحباً {PermissionRuntime.CurrentDisplayName}. اختر بوابة من القائمة لبدء العمل.", 15));
        welcome.Children.Add(WorkspaceUi.Label($"الخادم: {_store.Online?.BaseUrl}  •  السنة الدراسية: {LocalSettings.Get("academicYear", "")}  •  الإصدار {AppIdentity.DisplayVersion}", 12, null, WorkspaceUi.BrushOf("#FF65727A")));
        Present("", "الرئيسية", new ScrollViewer { Content = WorkspaceUi.Card(welcome, new Thickness(16)) });
    }

    private void Saved() => _school.Text = LocalSettings.Get("schoolName", AppIdentity.ProductName);

    private Action<string, string> Audit(string module) =>
        (action, details) => _store.AppendAudit(PermissionRuntime.CurrentUser, action, module, details);

    private async void RefreshFromServer(object sender, RoutedEventArgs args)
    {
        if (_store.Online is null) return;
        await _store.Online.RefreshAsync();
        LocalSettings.Configure(_store.Data.Settings);
        Saved();
        Reload();
    }

    private async void DownloadBackup(object sender, RoutedEventArgs args)
    {
        var dialog = new SaveFileDialog { FileName = $"bravevio-{DateTime.Now:yyyyMMdd-HHmm}.rsbackup", Filter = "نسخة احتياطية (*.rsbackup)|*.rsbackup|جميع الملفات (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        await _store.Online!.DownloadBackupAsync(dialog.FileName);
        OnlineMessageBox.Show(this, "حُفظت نسخة الخادم في:\n" + dialog.FileName, "النسخة الاحتياطية", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// A restore replaces the data of every device and ends the server session, so the local
    /// session ends too.
    /// </summary>
    private async void RestoreBackup(object sender, RoutedEventArgs args)
    {
        if (OnlineMessageBox.Show(this, "ستستبدل بيانات جميع الأجهزة ببيانات النسخة على الخادم. احتفظ بنسخة حالية أولًا. متابعة؟", "استعادة نسخة", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var dialog = new OpenFileDialog { Filter = "نسخة احتياطية (*.rsbackup;*.zip)|*.rsbackup;*.zip|جميع الملفات (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        await _store.Online!.RestoreBackupAsync(await File.ReadAllBytesAsync(dialog.FileName));
        OnlineMessageBox.Show(this, "استعيدت بيانات الخادم. سجّل الدخول من جديد.", "استعادة نسخة", MessageBoxButton.OK, MessageBoxImage.Information);
        FinishCentralLogout();
    }

    /// <summary>
    /// Checks a local update package, then hands it to the installer script, which waits for this
    /// program to close, replaces its files and starts it again.
    /// </summary>
    private void InstallUpdate(object sender, RoutedEventArgs args)
    {
        var dialog = new OpenFileDialog { Filter = $"حزمة تحديث (*{AppIdentity.UpdateExtension};*.zip)|*{AppIdentity.UpdateExtension};*.zip" };
        if (dialog.ShowDialog(this) != true) return;
        var update = LocalUpdateService.PreparePackage(dialog.FileName, AppIdentity.CurrentVersion, _store.DataDirectory);
        try
        {
            if (OnlineMessageBox.Show(this, $"تثبيت الإصدار {update.Version}؟ سيُغلق البرنامج ثم يُعاد تشغيله بعد التحديث.", "تحديث البرنامج", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                LocalUpdateService.Cleanup(update);
                return;
            }
            LocalUpdateService.LaunchInstaller(update, _store.DataDirectory, AppContext.BaseDirectory, AppIdentity.ExecutablePath);
        }
        catch
        {
            LocalUpdateService.Cleanup(update);
            throw;
        }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Top-bar commands act on the session itself (sign-out, refresh, backup), so they run outside
    /// OnlineDesktopRuntime.Execute: they must work even when no transaction can open.
    /// </summary>
    private static Button TopButton(string text, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = text,
            Height = 34,
            Margin = new Thickness(3),
            Padding = new Thickness(10, 0, 10, 0),
            Background = WorkspaceUi.BrushOf("#FF0B8A8B"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        button.Click += click;
        return button;
    }
}
