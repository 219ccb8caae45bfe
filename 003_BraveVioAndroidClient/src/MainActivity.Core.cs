/*
 * Drives the activity's startup and builds every page in code. It chooses which data folder backs
 * Store: the online folder, a demo folder, or a private copy of an earlier local school folder.
 * Screen rebuilds the whole page, a header plus a scrolling Body, and then runs a build callback.
 * That callback fills Body through Text, ActionButton, Input and Choices, which take their theme
 * colours and font scale from Store settings. Rows narrows a module's records to what the
 * signed-in user may see, and CanAccessGroup reuses that filter. OnCreate loads Store before
 * anything else reads it, then shows the login page and schedules the automatic backup.
 */
namespace BraveVio.AndroidClient;

using System.Globalization;
using Android.App;

public partial class MainActivity : Activity
{
    /// <summary>
    /// Builds a copy of the old "school" folder in "previous-school-copy" on a worker thread, so
    /// the original is only ever read. It then rewrites stored paths to point into the copy. Store
    /// is replaced only if every step succeeds; on any exception Store keeps its old value and the
    /// message is shown in an alert.
    /// </summary>
    private async void OpenPreviousLocalSchool()
    {
        try
        {
            var original = Path.Combine(FilesDir!.AbsolutePath, "school");
            var copy = Path.Combine(FilesDir.AbsolutePath, "previous-school-copy");
            Store = await Task.Run(() =>
            {
                Directory.CreateDirectory(copy);
                // The source database is opened ReadOnly. BackupDatabase then copies its full
                // contents into the target file inside the copy folder.
                using (var source = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = Path.Combine(original, AppIdentity.DatabaseFileName),
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                }.ToString()))
                using (var target = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = Path.Combine(copy, AppIdentity.DatabaseFileName),
                }.ToString()))
                {
                    source.Open();
                    target.Open();
                    source.BackupDatabase(target);
                }
                // Only these three folders are copied, and a folder that does not exist is
                // skipped. Copies overwrite existing files, so running the migration again
                // refreshes the copy.
                foreach (var folder in new[] { "Photos", "Fingerprints", "Attachments" })
                {
                    var source = Path.Combine(original, folder);
                    if (!Directory.Exists(source))
                        continue;
                    foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                    {
                        // Keeps the subfolder layout, e.g. school/Photos/a/b.jpg becomes
                        // previous-school-copy/Photos/a/b.jpg.
                        var destination = Path.Combine(copy, folder, Path.GetRelativePath(source, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        File.Copy(file, destination, true);
                    }
                }
                var local = new DataStore(copy);
                // The settings and record rewrites, and the final Save, all run inside one
                // RunAtomic call on the copied store.
                local.RunAtomic(() =>
                {
                    // The keys are snapshotted first so the loop can assign values while it walks
                    // them.
                    foreach (var key in local.Data.Settings.Keys.ToArray())
                    {
                        var value = local.Data.Settings[key];
                        // The separator is part of the prefix, so a sibling such as "school-old"
                        // is not matched; the comparison ignores case. Slicing at original.Length
                        // keeps the separator, so ".../school/Photos/1.jpg" becomes
                        // ".../previous-school-copy/Photos/1.jpg".
                        if (value.StartsWith(original + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            local.Data.Settings[key] = copy + local.Data.Settings[key][original.Length..];
                    }
                    foreach (var moduleKey in local.Data.Modules.Keys.ToArray())
                    {
                        var records = local.GetRecords(moduleKey);
                        // SetRecords is called only for modules where at least one value was
                        // rewritten.
                        var changed = false;
                        foreach (var row in records)
                            foreach (var key in row.Values.Keys.ToArray())
                            {
                                var value = row[key];
                                if (!value.StartsWith(original + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                row[key] = copy + row[key][original.Length..];
                                changed = true;
                            }
                        if (changed)
                            local.SetRecords(moduleKey, records);
                    }
                    local.Save();
                });
                return local;
            });
            // The flags change only after the copy has loaded, so a failed migration leaves the
            // current mode untouched.
            _legacyMode = true;
            _demoMode = false;
            ShowLogin();
        }
        catch (Exception exception)
        {
            Alert(exception.Message);
        }
    }

    private async void ReturnToOnlineSchool()
    {
        try
        {
            _legacyMode = false;
            _demoMode = false;
            // Clears both modes and reopens the "online-school" folder. The store is configured
            // before the login page is shown.
            Store = await Task.Run(() => new DataStore(Path.Combine(FilesDir!.AbsolutePath, "online-school")));
            ConfigureOnlineStore();
            ShowLogin();
        }
        catch (Exception exception) { Alert(exception.Message); }
    }

    /// <summary>
    /// The page is not pushed to history. Export writes a backup into the cache folder on a worker
    /// thread, then streams that file into the document the user creates.
    /// </summary>
    private void ShowLegacyMigration() => Screen("نقل بيانات النسخة المحلية السابقة", () =>
    {
        Text("فتحنا نسخة مستقلة من البيانات السابقة للتصدير. احفظ ملف النسخة ثم استعده من حساب مدير الخادم عند نشره.");
        ActionButton("تصدير البيانات المحلية السابقة كاملة", async () =>
        {
            try
            {
                var path = Path.Combine(CacheDir!.AbsolutePath, "previous-local-school.rsbackup");
                await Task.Run(() => Store.CreateBackup(path));
                CreateDocument("application/zip", "previous-local-school.rsbackup", stream =>
                {
                    using var source = File.OpenRead(path);
                    source.CopyTo(stream);
                });
            }
            catch (Exception exception) { Alert(exception.Message); }
        });
        ActionButton("العودة إلى اتصال الخادم", ReturnToOnlineSchool);
    }, false);
    /// <summary>
    /// Reads true when the theme setting contains the Arabic word for dark. With no Store yet, for
    /// example on the loading page, it is false, so early pages are light.
    /// </summary>
    private bool DarkTheme => Store != null && Store.Data.Settings.GetValueOrDefault("theme", "").Contains("داكن", StringComparison.Ordinal);
    /// <summary>
    /// A theme containing the Arabic word for violet gives the violet accent; every other value,
    /// and a null Store, gives Teal.
    /// </summary>
    private string Accent => Store != null && Store.Data.Settings.GetValueOrDefault("theme", "").Contains("بنفسج", StringComparison.Ordinal) ? "#7652A7" : Teal;
    /// <summary>
    /// uiScale is a percentage clamped to 75–160. For example 120 gives 1.2, 50 gives 0.75, 200
    /// gives 1.6, and a missing value gives 100, so 1.0.
    /// </summary>
    private float FontScale => Store == null ? 1f : (float)Math.Clamp(Numeric(Store.Data.Settings.GetValueOrDefault("uiScale", "100")) / 100m, .75m, 1.6m);

    protected override async void OnCreate(Android.OS.Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        Window?.SetSoftInputMode(Android.Views.SoftInput.AdjustResize);
        try
        {
            var preferences = GetPreferences(Android.Content.FileCreationMode.Private);
            // On the first launch without the "online110Opened" marker, demo mode is forced off
            // once and the marker is stored. Later launches then honour the saved demoMode value.
            if (!preferences.GetBoolean("online110Opened", false))
                preferences.Edit().PutBoolean("demoMode", false).PutBoolean("online110Opened", true).Apply();
            // Apply updates the in-memory preferences at once, so this read already sees the value
            // written above.
            _demoMode = GetPreferences(Android.Content.FileCreationMode.Private).GetBoolean("demoMode", false);
            Screen("فتح البرنامج", () => Text("جارٍ تحميل بيانات المدرسة…"), false);
            // The demo store lives in its own "demo" folder, apart from "online-school".
            Store = await Task.Run(() => new DataStore(Path.Combine(FilesDir!.AbsolutePath, _demoMode ? "demo" : "online-school"), _demoMode));
            // The activity may have finished while the store was loading, and then no further
            // views or handlers are set up.
            if (IsFinishing || IsDestroyed)
                return;
            ConfigureOnlineStore();
            ReadExtraDefinitions();
            ShowLogin();
            // The handler must exist before ScheduleAutomaticBackup, and it is bound to the main
            // looper.
            _backupHandler = new Android.OS.Handler(Android.OS.Looper.MainLooper!);
            ScheduleAutomaticBackup();
        }
        catch (Exception exception)
        {
            // Any startup failure replaces the page with the message and a retry button that
            // recreates the activity.
            Screen("تعذر فتح البرنامج", () =>
            {
                Text(exception.Message);
                ActionButton("إعادة المحاولة", () => Recreate());
            }, false);
        }
    }

    protected override void OnPause()
    {
        // Records when the app left the foreground. OnResume uses it for the inactivity logout.
        _pausedAt = DateTime.UtcNow;
        base.OnPause();
    }

    protected override void OnDestroy()
    {
        // Pending backup callbacks are removed before disposal so none run after the activity is
        // gone.
        _backupHandler?.RemoveCallbacksAndMessages(null);
        _backupHandler?.Dispose();
        base.OnDestroy();
    }

    protected override void OnResume()
    {
        base.OnResume();
        // default means the activity was never paused. The logout applies only when a user is
        // signed in and more than ten minutes have passed.
        if (_pausedAt != default && DateTime.UtcNow - _pausedAt > TimeSpan.FromMinutes(10) && UserName.Length > 0)
            LogOut();
    }

    /// <summary>
    /// GetProperty throws if "submoduleDefinitions" is absent, and OnCreate's catch then reports
    /// it. Entries whose key is not a string, is empty or holds a double quote are skipped. A field
    /// needs a string key; its label falls back to the key, and its kind falls back to "text".
    /// </summary>
    private void ReadExtraDefinitions()
    {
        using var stream = Assets!.Open("catalog.json");
        using var document = System.Text.Json.JsonDocument.Parse(stream);
        foreach (var definition in document.RootElement.GetProperty("submoduleDefinitions").EnumerateArray())
        {
            if (!definition.TryGetProperty("key", out var keyElement) || keyElement.ValueKind != System.Text.Json.JsonValueKind.String)
                continue;
            var key = keyElement.GetString() ?? "";
            if (key.Length == 0 || key.Contains('"')) continue;
            var fields = new List<FieldDefinition>();
            if (definition.TryGetProperty("fields", out var fieldArray))
                foreach (var field in fieldArray.EnumerateArray())
                    if (field.TryGetProperty("key", out var fieldKey) && fieldKey.ValueKind == System.Text.Json.JsonValueKind.String)
                        fields.Add(new(fieldKey.GetString()!, field.TryGetProperty("label", out var label) ? label.GetString() ?? fieldKey.GetString()! : fieldKey.GetString()!, field.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "text" : "text"));
            // A definition with no usable fields is dropped. For duplicate keys, TryAdd keeps the
            // first one.
            if (fields.Count > 0)
                _extraDefinitions.TryAdd(key, new(key, key, key, "", "", "", "", fields));
        }
    }

    /// <summary>
    /// With remember set, the current screen is pushed to _history before it is replaced so Back
    /// can rebuild it. A pending _nextAccessModule is used once; when it is null, the previous
    /// module carries over.
    /// </summary>
    internal void Screen(string title, Action build, bool remember = true)
    {
        if (remember && _activeScreen is { } active)
            _history.Push(active);
        _activeAccessModule = _nextAccessModule ?? _activeAccessModule;
        _nextAccessModule = null;
        _activeScreen = (title, build, _activeAccessModule!);
        _current = build;
        _page = new Android.Widget.LinearLayout(this) { Orientation = Android.Widget.Orientation.Vertical };
        // The insets listener is attached only on Android 35 or later.
        if (OperatingSystem.IsAndroidVersionAtLeast(35))
            _page.SetOnApplyWindowInsetsListener(new SafeAreaInsets());
        _page.LayoutDirection = Android.Views.LayoutDirection.Rtl;
        _page.SetBackgroundColor(Android.Graphics.Color.ParseColor(DarkTheme ? "#17282E" : "#F4F7F8"));
        var header = new Android.Widget.LinearLayout(this) { Orientation = Android.Widget.Orientation.Horizontal };
        header.SetGravity(Android.Views.GravityFlags.CenterVertical);
        header.SetPadding(Dp(12), Dp(8), Dp(12), Dp(8));
        header.SetBackgroundColor(Android.Graphics.Color.ParseColor(Accent));
        var titleLabel = new Android.Widget.TextView(this) { Text = title, TextSize = 20 * FontScale, Gravity = Android.Views.GravityFlags.CenterVertical };
        titleLabel.SetTextColor(Android.Graphics.Color.White);
        header.AddView(titleLabel, new Android.Widget.LinearLayout.LayoutParams(0, Dp(54), 1));
        // The back button appears only when history has an entry, and the home button only when a
        // user is signed in.
        if (_history.Count > 0)
        {
            var back = new Android.Widget.Button(this) { Text = "رجوع" };
            back.Click += (_, _) => Back();
            header.AddView(back);
        }
        if (UserName.Length > 0)
        {
            var homeButton = new Android.Widget.Button(this) { Text = "الرئيسية" };
            homeButton.Click += (_, _) => Dashboard();
            header.AddView(homeButton);
        }
        _page.AddView(header);
        var scroll = new Android.Widget.ScrollView(this) { FillViewport = true };
        Body = new Android.Widget.LinearLayout(this) { Orientation = Android.Widget.Orientation.Vertical };
        Body.SetPadding(Dp(16), Dp(12), Dp(16), Dp(24));
        scroll.AddView(Body);
        // Height 0 with weight 1 lets the scroll view take all the space below the header.
        _page.AddView(scroll, new Android.Widget.LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, 0, 1));
        SetContentView(_page);
        // A failing build leaves a half-filled page that ends with the error text instead of
        // crashing the activity.
        try { build(); } catch (Exception exception) { Text("لم تكتمل العملية: " + exception.Message); }
    }

    /// <summary>
    /// With no parent the label goes into Body, so Screen must have run first.
    /// </summary>
    internal Android.Widget.TextView Text(string text, Android.Widget.LinearLayout? parent = null)
    {
        var label = new Android.Widget.TextView(this) { Text = text, TextSize = 16 * FontScale, Gravity = Android.Views.GravityFlags.Start };
        label.SetTextColor(Android.Graphics.Color.ParseColor(DarkTheme ? "#F0F5F6" : "#233840"));
        label.SetPadding(0, Dp(5), 0, Dp(7));
        (parent ?? Body).AddView(label, new Android.Widget.LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, Android.Views.ViewGroup.LayoutParams.WrapContent));
        return label;
    }

