/*
 * The sign-in form is built in code: server address, user name and password, plus a hidden panel
 * for setting a new password. SignIn checks the address, saves it and connects to it when it has
 * changed, and then logs in. When the server asks for a new password, SignIn locks the first
 * fields and shows the hidden panel. ChangePassword sends the password remembered from that
 * sign-in as the old one and then logs in with the new one. Both handlers finish through Start,
 * which configures permissions and the settings cache, opens MainWindow and closes this window. A
 * shared busy flag keeps both handlers from running at the same time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraveVio;

/// <summary>
/// Sign-in against the school server. The server address is kept in connection.json; a first
/// sign-in whose password must change sets a new one (12 characters at least) before the school
/// data opens, then signs in again with it.
/// </summary>
internal sealed class LoginWindow : Window
{
    internal LoginWindow(DataStore store)
    {
        Title = AppIdentity.ExecutableTitle; Width = 480; Height = 600; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft; Background = WorkspaceUi.BrushOf("#FFF3F5F6"); ResizeMode = ResizeMode.CanMinimize;
        var form = new StackPanel { Margin = new Thickness(8) };
        form.Children.Add(WorkspaceUi.Label(AppIdentity.ProductName, 20, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF006667")));
        form.Children.Add(WorkspaceUi.Label("مدرستك على الخادم • الإصدار " + AppIdentity.DisplayVersion, 12, null, WorkspaceUi.BrushOf("#FF65727A")));
        // Each call appends a label and a box to the form, so the order of the calls sets the
        // order of the fields.
        TextBox Text(string label, string value)
        {
            form.Children.Add(WorkspaceUi.Label(label, 13, FontWeights.SemiBold));
            var box = new TextBox { Height = 36, Text = value, VerticalContentAlignment = VerticalAlignment.Center };
            form.Children.Add(box);
            return box;
        }
        // The parent is a parameter so the new-password fields can go into the collapsed change
        // panel.
        PasswordBox Secret(string label, Panel parent)
        {
            parent.Children.Add(WorkspaceUi.Label(label, 13, FontWeights.SemiBold));
            var box = new PasswordBox { Height = 36, VerticalContentAlignment = VerticalAlignment.Center };
            parent.Children.Add(box);
            return box;
        }
        // The address of an existing connection comes first; otherwise the one saved on disk is
        // shown.
        var server = Text("عنوان الخادم (HTTPS)", store.Online?.BaseUrl ?? OnlineDesktopSettings.ReadEndpoint());
        // Left to right so that the address reads normally inside the right-to-left window.
        server.FlowDirection = FlowDirection.LeftToRight;
        var user = Text("اسم المستخدم", "");
        var password = Secret("كلمة المرور", form);
        // The sign-in button goes into its own panel so it can be hidden when the change panel
        // appears.
        var signIn = new StackPanel();
        form.Children.Add(signIn);
        var change = new StackPanel { Visibility = Visibility.Collapsed };
        change.Children.Add(WorkspaceUi.Label("الدخول الأول يتطلب كلمة مرور جديدة من 12 حرفًا على الأقل قبل فتح بيانات المدرسة.", 13, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FFB07345")));
        var next = Secret("كلمة المرور الجديدة", change);
        var repeat = Secret("التأكيد", change);
        form.Children.Add(change);
        var error = WorkspaceUi.Label("", 13, null, WorkspaceUi.BrushOf("#FFA42935"));
        form.Children.Add(error);
        Content = WorkspaceUi.Card(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, new Thickness(18), Brushes.White);
        // The handlers resume on the UI thread after each await, so this flag ignores clicks on
        // either button while a request is pending.
        var busy = false;
        // This is kept after the password box is cleared, because ChangePassword must send it as
        // the current password.
        var submittedPassword = "";

        void Start(OnlinePrincipal principal)
        {
            // The same grants as every server transaction configures (OnlineCoordinator.BeforeAtomic).
            PermissionRuntime.Configure(principal.IsAdmin, principal.PermissionKeys.Concat(
                principal.ModulePermissions.Select(module => module.StartsWith("module:") ? module : "module:" + module)),
                principal.UserName, principal.DisplayName);
            // The settings cache is filled from the store's data only after a successful sign-in.
            LocalSettings.Configure(store.Data.Settings);
            new MainWindow(store).Show();
            Close();
        }
        async void SignIn(object sender, RoutedEventArgs args)
        {
            if (busy) return;
            busy = true;
            error.Text = "جارٍ الاتصال بالخادم…";
            try
            {
                // A changed address is checked (HTTPS origin only), saved, and used from now on.
                var endpoint = OnlineDesktopSettings.ValidateEndpoint(server.Text);
                // The address is compared without regard to case. Only a new or different address
                // is saved and replaces the store's connection; otherwise the existing connection
                // is used again.
                if (store.Online is null || !store.Online.BaseUrl.Equals(endpoint, StringComparison.OrdinalIgnoreCase))
                {
                    OnlineDesktopSettings.SaveEndpoint(endpoint);
                    store.EnableOnline(endpoint);
                }
                submittedPassword = password.Password;
                var principal = await store.Online!.LoginAsync(user.Text.Trim(), submittedPassword);
                password.Clear();
                error.Text = "";
                if (principal.RequiresPasswordChange)
                {
                    signIn.Visibility = Visibility.Collapsed;
                    // The user name is locked because ChangePassword reads it again to sign in
                    // with the new password.
                    server.IsEnabled = user.IsEnabled = password.IsEnabled = false;
                    change.Visibility = Visibility.Visible;
                    return;
                }
                Start(principal);
            }
            catch (Exception ex) { password.Clear(); error.Text = ex.GetBaseException().Message; }
            finally { busy = false; }
        }
        async void ChangePassword(object sender, RoutedEventArgs args)
        {
            if (busy) return;
            // This check runs before busy is set, so a rejected entry, such as 11 characters or a
            // mismatched confirmation, leaves the form usable at once.
            if (next.Password.Length < 12 || next.Password != repeat.Password) { error.Text = "اكتب كلمة مرور من 12 حرفًا على الأقل مع تأكيد مطابق."; return; }
            busy = true;
            try
            {
                var newPassword = next.Password;
                // Changing the password ends the server session, so the user signs in again with
                // the new one.
                await store.Online!.ChangePasswordAsync(submittedPassword, newPassword);
                var principal = await store.Online.LoginAsync(user.Text.Trim(), newPassword);
                // The boxes are cleared only after both calls succeed; after an error they keep
                // their text so the user can retry.
                next.Clear(); repeat.Clear();
                Start(principal);
            }
            catch (Exception ex) { error.Text = ex.GetBaseException().Message; }
            finally { busy = false; }
        }
        var signInButton = WorkspaceUi.ActionButton("دخول", "#FF006667", SignIn, 400);
        // IsDefault lets the Enter key trigger sign-in.
        signInButton.IsDefault = true;
        signIn.Children.Add(signInButton);
        change.Children.Add(WorkspaceUi.ActionButton("حفظ كلمة المرور وبدء العمل", "#FF006667", ChangePassword, 400));
    }
}
