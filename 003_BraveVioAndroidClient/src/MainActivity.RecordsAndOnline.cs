using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Text;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    internal void ShowRecord(string moduleKey, DataRecord record)
    {
        var definition = RowDefinition(moduleKey, [record]);
        Screen(Display(record), () =>
        {
            foreach (var field in definition.Fields.Where(field => field.Key != "password" && field.Key != "photo"))
                Text($"{field.Label}: {record[field.Key]}");
            var blueprint = ModuleBlueprints.For(moduleKey);
            if (ModuleCatalog.All.Any(m => m.Key == moduleKey))
            {
                foreach (var action in blueprint.Actions.Select((label, index) => (label, index)).Where(a => CanAction(moduleKey, a.index)))
                    ActionButton(action.label, () => RunAction(moduleKey, record, action.label));
                for (var tab = 0; tab < blueprint.Tabs.Count; tab++)
                {
                    var index = tab;
                    if (Can(PermissionCatalog.TabKey(moduleKey, tab)))
                        ActionButton(blueprint.Tabs[tab], () => ShowTab(moduleKey, record, index));
                }
            }
            else
            {
                if (moduleKey is not ("cashbox-movements" or "cashbox-transfers" or "audit") && !moduleKey.Contains("payment") && CanModifyCurrentRecord(moduleKey, "تعديل"))
                {
                    ActionButton("تعديل", () => EditRecord(moduleKey, record, definition));
                    if (CanModifyCurrentRecord(moduleKey, "حذف")) ActionButton("حذف", () => DeleteRecord(moduleKey, record));
                }
                else if (moduleKey.Contains("payment"))
                {
                    var payment = ResolvePayment(record);
                    if (payment is not null)
                    {
                        if (PermissionRuntime.CanCommand("reception", "إلغاء الدفع")) ActionButton("إلغاء الوصل", () => WfCancelStudentPayment(payment));
                        if (PermissionRuntime.CanCommand("reception", "تحويل الدفع")) ActionButton("تحويل الوصل", () => WfTransferStudentPayment(payment));
                    }
                }
            }
            ActionButton("طباعة الملف", () => PrintRecords(Display(record), definition, [record]));
        }, true);
    }

    internal void EditRecord(string moduleKey, DataRecord? original = null, ModuleDefinition? definition = null, Action<DataRecord>? afterSave = null)
    {
        if (moduleKey == "cashboxes") { ShowCashboxSettings(original); return; }
        if (moduleKey == "charges") { ShowExpense(original); return; }
        if (moduleKey == "losses") { ShowLoss(original); return; }
        if (!CanModifyCurrentRecord(moduleKey, original is null || original.Id == 0 ? "إضافة" : "تعديل"))
        {
            Alert("لا تملك صلاحية تعديل هذه البيانات.");
            return;
        }
        definition ??= RowDefinition(moduleKey);
        if (moduleKey is "users" or "cashboxes" or "departments" && !IsAdmin) { Alert("هذا الإجراء خاص بالمدير العام."); return; }
        var record = original?.Clone() ?? new DataRecord();
        var isNew = record.Id == 0;
        var schema = definition;

        Screen((original is null ? "إضافة " : "تعديل ") + schema.TitleAr, () =>
        {
            var editors = schema.Fields.Select(field => Field(field, record)).ToList();
            ActionButton("حفظ", () =>
            {
                for (var i = 0; i < schema.Fields.Count; i++)
                {
                    var error = record.Set(schema.Fields[i].Key, editors[i].Text ?? "");
                    if (error is not null) { Alert(error); return; }
                }
                ApplySchemaDefaults(moduleKey, record, isNew);
                if (moduleKey == "users" && !IsAdmin && UserName.Length > 0)
                {
                    record.Id = original!.Id;
                    record["username"] = original["username"];
                    record["type"] = original["type"];
                    record["admin"] = original["admin"];
                }
                var validationError = Validate(moduleKey, record);
                if (validationError is not null) { Alert(validationError); return; }
                if (!SupportsMultipleRecords(moduleKey))
                {
                    if (Store.GetRecords(moduleKey).Any(item => item.Id != record.Id)) { Alert("لا يقبل هذا النموذج سوى سجل واحد."); return; }
                    if ((record["main"] == "true" || record["type"] == "main") && Store.GetRecords(moduleKey).Any(item => item.Id != record.Id && (item["main"] == "true" || item["type"] == "main"))) { Alert("لا يسمح بأكثر من صندوق رئيسي."); return; }
                }
                var list = Rows(moduleKey);
                var index = list.FindIndex(r => r.Id == record.Id);
                if (index >= 0) list[index] = record; else list.Add(record);
                if (isNew && ModuleCatalog.Find(moduleKey)?.KeepNumber == true) record.Set("number", (Store.Data.NextNumber(ModuleCatalog.Find(moduleKey).NumberKey)).ToString());
                SaveRows(moduleKey, list);
                Audit(isNew ? "إضافة" : "تعديل", moduleKey, Display(record));
                if (afterSave is not null) afterSave(record);
                else { Alert(ModuleBlueprints.For(moduleKey) is { Mode: "editor" or "settings" or "readonly" } ? "تم الحفظ." : "تم الحفظ والطباعة." ); Back(); }
            });
            ActionButton("إلغاء", Back);
        }, true);
    }

    private void DeleteRecord(string module, DataRecord record)
    {
        if (!CanModifyCurrentRecord(module, "حذف")) { Alert("لا تملك صلاحية حذف هذه البيانات."); return; }
        if (module is "charges" or "losses" or "sales" or "purchases" or "invoices" || module.StartsWith("teachers:") && module.Contains("دفعات") || module == "employees:الدفعات" || module.StartsWith("document-payments:")) { ShowDeleteFinancial(module, record); return; }
        if (module is "cashboxes" or "users" && !IsAdmin) { Alert("الإجراء خاص بالمدير العام."); return; }
        if (module == "cashboxes" && (record["main"] == "true" || record["type"] == "main" || FinancialWorkflow.Number(record["balance"]) != 0)) { Alert("الصندوق الرئيسي أو الصندوق الذي له رصيد لا يُحذف."); return; }
        Confirm($"حذف «{Display(record)}»؟", () => { OpRun(() => { var rows = Rows(module); rows.RemoveAll(r => r.Id == record.Id); SaveRows(module, rows); Audit("حذف", module, Display(record)); }); Back(); });
    }

    private bool CanModifyCurrentRecord(string module, string action)
    {
        if (IsAdmin) return true;
        if (UserName.Length == 0) return false;
        if (module == "students" && _activeAccessModule == "reception")
        {
            var command = action == "إضافة" ? "تسجيل/تلميذ جديد" : action == "تعديل" ? "فتح/تعديل الملف" : "";
            return command.Length > 0 && Can("module:reception") && PermissionRuntime.CanCommand("reception", command);
        }
        var resource = ModuleCatalog.All.Any(m => m.Key == module) ? module
            : module.StartsWith("sessions:") || module.StartsWith("attendance:") || module.StartsWith("programmes:") || module.StartsWith("lines:") || module.StartsWith("document-payments:") ? module.Split(':')[1]
            : module.Contains(':') ? module.Split(':')[0] : _activeAccessModule;
        if (!Can($"module:{resource}")) return false;
        return PermissionRuntime.CanCommand(resource, action);
    }

    private void PickRecord(string module, Action<DataRecord> selected) =>
        Screen("اختيار " + RowDefinition(module).TitleAr, () => RenderRecords(RowDefinition(module), Rows(module), selected), true);

    private void ShowPassword()
    {
        Screen("تغيير كلمة المرور", () =>
        {
            var current = Input("كلمة المرور الحالية", "", "password");
            var next = Input("كلمة المرور الجديدة", "", "password");
            var repeat = Input("التأكيد", "", "password");
            ActionButton("حفظ", async () =>
            {
                if (Store.Online is { } online)
                {
                    if ((next.Text ?? "").Length < 12 || next.Text != repeat.Text) { Alert("اكتب كلمة مرور من 12 حرفًا على الأقل مع تأكيد مطابق."); return; }
                    try { await online.ChangePasswordAsync(current.Text ?? "", next.Text, CancellationToken.None); Alert("تغيرت كلمة المرور. سجّل الدخول مجددًا."); LogOut(); }
                    catch (Exception error) { Alert(error.Message); }
                    return;
                }
                if (!Authenticate(UserName, current.Text ?? "")) { Alert("كلمة المرور الحالية غير صحيحة."); return; }
                if ((next.Text ?? "").Length < 8 || next.Text != repeat.Text) { Alert("كلمة المرور الجديدة يجب أن تكون 8 أحرف على الأقل وأن يطابقها التأكيد."); return; }
                if (IsAdmin) { Store.Data.Settings["defaultPassword"] = MobilePassword.Hash(next.Text); Store.Save(); }
                else { var rows = Rows("users"); rows.Single(r => r["username"].Equals(UserName, StringComparison.OrdinalIgnoreCase))["password"] = MobilePassword.Hash(next.Text); SaveRows("users", rows); }
                Audit("تغيير كلمة المرور", "users", UserName);
                Alert("تم تغيير كلمة المرور."); LogOut();
            });
        }, true);
    }

    private void EditPermissions(DataRecord user, Action done)
    {
        Screen("صلاحيات " + user["username"], () =>
        {
            _ = Input("إضافة صلاحية تدريجياً", "package:permission", onText: _ => Refresh());
            Text("الصلاحيات معطلة افتراضياً وتُظهر العمليات والتبويبات المسموح بها فقط.");
            var rows = user["permissionTree"].Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
            var staged = PermissionRuntime.NormalizeStaged(rows);
            if (staged.Count != rows.Count) { rows = staged; user["permissionTree"] = string.Join("\n", rows); }
            _ = Input("الصلاحيات کسجل قابل للتعديل", string.Join("\n", rows), onText: value => user["permissionTree"] = value);
            ActionButton("اعتماد الصلاحيات", () => { OpRun(() => { var users = Rows("users"); var target = users.Single(r => r.Id == user.Id); target["permissionTree"] = user["permissionTree"]; var tree = user["permissionTree"].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(); target["permissions"] = string.Join(',', ModuleCatalog.All.Where(module => HasModuleAccess(tree, module)).Select(module => module.Key)); SaveRows("users", users); Audit("تعديل الصلاحيات", "users", user["username"]); }); done(); Back(); });
            ActionButton("إلغاء", Back);
        }, true);
    }

    private void ConfigureOnlineStore()
    {
        if (_demoMode || _legacyMode) return;
        var preferences = GetPreferences(FileCreationMode.Private);
        Store.EnableOnline(preferences.GetString("onlineServer", OnlineDefaultUrl) ?? OnlineDefaultUrl);
    }

    private void ShowServerConfiguration()
    {
        Screen("اتصال خادم المدرسة", () =>
        {
            var url = Input("عنوان الخادم", GetPreferences(FileCreationMode.Private).GetString("onlineServer", OnlineDefaultUrl) ?? OnlineDefaultUrl);
            Text("الحسابات والصلاحيات والبيانات يديرها خادم المدرسة. استخدم HTTPS؛ لا تُدخل كلمة مرور Hostinger هنا.");
            ActionButton("حفظ عنوان الخادم", () => { Store.EnableOnline(url.Text ?? ""); GetPreferences(FileCreationMode.Private).Edit().PutString("onlineServer", Store.Online!.BaseUrl).Apply(); ShowLogin(); });
        }, true);
    }

    private async Task RunOnlineAtomicAsync(Action action)
    {
        if (_legacyMode) throw new InvalidOperationException("البيانات السابقة مفتوحة للتصدير فقط.");
        if (_onlineOperationRunning) throw new InvalidOperationException("انتظر اكتمال عملية الحفظ الحالية.");
        _onlineOperationRunning = true;
        try
        {
            if (Store.Online is null)
            {
                Store.RunAtomic(action);
            }
            else
            {
                await Task.Run(() => Store.RunAtomic(action));
            }
        }
        finally { _onlineOperationRunning = false; }
    }

    // Returns true when the commit completed.
    private async Task<bool> WfCommitAsync(Action operation)
    {
        try { await RunOnlineAtomicAsync(operation); return true; }
        catch (Exception e) { Alert(e.Message); return false; }
    }

    private bool WfCanAction(string module, string caption) => TabAllowsAction(module, caption);

    private bool WfCashboxManager() => IsAdmin || Can("extra:cashbox:manage");

    /// <summary>
    /// A box the user may work on for this action: the box is active and the user holds the general
    /// right (extra:cashbox:deposit or :spend) and is its custodian or listed in the box's field.
    /// </summary>
    private bool WfCanOperateBox(DataRecord box, string action, string field) => WfActive(box) && !box["status"].Contains("مغلق") &&
        (IsAdmin || (action == "transfer" || Can("extra:cashbox:" + action)) &&
         (box["custodianUser"].Equals(UserName, StringComparison.OrdinalIgnoreCase) || TabTokens(box[field]).Contains(UserName)));

    private decimal WfBoxBalance(DataRecord box) => SecondaryWorkflowService.BoxBalance(Store, box);

    /// <summary>A box with no listed transfer targets may send to any box; otherwise only to those listed (by id or code).</summary>
    private static bool WfTransferTarget(DataRecord from, DataRecord to) => TabTokens(from["transferTargets"]) is var targets && (targets.Count == 0 || targets.Contains(to.Id.ToString()) || targets.Contains(to["code"]));

    /// <summary>The salary box (setting salaryCashbox, "FIN" by default) must be active and hold the amount.</summary>
    private void WfSalaryBox(decimal amount)
    {
        var code = Store.Data.Settings.GetValueOrDefault("salaryCashbox", "FIN");
        var box = Store.GetRecords("cashboxes").FirstOrDefault(b => b["code"].Equals(code, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("صندوق الأجور غير موجود.");
        if (!WfActive(box) || WfBoxBalance(box) < amount) throw new InvalidOperationException("صندوق الأجور متوقف أو رصيده غير كافٍ.");
    }

    /// <summary>The box that collects this source (setting studentPaymentCashbox, "REG" by default) must accept it.</summary>
    private void WfCollectionBox(string source)
    {
        var code = Store.Data.Settings.GetValueOrDefault("studentPaymentCashbox", "REG");
        var box = Store.GetRecords("cashboxes").FirstOrDefault(b => b["code"].Equals(code, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("صندوق القبض غير موجود.");
        if (!SecondaryWorkflowService.CanOperateBox(box, UserName, false, source)) throw new InvalidOperationException("صندوق القبض متوقف أو لا يقبل هذا المصدر.");
    }

    private bool WfSettingBool(string key) => TabYes(Store.Data.Settings.GetValueOrDefault(key, ""));

    private bool WfPaymentPermission() => WfCanAction("reception", "دفع التلميذ") || WfCanAction("students", "الدفع");

    /// <summary>A date typed as YYYY-MM-DD; anything else is refused with a message.</summary>
    private bool WfDate(string? text, out DateTime date)
    {
        if (DateTime.TryParseExact(WfAsciiDigits((text ?? "").Trim()), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date)) return true;
        Alert("اكتب التاريخ بالشكل YYYY-MM-DD.");
        return false;
    }

    /// <summary>An amount above zero (or zero when allowed); anything else is refused with a message.</summary>
    private bool WfAmount(string? text, out decimal amount, bool allowZero = false)
    {
        if (TryMobileNumber(text ?? "", out amount) && (amount > 0 || allowZero && amount == 0)) return true;
        Alert(allowZero ? "اكتب مبلغًا صحيحًا غير سالب." : "اكتب مبلغًا صحيحًا أكبر من صفر.");
        return false;
    }

    private static bool WfWholeNumber(string? text, out int value) =>
        int.TryParse(WfAsciiDigits((text ?? "").Trim()), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);

    /// <summary>Arabic-Indic and Extended Arabic-Indic digits become ASCII digits.</summary>
    private static string WfAsciiDigits(string value) => new((value ?? "").Select(ch =>
        ch is >= '\u0660' and <= '\u0669' ? (char)('0' + ch - '\u0660') :
        ch is >= '\u06F0' and <= '\u06F9' ? (char)('0' + ch - '\u06F0') : ch).ToArray());

    /// <summary>A record in use: not switched off (active false/لا/0) and not disabled, blocked or struck off.</summary>
    private static bool WfActive(DataRecord record) =>
        !(record["active"].Equals("false", StringComparison.OrdinalIgnoreCase) || record["active"] is "لا" or "0") &&
        !record["status"].Contains("معطل") && !record["status"].Contains("محظور") && !record["status"].Contains("مشطوب");

    private static string WfGroupLabel(string moduleKey) => ModuleCatalog.Find(moduleKey)?.TitleAr ?? moduleKey;

    private async Task<T> RunOnlineServiceAsync<T>(Func<T> operation)
    {
        if (Store.Online is null) return operation();
        return await Task.Run(operation);
    }

    private async void QueueAudit(string action, string module, string details)
    {
        if (_legacyMode) return;
        try { await RunOnlineAtomicAsync(() => Audit(action, module, details)); }
        catch (Exception error) { Android.Util.Log.Warn("BraveVio", $"Audit: {error.GetType().Name}"); }
    }

    private async Task RefreshOnlineAsync()
    {
        if (Store.Online is null) return;
        if (_onlineOperationRunning) { Alert("انتظر اكتمال عملية الحفظ الحالية."); return; }
        _onlineOperationRunning = true;
        try { await Store.Online.RefreshAsync(CancellationToken.None); Refresh(); }
        finally { _onlineOperationRunning = false; }
    }

    private void ApplyOnlinePrincipal(OnlinePrincipal principal)
    {
        UserName = principal.UserName;
        IsAdmin = principal.IsAdmin;
        _modulePermissions = new HashSet<string>(principal.ModulePermissions, StringComparer.OrdinalIgnoreCase);
        _permissions = new HashSet<string>(principal.PermissionKeys, StringComparer.OrdinalIgnoreCase);
        _boundTeacherId = principal.TeacherId;
        _boundEmployeeId = principal.EmployeeId;
        PermissionRuntime.Configure(IsAdmin, _permissions.Concat(_modulePermissions.Select(m => m.StartsWith("module:") ? m : "module:" + m)), UserName, principal.DisplayName);
    }

    private void ShowRequiredPasswordChange(string username, string currentPassword)
    {
        _history.Clear();
        Screen("تعيين كلمة مرور المدير", () =>
        {
            Text("الدخول الأول يتطلب كلمة مرور جديدة من 12 حرفًا على الأقل قبل فتح بيانات المدرسة.");
            var next = Input("كلمة المرور الجديدة", "", "password");
            var repeat = Input("التأكيد", "", "password");
            ActionButton("حفظ كلمة المرور وبدء العمل", async () =>
            {
                if ((next.Text ?? "").Length < 12 || next.Text != repeat.Text) { Alert("اكتب كلمة مرور من 12 حرفًا على الأقل مع تأكيد مطابق."); return; }
                if (_onlineOperationRunning) return;
                _onlineOperationRunning = true;
                try
                {
                    var newPassword = next.Text!;
                    await Store.Online!.ChangePasswordAsync(currentPassword, newPassword, CancellationToken.None);
                    var principal = await Store.Online.LoginAsync(username, newPassword, CancellationToken.None);
                    next.Text = ""; repeat.Text = "";
                    ApplyOnlinePrincipal(principal); Dashboard();
                }
                catch (Exception error) { Alert(error.Message); }
                finally { _onlineOperationRunning = false; }
            });
            ActionButton("تسجيل الخروج", LogOut);
        });
    }

    private void ShowOnlineYearsAndBackups()
    {
        Screen("نسخ الخادم والسنوات الدراسية", async () =>
        {
            if (!IsAdmin) return;
            Text("هذه العمليات تُنفَّذ في خادم المدرسة وتظهر على جميع الأجهزة.");
            ActionButton("تنزيل نسخة احتياطية كاملة من الخادم", async () =>
            {
                try
                {
                    var bytes = await Store.Online!.DownloadServerBackupAsync();
                    CreateDocument("application/zip", "fentatro-" + DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture) + ".rsbackup",
                        stream => stream.Write(bytes));
                }
                catch (Exception error) { Alert(error.Message); }
            });
            ActionButton("استعادة نسخة على الخادم", () => Confirm("ستستبدل بيانات جميع الأجهزة ببيانات النسخة على الخادم. احتفظ بنسخة حالية أولًا.", () => PickDocument("*/*", async stream =>
            {
                try { using var buffer = new MemoryStream(); stream.CopyTo(buffer); await Store.Online!.RestoreBackupAsync(buffer.ToArray()); Alert("استعيدت بيانات الخادم. سجّل الدخول من جديد."); LogOut(); }
                catch (Exception error) { Alert(error.Message); }
            })));
            ActionButton("أرشفة السنة الحالية على الخادم", async () =>
            {
                try { await Store.Online!.ArchiveYearAsync(); Alert("أُرشفت السنة في الخادم."); ShowOnlineYearsAndBackups(); }
                catch (Exception error) { Alert(error.Message); }
            });
            var year = Input("السنة الجديدة YYYY/YYYY");
            ActionButton("بدء سنة جديدة", () => Confirm("ستُحفظ السنة الحالية في الخادم قبل بدء السنة الجديدة لجميع الأجهزة.", async () =>
            {
                try { if (string.IsNullOrWhiteSpace(year.Text)) throw new InvalidOperationException("أدخل السنة الجديدة."); await Store.Online!.StartYearAsync(year.Text!); ShowOnlineYearsAndBackups(); }
                catch (Exception error) { Alert(error.Message); }
            }));
            try
            {
                var archives = await Store.Online!.ListYearsAsync();
                foreach (var archive in archives)
                    ActionButton(archive.Name, () => Screen("استيراد من " + archive.Name, () => Archives(archive), true));
            }
            catch (Exception error) { Text("تعذر تحميل الأرشيف: " + error.Message); }
        }, true);
    }

#if UNJOINED
    private void ShowOnlineArchiveImport(OnlineYearArchive archive)
    {
        Screen("استيراد من " + archive.Name, () =>
        {
            var replace = Choice("الاستيراد", new[] { "إضافة فقط", "استبدال الموجود" }, 0) == 1;
            ActionButton("تشغيل الاستيراد", () => Confirm(replace ? "سيستبدل تسجيل الاستيراد البيانات الحالية." : "سيضيف تسجيل الاستيراد سجلات جديدة فقط.", async () =>
            {
                try
                {
                    await Store.Online!.ImportYearAsync(archive.Name, replace);
                    Alert("استوردت النسخة إلى الخادم."); ShowOnlineYearsAndBackups();
                }
                catch (Exception error) { Alert(error.Message); }
            }));
        }, true);
    }
#endif

    private void ShowDeleteFinancial(string module, DataRecord record)
    {
        var permissionModule = module.StartsWith("document-payments:", StringComparison.Ordinal) ? module["document-payments:".Length..] : module.StartsWith("teachers:", StringComparison.Ordinal) ? "teachers" : module.StartsWith("employees:", StringComparison.Ordinal) ? "employees" : module;
        var permissionLabel = module is "teachers:دفعات الأساتذة" or "teachers:دفعات إضافية" or "employees:الدفعات" && permissionModule == "teachers" ? "حذف الدفعة" : "حذف";
        if (!OpAllowed(permissionModule, permissionLabel)) return;
        Screen("إلغاء العملية مع تصحيح الأرصدة", () =>
        {
            Text(Display(record));
            Text("سيُحفظ سجل الإلغاء ويُعكس أثر العملية على الصندوق أو المخزون. لا يمكن إلغاء العملية نفسها مرتين.");
            var reason = Input("سبب الإلغاء", "", "multiline");
            ActionButton("تأكيد الإلغاء وتصحيح الأرصدة", () =>
            {
                if (string.IsNullOrWhiteSpace(reason.Text)) { Alert("اكتب سبب الإلغاء."); return; }
                Confirm($"إلغاء «{Display(record)}» وتصحيح الأرصدة المرتبطة؟", async () =>
                {
                    try
                    {
                        DataRecord? result = null;
                        if (!await WfCommitAsync(() =>
                        {
                            OpRequire(permissionModule, permissionLabel);
                            result = module switch
                            {
                                "charges" => SecondaryWorkflowService.CancelExpense(Store, record, UserName, reason.Text.Trim()),
                                "losses" => SecondaryWorkflowService.DeleteLoss(Store, record, UserName, reason.Text.Trim()),
                                "purchases" or "sales" or "invoices" => SecondaryWorkflowService.CancelDocument(Store, module, record, UserName, reason.Text.Trim()),
                                "teachers:دفعات الأساتذة" or "teachers:دفعات إضافية" or "employees:الدفعات" => SecondaryWorkflowService.CancelPayroll(Store, module, record, UserName, reason.Text.Trim()),
                                _ when module.StartsWith("document-payments:", StringComparison.Ordinal) => SecondaryWorkflowService.CancelDocumentPayment(Store, permissionModule, record, UserName, reason.Text.Trim()),
                                _ => throw new InvalidOperationException("هذه العملية المالية لا تُلغى عبر حذف سجل عام.")
                            };
                            Audit("إلغاء وتصحيح الرصيد", module, $"{Display(record)} • {reason.Text.Trim()}");
                        })) return;
                        ShowRecord(module, result!);
                    }
                    catch (Exception error) { Alert(error.Message); }
                });
            });
            ActionButton("إلغاء", Back);
        }, true);
    }

    private void ShowExpense(DataRecord? original = null)
    {
        if (!OpAllowed("charges", original is null ? "إضافة" : "تعديل")) return;
        var boxes = OpBoxes(true, "charges", "expenseCashbox");
        Screen(original is null ? "تسجيل مصروف وصرفه" : "تعديل مصروف معتمد", () =>
        {
            if (!OpBoxesAvailable(boxes)) return;
            var box = Choices("الصندوق", boxes.Select(b => $"{Display(b)} • {TabMoney(SecondaryWorkflowService.BoxBalance(Store, b))}").ToList());
            if (original is not null) box.SetSelection(Math.Max(0, boxes.FindIndex(b => b.Id.ToString() == original["cashboxId"])));
            var title = Input("بيان المصروف", original?["title"] ?? "");
            var type = Input("نوع المصروف", original?["type"] ?? "");
            var amount = Input("المبلغ", original?["amount"] ?? "", "number");
            var date = Input("التاريخ YYYY-MM-DD", original?["date"] ?? DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "date");
            var reference = Input("مرجع المصروف", original?["reference"] ?? "");
            var note = Input("ملاحظات", original?["note"] ?? "", "multiline");
            ActionButton("اعتماد المصروف وترحيل الصرف", () =>
            {
                if (!WfAmount(amount.Text, out var value) || !WfDate(date.Text, out var operationDate)) return;
                if (string.IsNullOrWhiteSpace(title.Text)) { Alert("اكتب بيان المصروف."); return; }
                var chosenBox = boxes[Math.Max(0, box.SelectedItemPosition)];
                Confirm($"صرف {TabMoney(value)} من {Display(chosenBox)}\n{title.Text}", async () =>
                {
                    try
                    {
                        DataRecord? result = null;
                        if (!await WfCommitAsync(() =>
                        {
                            OpRequire("charges", original is null ? "إضافة" : "تعديل");
                            var record = original?.Clone() ?? new DataRecord();
                            record["title"] = title.Text.Trim(); record["type"] = type.Text?.Trim() ?? "";
                            record["amount"] = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                            record["date"] = operationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                            record["reference"] = reference.Text?.Trim() ?? ""; record["note"] = note.Text?.Trim() ?? "";
                            result = SecondaryWorkflowService.PostExpense(Store, record, chosenBox["code"], UserName);
                            Audit(original is null ? "صرف مصروف" : "تعديل مصروف وصرفه", "charges", $"{result!["title"]} • {TabMoney(value)}");
                        })) return;
                        ShowRecord("charges", result!);
                    }
                    catch (Exception error) { Alert(error.Message); }
                });
            });
            ActionButton("إلغاء", Back);
        }, true);
    }

    private void ShowCreditOperation(DataRecord credit, bool repayment)
    {
        var caption = repayment ? "استرجاع مبلغ" : "منح مبلغ";
        if (!OpAllowed("credits", caption)) return;
        var boxes = OpBoxes(!repayment, "credits", repayment ? "salesCashbox" : "expenseCashbox");
        Screen($"{caption} • {Display(credit)}", () =>
        {
            if (!OpBoxesAvailable(boxes)) return;
            var box = Choices(repayment ? "صندوق الوارد" : "صندوق الخارج", boxes.Select(b => $"{Display(b)} • {TabMoney(SecondaryWorkflowService.BoxBalance(Store, b))}").ToList());
            var amount = Input("المبلغ", "", "number");
            var date = Input("التاريخ YYYY-MM-DD", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "date");
            var reference = Input("المرجع");
            var note = Input("ملاحظات", "", "multiline");
            ActionButton($"تنفيذ {caption}", () =>
            {
                if (!WfAmount(amount.Text, out var value) || !WfDate(date.Text, out var operationDate)) return;
                var chosenBox = boxes[Math.Max(0, box.SelectedItemPosition)];
                Confirm($"{caption} {TabMoney(value)} في {Display(chosenBox)}؟", async () =>
                {
                    try
                    {
                        DataRecord? result = null;
                        if (!await WfCommitAsync(() =>
                        {
                            OpRequire("credits", caption);
                            result = SecondaryWorkflowService.PostCredit(Store, credit, repayment, value, operationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), $"{reference.Text?.Trim()} {note.Text?.Trim()}".Trim(), chosenBox["code"], UserName);
                            Audit(caption, "credit-operations", $"{Display(credit)} • {TabMoney(value)}");
                        })) return;
                        ShowRecord("credit-operations", result!);
                    }
                    catch (Exception error) { Alert(error.Message); }
                });
            });
            ActionButton("إلغاء", Back);
        }, true);
    }

    private void ShowDocumentPayment(string module, DataRecord document)
    {
        if (!OpAllowed(module, "إضافة دفعة")) return;
        var outgoing = module == "purchases";
        var boxes = OpBoxes(outgoing, module, outgoing ? "expenseCashbox" : "salesCashbox");
        Screen("دفعة المستند • " + Display(document), () =>
        {
            if (!OpBoxesAvailable(boxes)) return;
            var box = Choices(outgoing ? "الصندوق الخارج" : "الصندوق الوارد", boxes.Select(b => $"{Display(b)} • {TabMoney(SecondaryWorkflowService.BoxBalance(Store, b))}").ToList());
            var amount = Input("المبلغ", "", "number");
            var date = Input("التاريخ YYYY-MM-DD", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "date");
            var reference = Input("المرجع");
            var note = Input("ملاحظات", "", "multiline");
            ActionButton("تسجيل الدفعة وتصحيح الرصيد", () =>
            {
                if (!WfAmount(amount.Text, out var value) || !WfDate(date.Text, out var operationDate)) return;
                var chosenBox = boxes[Math.Max(0, box.SelectedItemPosition)];
                Confirm($"دفعة {TabMoney(value)}{(outgoing ? " خارج" : " واردة")} من {Display(chosenBox)}؟", async () =>
                {
                    try
                    {
                        DataRecord? result = null;
                        if (!await WfCommitAsync(() =>
                        {
                            OpRequire(module, "إضافة دفعة");
                            result = SecondaryWorkflowService.PostDocumentPayment(Store, module, document, value, operationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), $"{reference.Text?.Trim()} {note.Text?.Trim()}".Trim(), chosenBox["code"], UserName);
                            Audit("دفعة مستند", module, $"{Display(document)} • {TabMoney(value)}");
                        })) return;
                        ShowRecord("document-payments:" + module, result!);
                    }
                    catch (Exception error) { Alert(error.Message); }
                });
            });
            ActionButton("إلغاء", Back);
        }, true);
    }

    private void ShowLoan(DataRecord book, bool returning)
    {
        if (!OpAllowed("library", returning ? "إرجاع" : "إعارة")) return;
        if (returning)
        {
            if (string.IsNullOrWhiteSpace(book["bookId"]))
            {
                Screen("إرجاع نسخة • " + Display(book), () =>
                {
                    var copy = Input("رقم النسخة");
                    ActionButton("إرجاع هذه النسخة", () => Confirm("إرجاع هذه النسخة؟", () => OpRun(() =>
                    {
                        OpRequire("library", "إرجاع");
                        SecondaryWorkflowService.ReturnBook(Store, OpenLoan(book, Math.Max(1, (int)FinancialWorkflow.Number(copy.Text))), DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                        Audit("إرجاع نسخة", "library", Display(book));
                    })));
                }, true);
                return;
            }
            Screen("إرجاع كتاب • " + book["book"], () =>
            {
                var copy = Choices("النسخة", Enumerable.Range(1, (int)Math.Max(1, FinancialWorkflow.Number(book["quantity"]))).Select(value => $"النسخة {value}").ToList());
                ActionButton("إرجاع النسخة", () => Confirm("إرجاع هذه النسخة؟", () => OpRun(() =>
                {
                    OpRequire("library", "إرجاع");
                    SecondaryWorkflowService.ReturnBook(Store, OpenLoan(book, copy.SelectedItemPosition + 1), DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                    Audit("إرجاع نسخة", "library", Display(book));
                })));
            }, true);
            return;
        }
        PickRecord("students", student =>
        {
            Screen("تسليم إعارة", () =>
            {
                var copy = Choices("النسخة", Enumerable.Range(1, Math.Max(1, (int)FinancialWorkflow.Number(book["quantity"]))).Select(value => "النسخة " + value).ToList());
                var start = Input("بداية الإعارة YYYY-MM-DD", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "date");
                ActionButton("تسجيل الإعارة", () =>
                {
                    if (!WfDate(start.Text, out var operationDate)) return;
                    Confirm("إعارة «" + Display(book) + "» إلى " + Display(student) + "؟", () => { try { OpRun(() => { OpRequire("library", "إعارة"); SecondaryWorkflowService.LoanBook(Store, book, student, operationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), operationDate.AddDays(Math.Clamp((int)FinancialWorkflow.Number(Store.Data.Settings.GetValueOrDefault("libraryLoanDays", "15")), 1, 3650)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "النسخة " + (copy.SelectedItemPosition + 1)); Audit("إعارة كتاب", "library", Display(book) + " إلى " + Display(student)); }); Alert("سُجلت الإعارة."); Back(); } catch (Exception error) { Alert(error.Message); } });
                });
            }, true);
        });
    }

    /// <summary>
    /// The loan a return is about: the record itself when it is a loan, else the copy-th loan of the
    /// book that is still out.
    /// </summary>
    private DataRecord OpenLoan(DataRecord record, int copy) => record["bookId"].Length > 0 ? record
        : Rows("library-loans").Where(loan => loan["bookId"] == record.Id.ToString() && !SecondaryWorkflowService.IsReturned(loan)).ElementAtOrDefault(copy - 1)
          ?? throw new InvalidOperationException("لا توجد إعارة مفتوحة لهذه النسخة.");

    private void ShowLoss(DataRecord? record = null)
    {
        if (!OpAllowed("losses", record is null ? "إضافة" : "تعديل")) return;
        if (record is null)
        {
            PickRecord("articles", article => OpLossForm(article));
            return;
        }
        var article = Rows("articles").FirstOrDefault(a => a.Id.ToString() == record["articleId"]);
        if (article is null) { Alert("سجل الخسارة لا يحمل صنفاً صالحاً."); return; }
        OpLossForm(article, record);
    }
}
