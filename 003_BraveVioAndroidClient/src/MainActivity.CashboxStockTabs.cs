using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Android.Graphics;
using Android.Net;
using Android.Runtime;
using Java.Lang;
using System.Text.Json;
using AppException = System.Exception;

namespace BraveVio.AndroidClient;

public partial class MainActivity
{
#if UNJOINED
        void ShowCashboxForm(DataRecord? original = null)
        {
            if (!IsAdmin) { Alert("إنشاء الصناديق وإعدادها خاص بالمدير العام."); return; }
            EnterRecordContext("cashboxes");
            var admin = Store.Data.Settings.GetValueOrDefault("defaultUser", "admin");
            var users = TabCashboxAccounts();
            var custodians = new List<(string Value, string Label, string Kind)> { (admin, "المدير العام • " + admin, "حساب") };
            custodians.AddRange(users.Select(user => (user["username"], user["displayName"] + " • حساب " + user["username"], "حساب")));
            custodians.AddRange(Rows("teachers").Select(teacher => (teacher["username"].Trim(), teacher["fullName"] + " • أستاذ", "أستاذ")));
            custodians.AddRange(Rows("employees").Select(employee => (employee["username"].Trim(), employee["fullName"] + " • موظف", "موظف")));
            // Choices are deduplicated by username ignoring case, and the first entry wins.
            // Because the admin is added first, then accounts, then teachers, then employees, a
            // username that appears in several lists keeps its admin or account label.
            custodians = custodians.GroupBy(choice => choice.Value, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
            // A new cashbox starts from defaults in which the admin alone may view, deposit and
            // spend. An existing one is edited on a clone, so changes stay off the stored record
            // until save.
            var snapshot = original?.Clone() ?? TabRow(("status", "نشط"), ("spendingAllowed", "نعم"), ("function", "مدفوعات التلاميذ"), ("receiveSources", "student-payments,registrations,external"), ("viewUsers", admin), ("depositUsers", admin), ("spendUsers", admin));
            Screen(original is null ? "إضافة صندوق" : "إعداد الصندوق • " + original["name"], () =>
            {
                Text("اختر طريقة التجهيز المناسبة؛ كل طريقة فيها ما تحتاج إليه فقط لتكون التجربة واضحة.", "Muted");
                var profile = ChoiceInput("ما الذي تريد أن يسهله هذا الصندوق؟", CashboxProfiles.Profiles.Select(choice => (choice.Value, choice.Label, choice.Explanation)).ToArray(), snapshot["function"], "اختر نوع هذا الصندوق...");
                var includeStudents = TabCheck("يقبل مدفوعات يسجلها موظف الاستقبال على التلاميذ", CashboxProfiles.StudentReceiptsFunction, snapshot["function"]);
                var includeInternalIncome = TabCheck("يقبل واردات الطباعة والتصوير", "قبول واردات الطباعة والتصوير", snapshot["function"]);
                var separateExpenses = TabCheck("له سجل صرف خاص به", CashboxProfiles.ExpensesFunction, snapshot["function"]);
                var dailyWorkbench = TabCheck("يجهز الصندوق اليومي للمستخدم", CashboxProfiles.DailyFunction, snapshot["function"]);
                var independentLedger = TabCheck("يمكن العمل عليه دون حركة استقبال داخلية", CashboxProfiles.IndependentLedgerFunction, snapshot["function"]);
                // This is evaluated once, from the initial checkbox states while the form is
                // built. Later toggles do not update it, so the deposit rules applied at save time
                // follow the form's starting state.
                var depositsAllowed = includeStudents || includeInternalIncome || independentLedger;
                var name = Input("اسم الصندوق", original?["name"]);
                var reason = Input("سبب إنشاء الصندوق", original?["reason"]);
                // For an existing box, spending starts checked only when the expenses checkbox is
                // already checked at this point. A new box takes the snapshot flag, which defaults
                // to "نعم".
                var spendingAllowed = Check("يسمح بالصرف منه", snapshot["spendingAllowed"] != "لا" && (original is null || separateExpenses));
                spendingAllowed.Visibility = separateExpenses || original is null ? ViewStates.Visible : ViewStates.Gone;
                // Any stored spender forces the box on, so editing never silently drops existing
                // spend permissions.
                spendingAllowed.Checked = spendingAllowed.Checked || TabTokens(snapshot["spendUsers"]).Count > 0;
                var expensePermissions = TabPermissionSummary("صلاحيات ضمن صرف الصندوق المحدد", users, "spendUsers", snapshot);
                expensePermissions.Visibility = spendingAllowed.Visibility == ViewStates.Visible ? ViewStates.Visible : ViewStates.Gone;
                // The returned checkbox is not kept; deposit permission is decided from
                // depositsAllowed and the manual rule at save time. The deposit summary starts
                // hidden.
                Check("يسمح بالإيداع فيه", snapshot["depositUsers"].Length > 0); var depositPermissions = TabPermissionSummary("صلاحيات ضمن إيداع الصندوق المحدد", users, "depositUsers", snapshot);
                depositPermissions.Visibility = ViewStates.Gone;
                Action updateReceiptDefaults = () =>
                {
                    profile.SetLabel(CashboxProfiles.DefinitionValue(profile.Value));
                    // The student receipts checkbox appears in two cases. For the student receipts
                    // profile it shows only while no students → student-payments → cashboxes
                    // module link exists. For a specialized box it shows only while another active
                    // box, this one excluded, already takes student receipts.
                    includeStudents.Visibility = profile.Value switch { CashboxProfiles.StudentReceiptsProfile when !SchoolSchema.HasModuleLink("students", "student-payments", "cashboxes") => ViewStates.Visible, CashboxProfiles.SpecializedCashboxProfile when Rows("cashboxes").Any(box => !Same(box["id"], original?["id"]) && TabYes(box["active"]) && CashboxProfiles.UsesStudentReceipts(box["function"])) => ViewStates.Visible, _ => ViewStates.Gone };
                    separateExpenses.Visibility = profile.Value switch { CashboxProfiles.ExpensesProfile => ViewStates.Visible, CashboxProfiles.CommunicationsProfile => ViewStates.Visible, CashboxProfiles.SpecializedCashboxProfile => ViewStates.Visible, _ => ViewStates.Gone };
                    dailyWorkbench.Visibility = profile.Value is CashboxProfiles.DailyProfile or CashboxProfiles.CommunicationsProfile or CashboxProfiles.SpecializedCashboxProfile ? ViewStates.Visible : ViewStates.Gone;
                    includeInternalIncome.Visibility = profile.Value is CashboxProfiles.DailyProfile or CashboxProfiles.CommunicationsProfile ? ViewStates.Visible : ViewStates.Gone;
                    independentLedger.Visibility = profile.Value is CashboxProfiles.IndependentProfile or CashboxProfiles.SpecializedCashboxProfile ? ViewStates.Visible : ViewStates.Gone;
                    // The spend toggle and its permission summary follow whichever is visible of
                    // the daily workbench or separate expenses. They are not driven by their own
                    // earlier visibility.
                    spendingAllowed.Visibility = expensePermissions.Visibility = dailyWorkbench.Visibility is ViewStates.Visible || separateExpenses.Visibility is ViewStates.Visible ? ViewStates.Visible : ViewStates.Gone;
                    if (!depositsAllowed)
                        ((TextView)depositPermissions.GetChildAt(0)!).Text = "عند تجهيز القبول الداخلي أو الصندوق اليومي يستخدم الصندوق قاعدة الإيداع الداخلية. استعمل المساعد حين يكون الإيداع اليدوي جزءًا من العمل.";
                    // A visible daily workbench forces the independent ledger on. Turning the
                    // workbench off later does not clear it again.
                    if (dailyWorkbench.Visibility == ViewStates.Visible)
                        independentLedger.Checked = true;
                };
                profile.SelectionChanged += updateReceiptDefaults;
                includeStudents.CheckedChange += (_, _) => updateReceiptDefaults();
                dailyWorkbench.CheckedChange += (_, _) => updateReceiptDefaults();
                // Stored state is loaded into the checkboxes before the first
                // updateReceiptDefaults call. Each assignment may already fire the handlers above,
                // which run the same refresh.
                if (original is not null)
                {
                    includeStudents.Checked = CashboxProfiles.UsesStudentReceipts(snapshot["function"]) || TabTokens(snapshot["receiveSources"]).Contains("student-payments");
                    // Internal income counts as selected when the function text matches exactly,
                    // or when the receive sources equal the internal income set, with neither more
                    // nor fewer sources.
                    includeInternalIncome.Checked = snapshot["function"] == "مداخيل الطباعة والتصوير والخدمات الداخلية" || TabTokens(snapshot["receiveSources"]).SetEquals(CashboxProfiles.InternalIncomeSources);
                    dailyWorkbench.Checked = snapshot["function"] == CashboxProfiles.DailyFunction;
                    separateExpenses.Checked = snapshot["function"] == CashboxProfiles.ExpensesFunction;
                    // The independent ledger is on when the function is that profile. It is also
                    // on when a non-admin is editing, or the box is the default, and the function
                    // still allows an independent ledger.
                    independentLedger.Checked = snapshot["function"] == CashboxProfiles.IndependentLedgerFunction || (original is null || !IsAdmin || original["default"] == "نعم") && CashboxProfiles.IndependentLedger(snapshot["function"]);
                }
                updateReceiptDefaults();
                var defCode = (LabeledField)Fld("defCode", "رمز صنف المورد الخارجي، مثل أ م ا", "", "text");
                var purchaseId = (LabeledField)Fld("purchaseId", "رقم عملية المشتريات/الحسابات المرتبطة", "", "number");
                var saleId = (LabeledField)Fld("saleId", "رقم عملية المبيعات/الحسابات المرتبطة", "", "number");
                var accountId = (LabeledField)Fld("accountId", "رقم الحساب المالي", "", "number");
                var usersValue = snapshot["viewUsers"];
                var checks = TabCashboxChecks("مستخدمون يرون الصندوق", users.Select(u => (u["username"], u["displayName"] + " • " + u["username"])), usersValue);
                void saveCashbox()
                {
                    const int cashboxKind = 11; // cashbox
                    var row = original?.Clone() ?? new DataRecord { SchemaVersion = DataRecord.CurrentSchemaVersion };
                    // Before saving, every stored field is checked for values that look like raw
                    // tokens, so internal codes are reported and never shown to the user as
                    // entered text.
                    List<string> errors = []; foreach (var k in new[] { "name", "code", "details", "reason", "function", "receiveSources", "spendingAllowed", "depositUsers", "spendUsers", "transferUsers", "defCode", "purchaseId", "saleId", "accountId", "status", "viewUsers" })
                        if (CashboxProfiles.LooksLikeRawToken((((LabeledField)Fld("office_field_" + k, ((LabeledField)Fld(k, "", "", "text")).Label ?? k, "", "text")).Value) ?? "")) errors.Add((((LabeledField)Fld("office_field_" + k, ((LabeledField)Fld(k, "", "", "text")).Label ?? k, "", "text")).Label ?? k) + ": لا تظهر قيمة مخزنة إلى المستخدم");
                    try
                    {
                        const int deposits = 1, spends = 2;
                        // deposits and spends are the selector values TabUsers receives to pick
                        // the deposit or spend column from the checks.
                        var manual = CashboxProfiles.RequiresManualDepositRule(profile.Value, includeStudents.Checked || includeInternalIncome.Checked, depositsAllowed);
                        foreach (var name in new[] { "name", "reason" })
                        {
                            row[name] = Value("office_field_" + name, name);
                            if (row[name].Length == 0)
                                errors.Add((((LabeledField)Fld("office_field_" + name, name, "", "text")).Label ?? name) + ": أدخل قيمة.");
                        }

                        var functionValue = CashboxProfiles.NormalizeFunction(profile.Value);
                        if (functionValue is null)
                            errors.Add("اختر نوع الصندوق.");
                        else row["function"] = functionValue;
                        var dailyCashbox = functionValue == CashboxProfiles.DailyFunction;
                        // A daily cashbox always uses the fixed daily sources. Other boxes combine
                        // the student and internal income sources that are checked, deduplicated
                        // ignoring case.
                        var sources = dailyCashbox ? CashboxProfiles.DailySources : TabSelected(includeStudents, CashboxProfiles.StudentReceiptsFunction, "student-payments").Concat(TabSelected(includeInternalIncome, "مداخيل الطباعة والتصوير والخدمات الداخلية", CashboxProfiles.InternalIncomePrintSource, CashboxProfiles.InternalIncomePhotoSource, CashboxProfiles.InternalIncomeServiceSource)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        var independentChoice = TabSelected(independentLedger, CashboxProfiles.IndependentLedgerFunction)[0];
                        // Setting a box to take no receipts, or making it an independent ledger,
                        // clears its sources. This is refused when the box journal already holds
                        // debit lines in box 1, or also box 2 when spending is on, so recorded
                        // receipts are not orphaned.
                        if (!dailyCashbox && (functionValue == CashboxProfiles.NoReceiptsFunction || independentChoice == CashboxProfiles.IndependentLedgerFunction))
                        {
                            sources.Clear();
                            foreach (var manualBox in spendingAllowed.Checked ? new[] { 1L, 2L } : new[] { 1L })
                                if (SchoolSchema.NormalizeJournal(original).Lines.Any(line => line.Id.Box == manualBox && line.Debit > 0))
                                    errors.Add("لا يمكن إلغاء القبول من صندوق تحتوي حركاته على عمليات قبول؛ استعمل حركة تسوية بعد مراجعة السجل.");
                        }
                        if (!dailyCashbox)
                            row["receiveSources"] = SchoolSchema.PersistStrings(sources);
                        else row["spendingAllowed"] = "نعم";
                        row["spendingAllowed"] = dailyCashbox || spendingAllowed.Checked ? TabFlag(spendingAllowed.Checked) : "لا";
                        if (!dailyCashbox && separateExpenses.Visibility == ViewStates.Gone && separateExpenses.Checked)
                            errors.Add("لا يقبل هذا الصندوق إضافة أبواب صرف جديدة.");
                        // A box needs at least one receive source unless it is an independent
                        // ledger that allows spending.
                        if (!sources.Any() && !(independentChoice == CashboxProfiles.IndependentLedgerFunction && spendingAllowed.Checked))
                            errors.Add("اختر مصدرًا واحدًا أو أكثر للعمليات التي يستقبلها الصندوق، أو اجعله صندوقًا مستقلاً قابلاً للصرف.");
                        // Deposit users are read only when deposits are allowed and either the
                        // manual rule applies or the deposit summary is visible. Otherwise the
                        // list stays empty.
                        var depositUsers = depositsAllowed && (manual || depositPermissions.Visibility == ViewStates.Visible) ? TabUsers(checks, deposits) : [];
                        var expenseUsers = TabUsers(checks, spends);
                        if (!dailyCashbox && depositsAllowed && manual && !depositUsers.Any())
                            errors.Add("الصندوق الذي يحتاج إلى إيداع مباشر يجب أن يحدد مستخدمًا واحدًا على الأقل يمكنه عرضه وإيداع المبالغ فيه. الإيداع من التلاميذ وشؤون العمال والأداء الخارجي حساب داخلي لا يحتج إلى خانة قديمة.");
                        if (separateExpenses.Visibility == ViewStates.Visible && spendingAllowed.Checked && !expenseUsers.Any())
                            errors.Add("صندوق الصرف الخاص يحتاج إلى مستخدم واحد على الأقل في صلاحيات الصرف.");
                        row["depositUsers"] = SchoolSchema.PersistStrings(dailyCashbox ? checks.Keys : depositUsers);
                        // When the box is daily, every listed user becomes a spender. Otherwise the
                        // separately collected expense users are kept only when spending is on.
                        row["spendUsers"] = SchoolSchema.PersistStrings(dailyCashbox ? checks.Keys : spendingAllowed.Checked ? expenseUsers : []);
                        foreach (KeyValuePair<string, string> source in dailyCashbox ? CashboxProfiles.DailySourcePermissions : [])
                            row[source.Key] = string.Join(',', checks.Keys);
                        // An admin with any listed users replaces viewUsers with the checked
                        // listed accounts.
                        if (IsAdmin && checks.Count > 0)
                            row["viewUsers"] = string.Join(',', checks.Where(pair => pair.Value.Checked).Select(pair => pair.Key));
                        else
                        {
                            // Otherwise the first stored viewer other than "all" is kept and
                            // forced to checked, so saving cannot drop the current viewer.
                            var required = original?["viewUsers"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault(value => !string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)) ?? default;
                            if (required.Length > 0)
                            {
                                checks[required] = new CheckBox(this) { Checked = true };
                                TabSetCheckedUsernames(checks, [required]);
                            }
                            row["viewUsers"] = string.Join(',', checks.Where(pair => pair.Value.Checked).Select(pair => pair.Key).Distinct(StringComparer.OrdinalIgnoreCase));
                        }
                        row["cashDefCode"] = defCode.Value;
                        row["cashPurchaseId"] = purchaseId.Value;
                        row["cashSaleId"] = saleId.Value;
                        row["cashAccountId"] = accountId.Value;
                        // All validation messages are gathered first and shown once, deduplicated.
                        // Nothing is saved when any check fails.
                        if (errors.Count > 0) { Alert(string.Join("\r\n", errors.Distinct())); return; }
                        EnsureKind(row, cashboxKind);
                        // The record as it was before editing is kept under "cb_<id>" so later
                        // validation can compare against it.
                        if (original?.Id is { } boxId)
                            validationOriginals[cashboxKind == 11 ? "cb_" + boxId : "fs_" + boxId] = original.Clone();
                        Store.Save(cashboxKind, row);
                        // A linked cash account, record kind 3, is created only when none exists
                        // with the same id. Saving again therefore never duplicates it.
                        if (!Store.Data.Records.Any(record => record.Fn == 3 && record.Id == row.Id))
                            Store.Save(3, ModuleBlueprints.CashAccountFor(row));
                        Toast("تم حفظ الصندوق وتفعيل الحساب المالي المرتبط به بدون تكرار بياناته.");
                        // A newly created box goes straight to its permission editor.
                        if (original is null) EditRecord("cashboxes", row, CashboxPermissionDefinition(), null);
                    }
                    catch (AppException exception) { Alert(exception.Message); }
                };
                if (original is null) ActionButton("حفظ الصندوق", saveCashbox, false);
                else RunWhenLocalServerReady(() => { Rows("cashboxes"); ActionButton("حفظ الصندوق", saveCashbox, false); });
                // The item links exist only for saved boxes; a new box has no id to scope them to.
                var cashboxSettingsHub = TabDestinationHub("cashboxes", saveCashbox, ("cb_" + original?["id"], "تعديل بنود الصندوق", "gauge", original is null ? null : () => ShowCashboxDepositForm(Rows("cashboxes").First(row => Same(row["id"], original?["id"])))), (original is null ? null : "fs_" + original["id"], "تعديل بنود الأصناف/الأجهزة", "package", original is null ? null : () => ShowOperatingAccountingForm(Rows("operating-sources").First(row => TabId(row) == original["id"]))));
                if (cashboxSettingsHub is not null) Body!.AddView(cashboxSettingsHub);
            }, true);
        }
#endif
#if UNJOINED
        void ShowCashboxPermissions(DataRecord box)
        {
            if (!IsAdmin) { Alert("إدارة صلاحيات الصندوق خاصة بالمدير العام."); return; }
            EnterRecordContext("cashboxes");
            Screen("صلاحيات • " + box["name"], () => {
                var boxId = box.Id;
                var moduleControl = ModuleControl("cashboxes", DeleteRecord, next => { EditRecord("cashboxes", box, CashboxPermissionDefinition(), _ => next?.Invoke()); active = "cashboxes"; RenderShell(); });
                if (moduleControl is not null)
                    Body!.AddView(moduleControl);
                GenericLink(("cb_" + box["id"], "مصدر الصندوق", "cashboxes", (_, row) => row.Id == boxId, () => TabRow(("status", "نشط"), ("default", "لا"))), ("cb_deposit_" + box["id"], "بنود الصندوق", ModuleRegistry.Definition("cb_" + box["id"]).Module, (_, row) => Num(row["cashboxId"]) == boxId, () => TabRow(("status", "نشط")), TabScopedEditExtras(box)), ("fs_" + box["id"], "بنود الأجهزة", "operating-sources", (_, row) => row.Id == boxId, () => TabRow(("status", "نشط"))));
                var users = Rows("users");

                Text("حسابات الموظفين", "SectionTitle");
                // A user is listed only when active. Admins see all active users. Others also see
                // all of them when they have no permissions or hold user management; otherwise
                // they see only users whose permission they hold.
                var availableAccounts = users.Where(user => user["active"] == "نعم" && (IsAdmin || GetPermissions() is not { Length: > 0 } p || p.Contains("عرض/إدارة المستخدمين", StringComparer.OrdinalIgnoreCase) || p.Contains(user["permission"], StringComparer.OrdinalIgnoreCase))).ToList();
                var viewChecks = TabCashboxChecks("الموظفون الذين يمكنهم معرفة الصندوق وربط العمليات به ومتابعته", availableAccounts.Select(u => (u["username"], u["displayName"] + " • " + u["username"])), box["viewUsers"]);
                var depositChecks = TabCheckGroup("الموظفون الذين يستقبلون الإيداع في الصندوق", availableAccounts.Select(u => (u["username"], u["displayName"] + " • " + u["username"])), box["depositUsers"]);
                var spendChecks = TabCheckGroup("الموظفون الذين يمكنهم تنفيذ الصرف من هذا الصندوق", availableAccounts.Select(u => (u["username"], u["displayName"] + " • " + u["username"])), box["spendUsers"]);
                Switch? lockControls = null;
                // The shared lock switch is reused when already registered, so every screen
                // toggles the same control.
                lock (ModuleControlLock)
                    if (ModuleControls.TryGetValue("cashboxes::cashboxes", out var existingControl))
                        lockControls = existingControl.Switch;
                lockControls ??= MakeSwitch("تقفل جميع عناصر هذا النموذج", "cashboxes", null);
                Body!.AddView(lockControls);
                TabDeclareScopedPermissions(box);
                var rawMainGate = box["mainAccountReceivesSecurclikPayments"];
                // The stored gate text maps to three states: "نعم" is on, "لا" is off, and
                // anything else is not chosen yet.
                var mainGate = rawMainGate == "نعم" ? true : rawMainGate == "لا" ? false : (bool?)null;
                var mainAccount = TabCashboxAccountLabel(Value("mainAccountUsername", "المدير العام"))!;
                var technicalProof = (LabeledField)Fld("technicalAccountUsername", "حساب الاختبار أو النظام الذي التقط إشارة الهاتف", "tech-account", "text");
                // A private box whose primary account has confirmed always starts with the gate
                // on.
                var gate = box["kind"] == SchoolSchema.PrivateCashboxKind && ExternalOperationsRuntime.PrimaryAccountHasConfirmation(box)
                    ? Switch("تفعيل استقبال حوالات سecurclick في هذا الصندوق", true)
                    : Switch("تفعيل استقبال حوالات سecurclick في هذا الصندوق", mainGate is true);
                var gateExplanation = Text("لا يظهر هذا الشريط في الصناديق العامة. هذا الشريط يرخص تثبيت موعد HDATE في مضاعف 5 دقائق ثم ربط مبلغ السادس المستلم غير المنسوب في تلك النافذة بالحساب المطلوب.", "Muted");
                var gateStatusText = mainGate is null && box["kind"] == SchoolSchema.PrivateCashboxKind ? "لم يختر الحساب الرئيسي هذا الخيار بعد." : mainGate is false ? $"اختار {mainAccount} المستقبل السابق: سecurclick انتظر تثبيت موعد في مضاعف 5 دقائق ثم أرسله هنا بنفس المبلغ وبعد موعده." : $"مفعّل: أي موعد سecurclick المتبقي قبل {mainAccount} ثم تثبيت موعده في مضاعف 5 دقائق وإرساله هنا بنفس المبلغ وبعد موعده. إيداع {mainAccount} بعد هذه الإشارة يحسب سحبًا عن اليوم السابق.";
                var gateStatus = Text(gateStatusText, "Muted");
// Safety and gate texts are shown only for private boxes.
cashboxSafetyLayout!.Visibility = gateExplanation.Visibility = gateStatus.Visibility = box["kind"] == SchoolSchema.PrivateCashboxKind ? ViewStates.Visible : ViewStates.Gone;
                AsyncUi(async token => ValidatePrimaryAccountHealth(await ExternalOperationsRuntime.QueryAsync(ExternalServiceConfig.Current, "balance-snapshot", SchoolSchema.BalancedReference("401-", boxId, "balance"), new() { ["cashboxId"] = boxId.ToString(), ["username"] = Value("technicalAccountUsername", "بدون حساب") }, token), SchoolSchema.CurrentCashbox(box, Rows("cashboxes"), Rows("money-transactions")), token), generation, "صحة السقف والرصيد");
                technicalProof.Value = box["technicalAccountUsername"];
                var mainMoneyCheckedUsernames = TabSplitUsernames(box["mainAccountMoneyUsernames"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var mainMoneyViewChecks = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
                var mainMoneyControls = new List<View>();
                var mainCashboxOptions = Rows("cashboxes").Where(row => row["kind"] == SchoolSchema.PrivateCashboxKind && row["status"] != "ملغى" && !Same(row["id"], box["id"])).Select(row => new TabChoice(row["id"], TabCashboxFunctionLabel(row) + " • " + (row["name"].Length == 0 ? row["code"] : row["name"]))).OrderBy(choice => choice.Label).ToList();
                foreach (var choice in mainCashboxOptions)
                {
                    var local = new CheckBox(this) { Text = choice.Label, Checked = mainMoneyCheckedUsernames.Contains(choice.Value) };
                    mainMoneyViewChecks[choice.Value] = local;
                    mainMoneyControls.Add(local);
                    Body!.AddView(local);
                }
                foreach (var noAccountText in new[] { "لا حاجة إلى عرض هذه الصناديق: يمكن استلمهما بدون حساب.", "بطاقات البنك وتحويلات بريدية" })
                {
                    var noAccount = Text(noAccountText, "Muted");
                    mainMoneyControls.Add(noAccount);
                    Body.AddView(noAccount);
                }
                Action<bool> applyPermissionView = _ => { };
                Action applyMainGateView = () => {
                    var gateVisible = box["kind"] == SchoolSchema.PrivateCashboxKind;
                    var locked = lockControls?.Checked == true;
                    // The gate toggle hides once the primary account has confirmed, or when the
                    // form is locked.
                    gate.Visibility = gateStatus.Visibility = gateVisible && !locked && !ExternalOperationsRuntime.PrimaryAccountHasConfirmation(box) ? ViewStates.Visible : ViewStates.Gone;
                    mainAccount = TabCashboxAccountLabel(Value("mainAccountUsername", "المدير العام"))!;
                    gateStatus.Text = mainGate is null && box["kind"] == SchoolSchema.PrivateCashboxKind ? "لم يختر الحساب الرئيسي هذا الخيار بعد." : mainGate is false ? $"اختار {mainAccount} المستقبل السابق: سecurclick انتظر تثبيت موعد في مضاعف 5 دقائق ثم أرسله هنا بنفس المبلغ وبعد موعده." : $"مفعّل: أي موعد سecurclick المتبقي قبل {mainAccount} ثم تثبيت موعده في مضاعف 5 دقائق وإرساله هنا بنفس المبلغ وبعد موعده. إيداع {mainAccount} بعد هذه الإشارة يحسب سحبًا عن اليوم السابق.";
                    foreach (var control in mainMoneyControls)
                        control.Visibility = gateVisible && !locked && gate.Checked ? ViewStates.Visible : ViewStates.Gone;
                    foreach (var option in mainCashboxOptions)
                        mainMoneyViewChecks[option.Value].Visibility = gateVisible && !locked && gate.Checked ? ViewStates.Visible : ViewStates.Gone;
                    // A private box restores its stored main-money choices and stops here. Other
                    // boxes force the main account into the deposit and view lists and lock the
                    // permission view.
                    if (box["kind"] == SchoolSchema.PrivateCashboxKind)
                    {
                        foreach (var option in mainCashboxOptions)
                            mainMoneyViewChecks[option.Value].Checked = mainMoneyCheckedUsernames.Contains(option.Value);
                        applyPermissionView(lockControls?.Checked == true);
                        return;
                    }
                    TabSetCheckedUsernames(depositChecks, [mainAccount]);
                    TabSetCheckedUsernames(viewChecks, [mainAccount]);
                    applyPermissionView(true);
                };
                // The generation number lets a late background result be ignored once the screen
                // has been rebuilt.
                var permissionGeneration = Interlocked.Increment(ref prefillGeneration);
                var localSafetyLayout = cashboxSafetyLayout;
                // The result is applied only while the activity is alive, the generation matches
                // and the same layout is still shown.
                _ = Task.Run(() => TabOperatingCashboxControl(boxId))
                    .ContinueWith(result => InvokeOnMainThread(() => { if (IsAlive && generation == permissionGeneration && cashboxSafetyLayout == localSafetyLayout && localSafetyLayout is not null) localSafetyLayout.Visibility = result.Result ? ViewStates.Visible : ViewStates.Gone; }), TaskScheduler.Default);
                Action applyFunctionView = () => { };
                var summary = TabModulePermissionSummary(Body!, "cashboxes", boxId);
                void refreshSurclikGate()
                    => AsyncUi(async token =>
                    {
                        var snapshot = await ExternalOperationsRuntime.QueryAsync(ExternalServiceConfig.Current, "balance-snapshot",
                            SchoolSchema.BalancedReference("402-", boxId, "snapshot"), new() { ["cashboxId"] = boxId.ToString(), ["username"] = box["username"] }, token);
                        return FuturesSafetyService.SurclikGateEnabled(ReadExternalResult(snapshot.Body, ExternalServiceConfig.SurclikGateFields));
                    }, generation, "إشارة سecurclick", (bool enabled) => mainGate = enabled ? true : mainGate is true ? false : null, applyMainGateView);
                Action<bool> applyMainGateLock = value => {
                    gate.Checked = value || ExternalOperationsRuntime.PrimaryAccountHasConfirmation(box) || mainGate is true;
                    applyMainGateView();
                };
                applyPermissionView = locked => { applyFunctionView = TabBuildCreationPermissionControls(box, users, viewChecks, depositChecks, spendChecks, lockControls, applyMainGateLock); if (summary is not null) summary.Visibility = ViewStates.Gone; };
                applyPermissionView(lockControls!.Checked);
                if (ExternalOperationsRuntime.SurclikGateField() is not null) TabOfflineExternalValue("cashboxes", box["id"], refreshSurclikGate);
                var functionVisible = box["kind"] is SchoolSchema.PublicCashboxKind or SchoolSchema.PrivateCashboxKind;
                Text(functionVisible ? "الوظائف" : "هذا الصندوق الخاص مقفول على حساب واحد؛ وظائف العمليات الفنية لا يعرضها صناديق عامة.", functionVisible ? "SectionTitle" : "Muted");
                // An unknown stored function falls back to student receipts, so the choice always
                // has a valid value.
                box["function"] = CashboxProfiles.NormalizeFunction(box["function"]) is { } resolvedFunction ? resolvedFunction : CashboxProfiles.StudentReceiptsFunction;
                var function = ChoiceInput("ما الذي يخدمه هذا الصندوق؟", CashboxProfiles.Profiles.Where(choice => choice.Value is CashboxProfiles.NoReceiptsProfile or CashboxProfiles.StudentReceiptsProfile or CashboxProfiles.IndependentProfile or CashboxProfiles.DailyProfile or CashboxProfiles.CommunicationsProfile || box["kind"] == SchoolSchema.PrivateCashboxKind).Select(choice => (choice.Value, choice.Label, choice.Explanation)).ToArray(), CashboxProfiles.DefinitionValue(box["function"]), "اختر دور الصندوق...");
                function.SelectionChanged += () => applyFunctionView();
                var localSummary = summary;
                var reveal = Button(CashboxSummaryText(box, users), async (_, _) => {
                    if (localSummary is null) return;
                    var visible = localSummary.Visibility != ViewStates.Visible;
                    localSummary.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
                    if (!visible) return;
                    // The summary reloads the box from fresh data each time it is opened, not from
                    // the copy the screen was built with.
                    box = await TabFreshCashboxSnapshotAsync(boxId);
                    localSummary.RemoveAllViews();
                    TabModulePermissionSummary(localSummary, "cashboxes", boxId);
                });
                Body.AddView(reveal);
            }, true);
        }
#endif
        List<DataRecord> TabCashboxAccounts()
        {
            // Accounts whose active value is "لا" or "false" are excluded. Empty or other values
            // count as active.
            var accounts = Rows("users").Where(user => !string.IsNullOrWhiteSpace(user["username"]) && !user["active"].Equals("لا", StringComparison.OrdinalIgnoreCase) && !user["active"].Equals("false", StringComparison.OrdinalIgnoreCase)).ToList();
            var admin = Store.Data.Settings.GetValueOrDefault("defaultUser", "admin");
            // The default admin is always offered, even without a user row.
            if (!accounts.Any(user => user["username"].Equals(admin, StringComparison.OrdinalIgnoreCase)))
                accounts.Insert(0, TabRow(("username", admin), ("displayName", "المدير العام")));
            return accounts.GroupBy(user => user["username"], StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
        }
        Dictionary<string, CheckBox> TabCashboxChecks(string title, IEnumerable<(string Value, string Label)> choices, string selected)
        {
            Text(title, null);
            var selectedValues = TabTokens(selected);
            var checks = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
            foreach (var (value, label) in choices)
            {
                var check = new CheckBox(this) { Text = label, Checked = selectedValues.Contains(value) };
                Body.AddView(check);
                checks[value] = check;
            }
            return checks;
        }
        List<(string Field, string Username, CheckBox Check)> TabBuildCashboxPermissionControls(IEnumerable<DataRecord> users, DataRecord box)
        {
            var controls = new List<(string Field, string Username, CheckBox Check)>();
            Text("صلاحيات الحسابات داخل الصندوق", null);
            foreach (var user in users)
            {
                Text(user["displayName"] + " • " + user["username"], null);
                foreach (var (field, label) in new[] { ("viewUsers", "عرض"), ("depositUsers", "إيداع"), ("spendUsers", "صرف"), ("transferUsers", "تحويل • حقل تاريخي") })
                {
                    // Membership uses TabTokens, so the username check ignores case.
                    var check = new CheckBox(this) { Text = label, Checked = TabTokens(box[field]).Contains(user["username"]) };
                    Body.AddView(check);
                    controls.Add((field, user["username"], check));
                }
            }
            return controls;
        }
        static void TabApplyCashboxPermissions(DataRecord box, IEnumerable<(string Field, string Username, CheckBox Check)> controls)
        {
            foreach (var field in new[] { "viewUsers", "depositUsers", "spendUsers", "transferUsers" })
                box[field] = string.Join(',', controls.Where(control => control.Field == field && control.Check.Checked).Select(control => control.Username));
        }
        static HashSet<string> TabTokens(string value) =>
            value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        static bool TabYes(string value) =>
            value.Equals("نعم", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
        void TabArticles(DataRecord article, int index, Action refresh)
        {
            if (index == 0) { TabList("الأصناف", "articles", Rows("articles"), "articles", refresh, true, true, null, null, null, null, null); return; }
            if (index == 2) { TabList("تحت الحد الأدنى", "articles", Rows("articles").Where(row => TabNumber(row["quantity"]) <= TabNumber(row["minimum"])), "articles", refresh, false, false, null, null, null, null, null); return; }
            if (!TabRequireSelection("articles", article, index)) return;
            var movements = new List<DataRecord>();
            foreach (var module in new[] { "purchases", "sales" })
                foreach (var line in Rows("lines:" + module).Where(row => row["articleId"] == TabId(article) || row["article"] == Display(article)))
                {
                    var document = Rows(module).FirstOrDefault(row => TabId(row) == line["parentId"]);
                    var movement = line.Clone();
                    movement["type"] = module == "purchases" ? "شراء" : "بيع";
                    movement["date"] = document?["date"] ?? "";
                    movements.Add(movement);
                }
            foreach (var loss in Rows("losses").Where(row => row["articleId"] == TabId(article) || row["article"] == Display(article)))
            {
                var movement = loss.Clone();
                movement["type"] = "خسارة";
                movements.Add(movement);
            }
            TabList("حركة المخزون", "article-movements", movements, "articles", refresh, false, false, null, null, TabDefinition("article-movements", "حركة المخزون", [("date", "التاريخ", "date"), ("type", "العملية", "text"), ("article", "الصنف", "text"), ("quantity", "الكمية", "number"), ("price", "السعر", "number"), ("total", "المجموع", "number")]), null, null);
        }
        void TabDocument(string module, DataRecord document, int index, Action refresh)
        {
            var title = ModuleBlueprints.For(module).Tabs[index];
            if (index == 0) { TabList(title, module, Rows(module), module, refresh, false, true, null, null, null, null, null); return; }
            if (!TabRequireSelection(module, document, index)) return;
            var scope = index == 1 ? "lines:" + module : "document-payments:" + module;
            TabList(title, scope, TabScoped(scope, document), module, refresh, false, false, null, null, null, () =>
            {
                Text($"المستند: {Display(document)} — المجموع: {document["total"]} — المدفوع: {document["paid"]} — الباقي: {document["remaining"]}", null);
                if (index == 1 && (module is "purchases" or "sales") && TabAllowsAction(module, "إضافة"))
                    ActionButton("إضافة بند", () => TabStockLine(module, document, refresh), null);
                if (index == 1 && module == "invoices" && TabAllowsAction(module, "إضافة"))
                    ActionButton("نسخ بنود من عملية بيع", () => TabInvoiceFromSale(document, refresh), null);
            }, null);
        }
        void TabInvoiceFromSale(DataRecord invoice, Action refresh)
        {
            TabAttachInvoiceSale(invoice, refresh);
        }
        void TabStockLine(string module, DataRecord document, Action refresh)
        {
            TabPickRecord("articles", "اختيار الصنف", article => Screen("إضافة بند", () =>
            {
                Text(Display(article), null);
                var quantity = Input("الكمية", "1", "number", null);
                var price = Input("سعر الوحدة", article[module == "purchases" ? "buyPrice" : "salePrice"], "number", null);
                var cost = module == "sales" ? Input("تكلفة شراء الوحدة عند البيع", article["buyPrice"], "number", null) : null;
                var note = Input("ملاحظة", "", "text", null);
                ActionButton("حفظ البند", async () =>
                {
                    try
                    {
                        if (!TabTryNumber(quantity.Text, out var count) || !TabTryNumber(price.Text, out var unitPrice) || count <= 0 || unitPrice < 0)
                        { Alert("أدخل كمية موجبة وسعرًا صحيحًا غير سالب."); return; }
                        if (cost is not null && (!TabTryNumber(cost.Text, out var unitCost) || unitCost < 0))
                        { Alert("أدخل تكلفة شراء صحيحة وغير سالبة."); return; }
                        var currentArticle = Rows("articles").FirstOrDefault(row => row.Id == article.Id);
                        if (currentArticle is null) { Alert("الصنف لم يعد موجودًا."); return; }
                        // Stock is checked again against the current article row, because the
                        // picked copy may be stale.
                        if (module == "sales" && TabNumber(currentArticle["quantity"]) < count) { Alert("المخزون لا يكفي لهذه الكمية."); return; }
                        var currentDocument = Rows(module).FirstOrDefault(row => row.Id == document.Id);
                        if (currentDocument is null) { Alert("المستند لم يعد موجودًا."); return; }
                        if (TabCancelled(currentDocument)) { Alert("المستند ملغى؛ لا يمكن إضافة بنود إليه."); return; }
                        await RunOnlineAtomicAsync(() =>
                        {
                            // Sales record the cost entered by the user; purchases use the unit
                            // price as the cost.
                            AndroidBusinessOnlineWorkflow.AddStockLine(Store, module, document, article, count, unitPrice, module == "sales" ? TabNumber(cost!.Text ?? "") : unitPrice, note.Text ?? "");
                            Audit("إضافة بند مخزون", module, $"{Display(article)} × {count}");
                        });
                        refresh();
                    }
                    catch (AppException exception) { Alert(exception.Message); }
                }, null);
            }, true));
        }
        void TabLibrary(DataRecord book, int index, Action refresh)
        {
            if (index == 1) { TabList("الكتب", "library", Rows("library"), "library", refresh, true, true, null, null, null, null, null); return; }
            TabList("إعارة/إرجاع", "library-loans", Rows("library-loans"), "library", refresh, false, false, null, null, null, () =>
            {
                if (TabAllowsAction("library", "إعارة"))
                    ActionButton("إعارة كتاب", () => TabPickRecord("library", "اختيار الكتاب", selected => ShowLoan(selected, false)), null);
            }, loan =>
            {
                if (!loan["status"].Contains("رجع") && TabAllowsAction("library", "إرجاع"))
                    ActionButton("تسجيل الإرجاع", () => ShowLoan(loan, true), null);
            });
        }
        void TabSms(DataRecord message, int index, Action refresh)
        {
            if (index == 0) { TabList("الرسائل", "sms", Rows("sms"), "sms", refresh, true, true, null, null, null, null, null); return; }
            if (index == 1)
            {
                // Recipients are grouped by the exact phone string, so differently formatted
                // numbers stay separate.
                var recipients = Rows("sms").Where(row => !string.IsNullOrWhiteSpace(row["phone"])).GroupBy(row => row["phone"]).Select(group => TabRow(("recipient", group.First()["recipient"]), ("phone", group.Key), ("count", group.Count().ToString())));
                TabList("المستلمون", "sms-recipients", recipients, "sms", refresh, false, false, null, null, TabDefinition("sms-recipients", "المستلمون", [("recipient", "المستلم", "text"), ("phone", "الهاتف", "phone"), ("count", "الرسائل", "number")]), () =>
                {
                    if (!TabAllowsAction("sms", "إضافة تلميذ")) return;
                    ActionButton("إضافة مستلم من التلاميذ", () => TabPickRecord("students", "اختيار تلميذ", student =>
                    {
                        var row = TabRow(("date", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), ("studentId", TabId(student)), ("recipient", Display(student)), ("phone", student["phone"]), ("status", "في صندوق التصدير المحلي"));
                        EditRecord("sms", row, TabRowDefinition("sms"), _ => refresh());
                    }), null);
                }, null);
                return;
            }
            TabList("صندوق التصدير", "sms", Rows("sms").Where(row => !row["status"].Contains("متجاهل")), "sms", refresh, false, false, null, null, null, () =>
            {
                Text("هذه قائمة رسائل محلية. إرسال SMS الفعلي يتطلب ربط مزود خدمة؛ التصدير لا يعني الإرسال.", null);
                ActionButton("تصدير القائمة", () => ExportRecords("sms-outbox", TabRowDefinition("sms"), Rows("sms").Where(row => !row["status"].Contains("متجاهل"))), null);
            }, null);
        }
        void TabExits(Action refresh)
        {
            TabList("وصولات الخروج", "student-exits", Rows("student-exits"), "vouchers", refresh, false, false, null, null, null, () => TabStudentExit(refresh), exit => TabStudentReturn(exit, refresh));
        }
        void TabPhotos(DataRecord photo, int index, Action refresh)
        {
            if (index == 0) { ShowPhotoScanner(); return; }
            var photos = Rows("photo-scanner");
            // Person photos not already in the scanner list are added, matched by exact file path.
            foreach (var module in new[] { "students", "teachers" })
                foreach (var person in Rows(module).Where(candidate => !string.IsNullOrWhiteSpace(candidate["photo"])))
                    if (!photos.Any(file => file["file"] == person["photo"]))
                        photos.Add(TabRow(("person", Display(person)), ("file", person["photo"]), ("code", person["code"]), ("status", "مرفق بالملف")));
            TabList("الملف", "photo-scanner", photos, "photo-scanner", refresh, false, false, null, null, null, null, row =>
            {
                if (string.IsNullOrWhiteSpace(row["file"])) return;
                ActionButton("عرض الصورة", () => Screen("الصورة", () =>
                {
                    // The image is decoded at a quarter of its width and height to limit memory
                    // use.
                    var bitmap = BitmapFactory.DecodeFile(row["file"], new BitmapFactory.Options { InSampleSize = 4 });
                    if (bitmap is null) { Text("ملف الصورة غير موجود على هذا الجهاز؛ يلزم نقل المرفق أو تنزيله من الخادم.", null); return; }
                    var image = new ImageView(this);
                    image.SetImageBitmap(bitmap);
                    image.SetAdjustViewBounds(true);
                    Body.AddView(image);
                }, true), null);
            });
        }
#if UNJOINED
        void ShowBadgeDraft(DataRecord? original, DataRecord draft)
        {
            EnterRecordContext("badges");
            var person = TabBadgePerson(draft);
            // Free-name badges are allowed only for admins or for accounts not bound to a teacher
            // or employee.
            var freeNameAllowed = IsAdmin || _boundTeacherId == 0 && _boundEmployeeId == 0;
            Screen(draft.Id == 0 ? "إضافة بطاقة" : "تعديل بطاقة • " + draft["person"], () => TabBadgeDraftForm(original, draft, person, freeNameAllowed), true);
        }
#endif
}