    internal Android.Widget.Button ActionButton(string title, Action action, Android.Widget.LinearLayout? parent = null)
    {
        var button = new Android.Widget.Button(this) { Text = title, TextSize = 15 * FontScale };
        button.SetAllCaps(false);
        button.SetTextColor(Android.Graphics.Color.ParseColor(Accent));
        // Exceptions from the action become an alert, so button handlers may throw freely.
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { Alert("لم تكتمل العملية: " + exception.Message); }
        };
        (parent ?? Body).AddView(button, new Android.Widget.LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, Android.Views.ViewGroup.LayoutParams.WrapContent));
        return button;
    }

    internal Android.Widget.EditText Input(string label, string initial = "", string kind = "text", Android.Widget.LinearLayout? parent = null, Action<string>? onText = null)
    {
        var target = parent ?? Body;
        Text(label, target);
        var input = new Android.Widget.EditText(this) { Text = initial, TextSize = 16 * FontScale };
        if (DarkTheme)
        {
            input.SetTextColor(Android.Graphics.Color.White);
            input.SetHintTextColor(Android.Graphics.Color.LightGray);
        }
        // Only the "multiline" kind allows line breaks.
        input.SetSingleLine(kind != "multiline");
        input.SetPadding(Dp(10), Dp(8), Dp(10), Dp(8));
        input.InputType = kind switch
        {
            "number" => Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned | Android.Text.InputTypes.NumberFlagDecimal,
            "phone" => Android.Text.InputTypes.ClassPhone,
            "password" => Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword,
            "date" => Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationDate,
            "multiline" => Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagMultiLine,
            _ => Android.Text.InputTypes.ClassText,
        };
        if (kind == "date")
        {
            // Not focusable, so no keyboard opens; a tap opens the date picker instead.
            input.Focusable = false;
            input.Click += (_, _) =>
            {
                // The picker starts from the field's date when it parses, otherwise today. Month
                // minus one matches the picker's zero-based months, and the choice is written back
                // as yyyy-MM-dd.
                var current = DateTime.TryParse(input.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.Today;
                new Android.App.DatePickerDialog(this, (_, args) => input.Text = args.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), current.Year, current.Month - 1, current.Day).Show();
            };
        }
        target.AddView(input, new Android.Widget.LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, Android.Views.ViewGroup.LayoutParams.WrapContent));
        // The callback runs on every edit with the full current text, or "" when the text is null.
        if (onText is not null) input.TextChanged += (_, _) => onText(input.Text ?? "");
        return input;
    }

    /// <summary>The editor of one field of a record, by the field's kind.</summary>
    internal Android.Widget.EditText Field(FieldDefinition field, DataRecord record) => Input(field.Label, record[field.Key], field.Kind);

    /// <summary>A drop-down list starting at the given item; returns the item selected.</summary>
    internal int Choice(string label, IReadOnlyList<string> options, int selected)
    {
        var spinner = Choices(label, options);
        spinner.SetSelection(selected);
        return spinner.SelectedItemPosition;
    }

    /// <summary>Starts a fresh page with this title for a flow that then fills Body itself.</summary>
    internal void ClearBody(string title) => Screen(title, () => { }, true);

    /// <summary>
    /// Shows the text as a long-duration toast.
    /// </summary>
    internal void Toast(string text) => Android.Widget.Toast.MakeText(this, text, Android.Widget.ToastLength.Long).Show();

    internal Android.Widget.Spinner Choices(string label, IReadOnlyList<string> options, Android.Widget.LinearLayout? parent = null)
    {
        var target = parent ?? Body;
        Text(label, target);
        var spinner = new Android.Widget.Spinner(this);
        // The adapter receives an array copy of options.
        spinner.Adapter = new Android.Widget.ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleSpinnerDropDownItem, options.ToArray());
        target.AddView(spinner, new Android.Widget.LinearLayout.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, Dp(54)));
        return spinner;
    }

    /// <summary>
    /// Shows a message with a single button that only dismisses it.
    /// </summary>
    internal void Alert(string message) => new Android.App.AlertDialog.Builder(this).SetTitle("تسيير المدارس").SetMessage(message).SetPositiveButton("حسنًا", (_, _) => { }).Show();
    /// <summary>
    /// accepted runs only on the positive button; any exception it throws is shown in an alert.
    /// </summary>
    internal void Confirm(string message, Action accepted) => new Android.App.AlertDialog.Builder(this).SetTitle("تأكيد").SetMessage(message).SetNegativeButton("إلغاء", (_, _) => { }).SetPositiveButton("تأكيد", (_, _) =>
    {
        try { accepted(); }
        catch (Exception exception) { Alert(exception.Message); }
    }).Show();
    /// <summary>
    /// Converts dp to pixels and truncates, e.g. 12 at density 2.75 gives 33.
    /// </summary>
    private int Dp(int value) => (int)(value * Resources!.DisplayMetrics!.Density);

    /// <summary>
    /// Admins, and the state with no signed-in user, get every row. Users get only their own
    /// account row, matched without case, and scanner rows whose ownerUser equals their name.
    /// </summary>
    internal List<DataRecord> Rows(string moduleKey)
    {
        var rows = Store.GetRecords(moduleKey).ToList();
        if (IsAdmin || UserName.Length == 0) return rows;

        // Own user rows, own scanner codes, and cashboxes may be named directly.
        if (moduleKey == "users") return rows.Where(r => r["username"].Equals(UserName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (moduleKey == "photo-scanner") return rows.Where(r => r["ownerUser"] == UserName).ToList();
        // Badges are filtered only for a bound teacher or employee. Rows whose personId does not
        // parse as a number are excluded.
        if (moduleKey == "badges" && (_boundTeacherId > 0 || _boundEmployeeId > 0))
        {
            var ids = BadgePersonScopeIds();
            return rows.Where(row => long.TryParse(row["personId"], out var personId) && ids.Contains(personId)).ToList();
        }
        if (moduleKey == "cashboxes")
        {
            // Either cashbox permission shows all cashboxes. Otherwise a row matches on custodian
            // fields or on the three user lists, e.g. "u1; u2,u3" splits into u1, u2 and u3,
            // compared without case.
            if (Can("extra:cashbox:view-all") || Can("extra:cashbox:manage")) return rows;
            return rows.Where(r => r["custodianUser"] == UserName || r["custodian"] == UserName || new[] { "viewUsers", "depositUsers", "spendUsers" }.Any(k =>
                r[k].Split([',', ';'], StringSplitOptions.TrimEntries).Contains(UserName, StringComparer.OrdinalIgnoreCase))).ToList();
        }

        // Ids are returned as strings because the child-side fields they are compared with are
        // strings.
        static HashSet<string> RelatedIds(DataStore data, IEnumerable<DataRecord> parents, string relationKey, string childModule, bool fromLeft)
            => parents.SelectMany(parent => data.GetRelated(parent.Id, relationKey, childModule, fromLeft)).Select(child => child.Id.ToString()).ToHashSet();

        if (_boundTeacherId > 0)
        {
            // A teacher's groups are the learning-module records whose teacherId is theirs or that
            // the teacher-group relation links to the teacher.
            var ownGroups = LearningModules.SelectMany(m => Store.GetRecords(m).Where(g =>
                g["teacherId"] == _boundTeacherId.ToString() ||
                Store.GetRelated(_boundTeacherId, "teacher-group", m, true).Any(related => related.Id == g.Id))).ToList();
            var groupIds = ownGroups.Select(g => g.Id.ToString()).ToHashSet();
            // Students are those linked to any of these groups through student-group, read from
            // the group side.
            var studentIds = RelatedIds(Store, ownGroups, "student-group", "students", false);
            if (moduleKey == "teachers") return rows.Where(r => r.Id == _boundTeacherId).ToList();
            if (moduleKey == "students") return rows.Where(r => studentIds.Contains(r.Id.ToString())).ToList();
            // Name matching is not an authorization boundary: two teachers
            // can share a name. A learning submodule is governed solely by
            // the group relation computed above.
            if (LearningModules.Contains(moduleKey)) return rows.Where(r => groupIds.Contains(r.Id.ToString())).ToList();
            // The checks run in order and the first match returns. Each one keeps rows tied to the
            // teacher, their groups or their students by a direct id field or by parentId.
            if (moduleKey.StartsWith("teachers:")) return rows.Where(r => r["teacherId"] == _boundTeacherId.ToString() || r["parentId"] == _boundTeacherId.ToString()).ToList();
            if (moduleKey.StartsWith("sessions:") || moduleKey.StartsWith("attendance:") || moduleKey.StartsWith("programmes:") || moduleKey.StartsWith("group-payments:") || moduleKey.StartsWith("late:")) return rows.Where(r => groupIds.Contains(r["groupId"]) || groupIds.Contains(r["parentId"])).ToList();
            if (moduleKey is "student-payments" or "registrations") return rows.Where(r => groupIds.Contains(r["groupId"])).ToList();
            if (moduleKey.StartsWith("student-")) return rows.Where(r => studentIds.Contains(r["studentId"]) || studentIds.Contains(r["parentId"])).ToList();
        }
        // A bound employee sees only their own employee record and the sub-records that carry
        // their id.
        if (_boundEmployeeId > 0)
        {
            if (moduleKey == "employees") return rows.Where(r => r.Id == _boundEmployeeId).ToList();
            if (moduleKey.StartsWith("employees:")) return rows.Where(r => r["employeeId"] == _boundEmployeeId.ToString() || r["parentId"] == _boundEmployeeId.ToString()).ToList();
        }
        // Modules that no rule above covers come back unfiltered.
        return rows;
    }

    /// <summary>
    /// A group is accessible exactly when it survives the same Rows filter for its module.
    /// </summary>
    internal bool CanAccessGroup(string module, DataRecord group) => Rows(module).Any(r => r.Id == group.Id);
}
