/*
 * Builds the right-to-left cash-box workspace: a tab control whose tabs show boxes, money sources
 * and outlets, movements, transfers, per-box user permissions and a balance report. Every view is
 * fed from the store's box list under module.Key and the movement, transfer and category lists
 * named by the constants below. A box's balance is recomputed by BoxState from its opening
 * balance, approved movements and approved transfers. Each editing action writes a list back to
 * the store, records an audit entry and calls Refresh, which reloads all six bound collections,
 * re-finds the selected box and redraws the cards and the detail panel.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraveVio;

/// <summary>
/// Static factory for the workspace plus the permission and parsing helpers it shares with its
/// local functions.
/// </summary>
internal static class CashboxWorkspaces
{
    /// <summary>
    /// Store key of the movement list; BoxState, Refresh and Delete all read it, so a change here
    /// must match how PostMovement stores records.
    /// </summary>
    private const string MovementsKey = "cashbox-movements";
    /// <summary>
    /// Store key of the transfer list; each transfer links to boxes through its fromId and toId
    /// fields.
    /// </summary>
    private const string TransfersKey = "cashbox-transfers";
    /// <summary>
    /// Store key of the money source and outlet categories; movements point to one through
    /// categoryKey, which holds a category's code.
    /// </summary>
    private const string CategoriesKey = "cashbox-categories";

    /// <summary>
    /// Assembles the whole workspace and returns it. The local functions below capture the store,
    /// currentUser and the shared collections, so they must be defined before the buttons that call
    /// them are created, and the initial Refresh runs last, once every grid and host exists.
    /// </summary>
    internal static UIElement Create(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit, string currentUser)
    {
        var tabs = new TabControl { Margin = new Thickness(10), FlowDirection = FlowDirection.RightToLeft };

        // Six bound collections, one per grid; Refresh clears and refills them in place so the
        // grids keep their ItemsSource and only need Items.Refresh.
        var boxes = new ObservableCollection<DataRecord>();
        var movements = new ObservableCollection<DataRecord>();
        var transfers = new ObservableCollection<DataRecord>();
        var permissions = new ObservableCollection<DataRecord>();
        var reports = new ObservableCollection<DataRecord>();
        var categories = new ObservableCollection<DataRecord>();
        // Called before any view is built so the category tab and the default category picked in
        // Operation can find entries on first use.
        CashboxOnlineWorkflow.EnsureCategoryDefaults(store);
        // Box grid columns; balance is filled in by Refresh from BoxState, not typed by a user.
        var boxModule = WorkspaceUi.SubModule("cashbox-view", "الصناديق", module.Color,
            new FieldDefinition("name", "الصندوق", "text"), new FieldDefinition("custodian", "أمين الصندوق", "text"),
            new FieldDefinition("function", "وظيفة الصندوق", "text"),
            new FieldDefinition("balance", "الرصيد", "number"), new FieldDefinition("spendingAllowed", "السماح بالصرف", "text"),
            new FieldDefinition("status", "الحالة", "text"), new FieldDefinition("receiveSources", "مصادر الاستقبال", "text"),
            new FieldDefinition("transferTargets", "وجهات التحويل", "text"),
            new FieldDefinition("note", "ملاحظات", "multiline"));
        // The same movement definition is reused for the full movement grid, the per-box grid in
        // the detail panel and the printed statement.
        var movementModule = WorkspaceUi.SubModule(MovementsKey, "حركات الصندوق", module.Color,
            new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("cashbox", "الصندوق", "text"),
            new FieldDefinition("type", "العملية", "text"), new FieldDefinition("amount", "المبلغ", "number"),
            new FieldDefinition("category", "مصدر/مخرج المال", "text"), new FieldDefinition("reference", "المرجع", "text"),
            new FieldDefinition("reason", "البيان", "text"), new FieldDefinition("user", "المستخدم", "text"),
            new FieldDefinition("collectorUser", "حساب المحصل", "text"), new FieldDefinition("collectorName", "اسم المحصل", "text"),
            new FieldDefinition("collectedOn", "تاريخ التحصيل", "date"), new FieldDefinition("status", "الحالة", "text"));
        var transferModule = WorkspaceUi.SubModule(TransfersKey, "التحويلات", module.Color,
            new FieldDefinition("number", "رقم التحويل", "text"), new FieldDefinition("date", "التاريخ", "date"),
            new FieldDefinition("from", "من صندوق", "text"), new FieldDefinition("to", "إلى صندوق", "text"),
            new FieldDefinition("amount", "المبلغ", "number"), new FieldDefinition("status", "الحالة", "text"),
            new FieldDefinition("requestedBy", "طالب التحويل", "text"), new FieldDefinition("approvedBy", "المعتمد", "text"),
            new FieldDefinition("reason", "البيان", "text"));
        // Rows for this grid are built in memory by Refresh, one per visible box, and are not
        // stored under this key.
        var permissionModule = WorkspaceUi.SubModule("cashbox-permission-view", "صلاحيات الصناديق", module.Color,
            new FieldDefinition("cashbox", "الصندوق", "text"), new FieldDefinition("view", "العرض", "text"),
            new FieldDefinition("deposit", "الإيداع", "text"), new FieldDefinition("spend", "الصرف", "text"),
            new FieldDefinition("transfer", "التحويل", "text"));
        // Report rows are also built by Refresh from BoxState, so the report always matches the
        // card and tile figures.
        var reportModule = WorkspaceUi.SubModule("cashbox-report", "تقرير أرصدة الصناديق", module.Color,
            new FieldDefinition("cashbox", "الصندوق", "text"), new FieldDefinition("opening", "الرصيد الافتتاحي", "number"),
            new FieldDefinition("deposits", "الإيداعات", "number"), new FieldDefinition("spending", "المصروف", "number"),
            new FieldDefinition("incoming", "تحويلات داخلة", "number"), new FieldDefinition("outgoing", "تحويلات خارجة", "number"),
            new FieldDefinition("balance", "الرصيد الحالي", "number"));
        var categoryModule = WorkspaceUi.SubModule(CategoriesKey, "مصادر الأموال ومخارجها", module.Color,
            new FieldDefinition("name", "الاسم", "text"), new FieldDefinition("direction", "الاتجاه", "text"),
            new FieldDefinition("status", "الحالة", "text"), new FieldDefinition("fixed", "ثابت", "text"),
            new FieldDefinition("note", "ملاحظات", "multiline"));
        // One grid per sub-module; the grids read from the collections above, which Refresh keeps
        // filling.
        var boxGrid = WorkspaceUi.DataGridFor(boxModule, boxes);
        var movementGrid = WorkspaceUi.DataGridFor(movementModule, movements);
        var transferGrid = WorkspaceUi.DataGridFor(transferModule, transfers);
        var permissionGrid = WorkspaceUi.DataGridFor(permissionModule, permissions);
        var reportGrid = WorkspaceUi.DataGridFor(reportModule, reports);
        var categoryGrid = WorkspaceUi.DataGridFor(categoryModule, categories);
        // Header figures: total balance of visible boxes, their count and the number of pending
        // transfers, all rewritten by Refresh.
        var total = WorkspaceUi.Label("0.00 دج", 25, FontWeights.Bold, WorkspaceUi.BrushOf(module.Color));
        var count = WorkspaceUi.Label("0", 25, FontWeights.Bold, WorkspaceUi.BrushOf("#FF4A72A8"));
        var pending = WorkspaceUi.Label("0", 25, FontWeights.Bold, WorkspaceUi.BrushOf("#FFD9534F"));
        // The box picked from the cards; it survives Refresh by Id and takes precedence over the
        // grid selection in SelectedBox and Operation.
        DataRecord? selectedCashbox = null;
        var cashboxCards = new WrapPanel { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(4) };
        var cashboxDetailsHost = new Grid { FlowDirection = FlowDirection.RightToLeft };

        // A box is visible to a manager, to holders of the view-all extra permission, to its
        // custodian (matched on custodian or custodianUser, ignoring case) and to anyone named in
        // one of its four user lists. SplitUsers ignores case, so "Ali" in viewUsers lets "ali"
        // see the box.
        bool CanSee(DataRecord box) => IsCashboxManager() || PermissionRuntime.HasExtra("cashbox:view-all") ||
                                       box["custodian"].Equals(currentUser, StringComparison.OrdinalIgnoreCase) ||
                                       box["custodianUser"].Equals(currentUser, StringComparison.OrdinalIgnoreCase) ||
                                       new[] { "viewUsers", "depositUsers", "spendUsers", "transferUsers" }.Any(field => SplitUsers(box[field]).Contains(currentUser));
        (decimal Opening, decimal Deposits, decimal Spending, decimal Incoming, decimal Outgoing, decimal Balance) BoxState(DataRecord box)
        {
            var opening = Number(box["openingBalance"]);
            // Movements link to a box by its Id as an invariant-culture string, not by name, so
            // renaming a box keeps its history.
            var boxMovements = store.GetRecords(MovementsKey).Where(record => record["cashboxId"] == box.Id.ToString(CultureInfo.InvariantCulture));
            // Only movements whose status is the approved value count; any other status adds
            // nothing to the balance.
            var deposits = boxMovements.Where(record => record["type"] == "إيداع" && record["status"] == "معتمد").Sum(record => Number(record["amount"]));
            var spending = boxMovements.Where(record => record["type"] == "صرف" && record["status"] == "معتمد").Sum(record => Number(record["amount"]));
            // Transfers count only once approved; a pending transfer moves no money in either box.
            var approved = store.GetRecords(TransfersKey).Where(record => record["status"] == "معتمد");
            var incoming = approved.Where(record => record["toId"] == box.Id.ToString(CultureInfo.InvariantCulture)).Sum(record => Number(record["amount"]));
            var outgoing = approved.Where(record => record["fromId"] == box.Id.ToString(CultureInfo.InvariantCulture)).Sum(record => Number(record["amount"]));
            return (opening, deposits, spending, incoming, outgoing, opening + deposits - spending + incoming - outgoing);
        }
        // Reloads every view from the store. Boxes come first because visibleIds, built from them,
        // decides which movements and transfers are shown; the detail panel is drawn last because
        // it filters the refilled movements collection.
        void Refresh()
        {
            var allBoxes = store.GetRecords(module.Key);
            boxes.Clear();
            foreach (var box in allBoxes.Where(CanSee))
            { box["balance"] = BoxState(box).Balance.ToString("0.##", CultureInfo.InvariantCulture); boxes.Add(box); }
            // Ids of visible boxes; a transfer shows if either end is visible, so a custodian sees
            // transfers into their box from boxes they cannot see.
            var visibleIds = boxes.Select(box => box.Id.ToString(CultureInfo.InvariantCulture)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            movements.Clear();
            foreach (var movement in store.GetRecords(MovementsKey).Where(record => visibleIds.Contains(record["cashboxId"])))
                movements.Add(movement);
            transfers.Clear();
            foreach (var transfer in store.GetRecords(TransfersKey).Where(record => visibleIds.Contains(record["fromId"]) || visibleIds.Contains(record["toId"])))
                transfers.Add(transfer);
            permissions.Clear();
            foreach (var box in allBoxes.Where(CanSee))
            {
                // Each permission row shows the four user lists of one visible box, with an empty
                // list shown as a dash by DisplayUsers.
                permissions.Add(new DataRecord
                {
                    ["cashbox"] = box["name"],
                    ["view"] = DisplayUsers(box["viewUsers"]),
                    ["deposit"] = DisplayUsers(box["depositUsers"]),
                    ["spend"] = DisplayUsers(box["spendUsers"]),
                    ["transfer"] = DisplayUsers(box["transferUsers"])
                });
            }
            reports.Clear();
            foreach (var box in allBoxes.Where(CanSee))
            {
                var q = BoxState(box);
                reports.Add(new DataRecord
                {
                    ["cashbox"] = box["name"],
                    ["opening"] = q.Opening.ToString("0.##", CultureInfo.InvariantCulture),
                    ["deposits"] = q.Deposits.ToString("0.##", CultureInfo.InvariantCulture),
                    ["spending"] = q.Spending.ToString("0.##", CultureInfo.InvariantCulture),
                    ["incoming"] = q.Incoming.ToString("0.##", CultureInfo.InvariantCulture),
                    ["outgoing"] = q.Outgoing.ToString("0.##", CultureInfo.InvariantCulture),
                    ["balance"] = q.Balance.ToString("0.##", CultureInfo.InvariantCulture)
                });
            }
            categories.Clear();
            // Categories are sorted by direction and then name, as plain string order.
            foreach (var category in store.GetRecords(CategoriesKey).OrderBy(item => item["direction"]).ThenBy(item => item["name"]))
                categories.Add(category);
            total.Text = $"{boxes.Sum(box => BoxState(box).Balance):N2} دج";
            count.Text = boxes.Count.ToString(CultureInfo.InvariantCulture);
            // Counts pending transfers across the whole store, not only those touching visible
            // boxes.
            pending.Text = store.GetRecords(TransfersKey).Count(record => record["status"] == "بانتظار الاعتماد").ToString(CultureInfo.InvariantCulture);
            // Store reads give new record objects, so the old selection is swapped for the
            // reloaded record with the same Id; it becomes null if that box is no longer visible.
            if (selectedCashbox is not null)
                selectedCashbox = boxes.FirstOrDefault(box => box.Id == selectedCashbox.Id);
            // Falls back to the first visible box, so the detail panel shows a box whenever at
            // least one is visible.
            selectedCashbox ??= boxes.FirstOrDefault();
            boxGrid.Items.Refresh(); movementGrid.Items.Refresh(); transferGrid.Items.Refresh();
            permissionGrid.Items.Refresh(); reportGrid.Items.Refresh(); categoryGrid.Items.Refresh();
            RenderCashboxCards();
            RenderSelectedCashboxDetails();
        }
        // The card selection takes precedence over the grid selection. Edit, ToggleActive, Delete and
        // SetPermissions all act on this box.
        DataRecord? SelectedBox() => selectedCashbox ?? boxGrid.SelectedItem as DataRecord;
        // Checks a new or edited box before saving; excludedId lets an edited box keep its own
        // code and name. Add passes the default 0, so every stored box with another Id is
        // compared. Each failure warns once and stops at the first rule broken.
        bool Validate(DataRecord candidate, long excludedId = 0)
        {
            if (string.IsNullOrWhiteSpace(candidate["code"]) || string.IsNullOrWhiteSpace(candidate["name"]))
            { Warn(owner, "رمز الصندوق واسمه إلزاميان."); return false; }
            if (Number(candidate["openingBalance"]) < 0)
            { Warn(owner, "الرصيد الافتتاحي لا يمكن أن يكون سالباً."); return false; }
            // Code and name are each unique, ignoring case: a new box named "main" is refused if
            // "Main" exists.
            if (store.GetRecords(module.Key).Any(box => box.Id != excludedId && (box["code"].Equals(candidate["code"], StringComparison.OrdinalIgnoreCase) || box["name"].Equals(candidate["name"], StringComparison.OrdinalIgnoreCase))))
            { Warn(owner, "يوجد صندوق بالرمز أو الاسم نفسه."); return false; }
            if (string.IsNullOrWhiteSpace(candidate["custodian"]))
            { Warn(owner, "يجب تحديد أمين الصندوق من قائمة الموظفين أو الأساتذة أو الحسابات."); return false; }
            return true;
        }
        // Adds a box through the editor dialog and inserts it at the head of the list.
        void Add(object? s, RoutedEventArgs e)
        {
            // Returns silently for non-managers; the button is hidden for them, but the check also
            // covers any other caller.
            if (!IsCashboxManager()) return;
            var records = store.GetRecords(module.Key);
            // Proposes a code from the current count, e.g. four stored boxes give "BOX-005"; new
            // boxes start with spending disabled and an opening balance of 0.
            var initial = new DataRecord { ["code"] = $"BOX-{records.Count + 1:000}", ["type"] = "صندوق", ["parent"] = string.Empty, ["openingBalance"] = "0", ["spendingAllowed"] = "لا", ["status"] = "نشط" };
            var dialog = new CashboxEditorWindow(owner, store, initial, true, module.Color);
            // The dialog works on initial itself, so the values it returns are read from that
            // record; a cancelled dialog or a failed check saves nothing.
            if (dialog.ShowDialog() != true || !Validate(initial)) return;
            records.Insert(0, initial); store.SetRecords(module.Key, records); audit("إضافة صندوق", initial["name"]); Refresh();
        }
        // Edits a clone so a cancelled dialog or a failed check leaves the shown record untouched,
        // then copies the draft values into the freshly loaded stored record.
        void Edit(object? s, RoutedEventArgs e)
        {
            if (!IsCashboxManager() || SelectedBox() is not { } selected) return;
            var draft = selected.Clone();
            var dialog = new CashboxEditorWindow(owner, store, draft, false, module.Color);
            if (dialog.ShowDialog() != true || !Validate(draft, selected.Id)) return;
            var records = store.GetRecords(module.Key);
            var actual = records.First(box => box.Id == selected.Id);
            // A new case-insensitive dictionary replaces the values, so keys from the draft are
            // looked up the same way as before.
            actual.Values = new Dictionary<string, string>(draft.Values, StringComparer.OrdinalIgnoreCase);
            store.SetRecords(module.Key, records); audit("تعديل صندوق", actual["name"]); Refresh();
        }
        // Flips a box between the active and disabled status values; BoxActive decides the current
        // state, so a status of "لا" also counts as disabled and becomes active.
        void ToggleActive(object? s, RoutedEventArgs e)
        {
            if (!IsCashboxManager() || SelectedBox() is not { } selected) return;
            var records = store.GetRecords(module.Key);
            var actual = records.First(box => box.Id == selected.Id);
            actual["status"] = BoxActive(actual) ? "معطل" : "نشط";
            store.SetRecords(module.Key, records); audit("تغيير حالة صندوق", actual["name"] + " • " + actual["status"]); Refresh();
        }
        // Deletes a box only when it is not the main box, has a zero balance, has no child boxes
        // naming it as parent and has no saved movements or transfers; each blocked case warns and
        // returns before the confirmation prompt.
        void Delete(object? s, RoutedEventArgs e)
        {
            if (!IsCashboxManager() || SelectedBox() is not { } selected) return;
            if (selected["code"].Equals("MAIN", StringComparison.OrdinalIgnoreCase) || selected["type"].Equals("رئيسي", StringComparison.OrdinalIgnoreCase))
            { Warn(owner, "لا يمكن حذف الصندوق الرئيسي."); return; }
            if (BoxState(selected).Balance != 0)
            { Warn(owner, "لا يمكن حذف صندوق له رصيد. صفّ الرصيد أو عطّل الصندوق بدلاً من حذفه."); return; }
            var records = store.GetRecords(module.Key);
            // Children point to a parent by name, not Id, so this match is by name, ignoring case.
            if (records.Any(box => box["parent"].Equals(selected["name"], StringComparison.OrdinalIgnoreCase)))
            { Warn(owner, "لا يمكن حذف صندوق أب ما دامت له صناديق فرعية. انقل الصناديق الفرعية أولاً."); return; }
            // Any movement or transfer, in any status, blocks deletion, so rejected and pending
            // records still keep the box.
            bool hasUsage = store.GetRecords(MovementsKey).Any(item => item["cashboxId"] == selected.Id.ToString(CultureInfo.InvariantCulture))
                            || store.GetRecords(TransfersKey).Any(item => item["fromId"] == selected.Id.ToString(CultureInfo.InvariantCulture) || item["toId"] == selected.Id.ToString(CultureInfo.InvariantCulture));
            if (hasUsage)
            { Warn(owner, "لا يمكن حذف صندوق له حركات أو تحويلات محفوظة؛ استخدم التعطيل للحفاظ على السجل المالي."); return; }
            var answer = OnlineMessageBox.Show(owner, $"سيُحذف الصندوق «{selected["name"]}» نهائياً لأنه لا يملك حركات مالية. هل تريد المتابعة؟", "حذف صندوق", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            if (answer != MessageBoxResult.Yes) return;
            records.Remove(selected);
            store.SetRecords(module.Key, records);
            audit("حذف صندوق", selected["name"]);
            Refresh();
        }
        // Opens the permission editor over active users only (those whose active field is not
        // "لا") and stores each of the four rights as a separate serialised user list on the box.
        void SetPermissions(object? s, RoutedEventArgs e)
        {
            if (!IsCashboxManager() || SelectedBox() is not { } selected) return;
            var users = store.GetRecords("users").Where(user => !user["active"].Equals("لا", StringComparison.OrdinalIgnoreCase)).ToList();
            var editor = new CashboxPermissionsWindow(owner, selected, users);
            if (editor.ShowDialog() != true) return;
            var records = store.GetRecords(module.Key);
            var actual = records.First(box => box.Id == selected.Id);
            actual["viewUsers"] = editor.Serialize(row => row.View);
            actual["depositUsers"] = editor.Serialize(row => row.Deposit);
            actual["spendUsers"] = editor.Serialize(row => row.Spend);
            actual["transferUsers"] = editor.Serialize(row => row.Transfer);
            store.SetRecords(module.Key, records); audit("صلاحيات صندوق", $"{actual["name"]} • {editor.Rows.Count} مستخدمين"); Refresh();
        }
        // A box can be used for an action only when it is active, the user holds that action's
        // general right, and, unless a manager, is named in the box's matching user list.
        bool CanUse(DataRecord box, string action, string field) =>
            BoxActive(box) && BoxPermitted(action) && (IsCashboxManager() || SplitUsers(box[field]).Contains(currentUser));
        // Records a deposit or, for the spending type, a spend. The selected card box is used when
        // the user may use it; otherwise the user picks from usable boxes. A spend also needs
        // spendingAllowed set and enough balance, and every movement is saved already approved.
        void Operation(string type)
        {
            var action = type == "صرف" ? "spend" : "deposit"; var field = type == "صرف" ? "spendUsers" : "depositUsers";
            var usable = store.GetRecords(module.Key).Where(box => CanUse(box, action, field)).ToList();
            // When no box is usable or the user cancels the picker, box is null and the warning
            // below reports missing rights.
            var box = (selectedCashbox is not null && usable.Any(candidate => candidate.Id == selectedCashbox.Id)) ? selectedCashbox : WorkspaceUi.ChooseRecord(owner, "اختيار صندوق " + type, usable.Select(record => ("صندوق", record)));
            if (box is null) { Warn(owner, $"لا توجد صلاحية {type} في صندوق نشط."); return; }
            // IsYes accepts "نعم" or "true"; any other value, including empty, blocks spending.
            if (type == "صرف" && !IsYes(box["spendingAllowed"])) { Warn(owner, "هذا الصندوق مضبوط على منع الصرف."); return; }
            var initial = new DataRecord { ["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["cashbox"] = box["name"], ["type"] = type, ["user"] = currentUser, ["status"] = "معتمد" };
            string categoryDirection = type == "صرف" ? "خروج" : "دخول";
            // Pre-fills the first active category whose direction matches: outlets for a spend,
            // sources for a deposit.
            var defaultCategory = store.GetRecords(CategoriesKey).FirstOrDefault(item => item["direction"].Equals(categoryDirection, StringComparison.OrdinalIgnoreCase) && item["status"].Equals("نشط", StringComparison.OrdinalIgnoreCase));
            initial["category"] = defaultCategory?["name"] ?? string.Empty;
            var dialogModule = WorkspaceUi.SubModule("cashbox-operation", type, module.Color,
                new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("cashbox", "الصندوق", "text"),
                new FieldDefinition("type", "العملية", "text"), new FieldDefinition("category", "مصدر/مخرج المال", "text"),
                new FieldDefinition("amount", "المبلغ", "number"),
                new FieldDefinition("reference", "المرجع", "text"), new FieldDefinition("reason", "سبب/بيان العملية", "multiline"));
            if (new RecordDialog(owner, dialogModule, initial).ShowDialog() != true) return;
            // Unparsable input becomes 0 through Number, so it is refused by the positive-amount
            // check.
            var amount = Number(initial["amount"]);
            if (amount <= 0) { Warn(owner, "أدخل مبلغاً أكبر من الصفر."); return; }
            // Only a spend is checked against the balance; e.g. balance 130 and amount 150 is
            // refused, while any positive deposit is accepted.
            if (type == "صرف" && BoxState(box).Balance < amount) { Warn(owner, "رصيد الصندوق غير كافٍ."); return; }
            // Fields set in the dialog are overwritten after it closes so box, type, user and
            // status cannot differ from the box chosen and the signed-in user.
            initial["code"] = "CBM-" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            initial["cashboxId"] = box.Id.ToString(CultureInfo.InvariantCulture);
            initial["cashbox"] = box["name"];
            initial["type"] = type;
            // Resolves the typed category name to that category's code; an unknown name leaves
            // categoryKey empty, so DeleteCategory would not see the movement as using any
            // category.
            initial["categoryKey"] = store.GetRecords(CategoriesKey).FirstOrDefault(item => item["name"].Equals(initial["category"], StringComparison.OrdinalIgnoreCase))?["code"] ?? string.Empty;
            initial["sourceModule"] = initial["categoryKey"];
            initial["user"] = currentUser;
            initial["status"] = "معتمد";
            // The posting itself is done by CashboxOnlineWorkflow with the box Id, type and user;
            // Refresh then redraws balances from the store.
            CashboxOnlineWorkflow.PostMovement(store, initial, box.Id, type, currentUser);
            audit(type, $"{box["name"]} • {amount:N2} دج • {currentUser}"); Refresh();
        }
        // Draws one clickable card per visible box, with a notice card when none is visible. Cards
        // are rebuilt from scratch, so this must run after boxes is refilled.
        void RenderCashboxCards()
        {
            cashboxCards.Children.Clear();
            if (boxes.Count == 0)
            {
                cashboxCards.Children.Add(WorkspaceUi.Card(WorkspaceUi.Label("لا توجد صناديق متاحة حسب صلاحيات المستخدم الحالي.", 15, FontWeights.SemiBold), new Thickness(8), WorkspaceUi.BrushOf("#FFFFFBF0")));
                return;
            }
            foreach (var box in boxes)
            {
                var state = BoxState(box);
                // The selected card gets the module colour, a tinted background and a thicker
                // border.
                bool isSelected = selectedCashbox?.Id == box.Id;
                var content = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
                content.Children.Add(WorkspaceUi.Label("▣  " + box["name"], 18, FontWeights.SemiBold, WorkspaceUi.BrushOf(isSelected ? module.Color : "#FF263238")));
                // Shows custodianName when set, else the raw custodian value.
                string custodian = string.IsNullOrWhiteSpace(box["custodianName"]) ? box["custodian"] : box["custodianName"];
                content.Children.Add(WorkspaceUi.Label($"الوظيفة: {box["function"]}  •  الأمين: {custodian}", 11, null, WorkspaceUi.BrushOf("#FF65727A")));
                content.Children.Add(WorkspaceUi.Label($"{state.Balance:N2} دج", 24, FontWeights.Bold, WorkspaceUi.BrushOf(isSelected ? module.Color : "#FF3C7A68")));
                // The card's totals fold transfers in: deposits plus incoming and spending plus
                // outgoing. Example: deposits 50 and incoming 20 show 70.
                content.Children.Add(WorkspaceUi.Label($"إيداعات {state.Deposits + state.Incoming:N2}  •  مصروف {state.Spending + state.Outgoing:N2}", 11, null, WorkspaceUi.BrushOf("#FF65727A")));
                content.Children.Add(WorkspaceUi.Label(BoxActive(box) ? "● نشط" : "● معطل", 11, FontWeights.SemiBold, WorkspaceUi.BrushOf(BoxActive(box) ? "#FF3C7A68" : "#FFD9534F")));
                if (!string.IsNullOrWhiteSpace(box["note"]))
                    content.Children.Add(WorkspaceUi.Label("ملاحظة: " + box["note"], 10, null, WorkspaceUi.BrushOf("#FF65727A")));

                var button = new Button
                {
                    Content = WorkspaceUi.Card(content, new Thickness(6), isSelected ? WorkspaceUi.BrushOf("#FFF0FAF7") : Brushes.White),
                    Width = 270,
                    Height = 184,
                    Margin = new Thickness(4),
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderBrush = WorkspaceUi.BrushOf(isSelected ? module.Color : "#FFE1E4E7"),
                    BorderThickness = new Thickness(isSelected ? 2 : 1),
                    ToolTip = "فتح تفاصيل الصندوق وحركته"
                };
                // Clicking only changes the selection and redraws cards and details; it does not
                // reload the store.
                button.Click += (_, _) => { selectedCashbox = box; RenderCashboxCards(); RenderSelectedCashboxDetails(); };
                cashboxCards.Children.Add(button);
            }
        }
        // Builds the detail panel for the selected box: a title row, five figure tiles, four
        // comparison bars and a grid of its movements with deposit, spend and print buttons.
        void RenderSelectedCashboxDetails()
        {
            cashboxDetailsHost.Children.Clear();
            if (selectedCashbox is null)
            {
                cashboxDetailsHost.Children.Add(WorkspaceUi.Card(WorkspaceUi.Label("اختر صندوقاً من البطاقات أعلاه لعرض إحصائياته وحركته المالية.", 17, FontWeights.SemiBold),
                    new Thickness(12), WorkspaceUi.BrushOf("#FFF6F8F9")));
                return;
            }
            var box = selectedCashbox;
            var state = BoxState(box);
            // Takes the box's rows from the already filtered movements collection and sorts them
            // by date text, newest first; for yyyy-MM-dd dates, as Operation writes, text order
            // equals date order.
            var selectedMovements = new ObservableCollection<DataRecord>(movements.Where(record => record["cashboxId"] == box.Id.ToString(CultureInfo.InvariantCulture)).OrderByDescending(record => record["date"]));
            var panel = new Grid { Margin = new Thickness(4), FlowDirection = FlowDirection.RightToLeft };
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(258) });
            panel.RowDefinitions.Add(new RowDefinition());

            var title = new DockPanel { LastChildFill = true, Margin = new Thickness(4, 0, 4, 4) };
            title.Children.Add(WorkspaceUi.Label("تفاصيل الصندوق: " + box["name"], 20, FontWeights.SemiBold, WorkspaceUi.BrushOf(module.Color)));
            string custodian = string.IsNullOrWhiteSpace(box["custodianName"]) ? box["custodian"] : box["custodianName"];
            var subtitle = WorkspaceUi.Label($"الوظيفة: {box["function"]}  •  الأمين: {custodian}  •  الحالة: {box["status"]}", 12, null, WorkspaceUi.BrushOf("#FF65727A"));
            subtitle.HorizontalAlignment = HorizontalAlignment.Left;
            DockPanel.SetDock(subtitle, Dock.Left);
            title.Children.Add(subtitle);
            Grid.SetRow(title, 0);
            panel.Children.Add(title);

            var statsGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            var statBoxes = new WrapPanel { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 0, 5, 0) };
            statBoxes.Children.Add(SelectedCashboxTile("الرصيد الافتتاحي", state.Opening, "#FF4A72A8"));
            statBoxes.Children.Add(SelectedCashboxTile("الإيداعات", state.Deposits, "#FF3C7A68"));
            statBoxes.Children.Add(SelectedCashboxTile("المصروفات", state.Spending, "#FFD9534F"));
            statBoxes.Children.Add(SelectedCashboxTile("تحويلات داخلة", state.Incoming, "#FF7652A7"));
            statBoxes.Children.Add(SelectedCashboxTile("تحويلات خارجة", state.Outgoing, "#FFB4761B"));
            Grid.SetColumn(statBoxes, 0);
            statsGrid.Children.Add(statBoxes);

            // The largest of the four figures sets the full bar length, so the largest bar is full
            // and the rest are scaled to it.
            decimal sourceMaximum = new[] { state.Deposits, state.Spending, state.Incoming, state.Outgoing }.Max();
            var movementSources = new StackPanel { Margin = new Thickness(5, 0, 0, 0) };
            movementSources.Children.Add(WorkspaceUi.Label("مصادر الحركة المالية", 14, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF3B4B52")));
            movementSources.Children.Add(SelectedCashboxBar("الإيداعات", state.Deposits, sourceMaximum, "#FF3C7A68"));
            movementSources.Children.Add(SelectedCashboxBar("المصروفات", state.Spending, sourceMaximum, "#FFD9534F"));
            movementSources.Children.Add(SelectedCashboxBar("التحويلات الداخلة", state.Incoming, sourceMaximum, "#FF7652A7"));
            movementSources.Children.Add(SelectedCashboxBar("التحويلات الخارجة", state.Outgoing, sourceMaximum, "#FFB4761B"));
            Grid.SetColumn(movementSources, 1);
            statsGrid.Children.Add(movementSources);
            Grid.SetRow(statsGrid, 1);
            panel.Children.Add(statsGrid);

            // These buttons test the extra permissions directly, while the movement tab's buttons
            // use BoxPermitted; either way Operation re-checks per box through CanUse.
            var tab = TabWithActions(WorkspaceUi.DataGridFor(movementModule, selectedMovements),
                ("＋ إيداع", "#FF4D9D78", (_, _) => Operation("إيداع"), IsCashboxManager() || PermissionRuntime.HasExtra("cashbox:deposit")),
                ("− صرف", "#FFD9534F", (_, _) => Operation("صرف"), IsCashboxManager() || PermissionRuntime.HasExtra("cashbox:spend")),
                ("▣ طباعة كشف الصندوق", "#FF4A72A8", (_, _) => WorkspaceUi.PrintRecords(owner, "حركة صندوق " + box["name"], movementModule, selectedMovements), true));
            Grid.SetRow(tab, 2);
            panel.Children.Add(tab);
            cashboxDetailsHost.Children.Add(panel);
        }
        // Moves money between two boxes: the source must be usable for transfers, the target
        // active, distinct, visible and allowed by the source's transferTargets, and the amount
        // positive and within the source balance.
        void Transfer(object? s, RoutedEventArgs e)
        {
            // Only managers get past this check, so the pending status set below is reached only
            // when IsCashboxManager is false.
            if (!IsCashboxManager()) { Warn(owner, "التحويل بين الصناديق من صلاحية المدير العام فقط."); return; }
            var boxesAll = store.GetRecords(module.Key).Where(box => CanUse(box, "transfer", "transferUsers")).ToList();
            var from = WorkspaceUi.ChooseRecord(owner, "التحويل: اختر الصندوق المصدر", boxesAll.Select(record => ("من", record)));
            if (from is null) { Warn(owner, "لا توجد صلاحية تحويل من أي صندوق نشط."); return; }
            // Targets are read from the full store list, filtered the same way CanSee filters the
            // views.
            var targets = store.GetRecords(module.Key).Where(box => BoxActive(box) && box.Id != from.Id && CanSee(box) && TargetPermitted(from, box)).ToList();
            if (targets.Count == 0) { Warn(owner, "لا توجد وجهة تحويل مسموحة لهذا الصندوق حسب إعدادات المدير العام."); return; }
            var to = WorkspaceUi.ChooseRecord(owner, "التحويل: اختر الصندوق المستفيد", targets.Select(record => ("إلى", record)));
            if (to is null) return;
            var initial = new DataRecord { ["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["from"] = from["name"], ["to"] = to["name"] };
            var dialogModule = WorkspaceUi.SubModule("cashbox-transfer-input", "تحويل بين الصناديق", module.Color,
                new FieldDefinition("date", "التاريخ", "date"), new FieldDefinition("from", "من صندوق", "text"),
                new FieldDefinition("to", "إلى صندوق", "text"), new FieldDefinition("amount", "المبلغ", "number"),
                new FieldDefinition("reference", "المرجع", "text"), new FieldDefinition("reason", "سبب/بيان التحويل", "multiline"));
            if (new RecordDialog(owner, dialogModule, initial).ShowDialog() != true) return;
            var amount = Number(initial["amount"]);
            if (amount <= 0) { Warn(owner, "أدخل مبلغ تحويل أكبر من الصفر."); return; }
            // Checks the source balance at request time; DecideTransfer checks it again on
            // approval.
            if (BoxState(from).Balance < amount) { Warn(owner, "رصيد الصندوق المصدر غير كافٍ."); return; }
            // The code carries milliseconds; the display number carries only seconds.
            initial["code"] = "CBT-" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            initial["number"] = "TR-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            initial["fromId"] = from.Id.ToString(CultureInfo.InvariantCulture); initial["toId"] = to.Id.ToString(CultureInfo.InvariantCulture);
            initial["from"] = from["name"]; initial["to"] = to["name"];
            initial["requestedBy"] = currentUser; initial["status"] = IsCashboxManager() || PermissionRuntime.HasExtra("cashbox:approve") ? "معتمد" : "بانتظار الاعتماد";
            // Approval time uses the round-trip "O" format so it parses back without loss.
            if (initial["status"] == "معتمد") { initial["approvedBy"] = currentUser; initial["approvedAt"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture); }
            CashboxOnlineWorkflow.PostTransfer(store, initial, from.Id, to.Id, currentUser);
            audit("تحويل بين الصناديق", $"{from["name"]} ← {to["name"]} • {amount:N2} دج • {initial["status"]}"); Refresh();
        }
        // Approves or rejects the pending transfer selected in the transfer grid; a transfer in
        // any other status is ignored.
        void DecideTransfer(string decision)
        {
            if (!IsCashboxManager() || transferGrid.SelectedItem is not DataRecord selected || selected["status"] != "بانتظار الاعتماد") return;
            var records = store.GetRecords(TransfersKey);
            var stored = records.First(record => record.Id == selected.Id);
            // Only approval re-checks the source balance, because approval is what moves the
            // money; rejection needs no balance.
            if (decision == "معتمد")
            {
                var source = store.GetRecords(module.Key).FirstOrDefault(box => box.Id.ToString(CultureInfo.InvariantCulture) == stored["fromId"]);
                if (source is null || BoxState(source).Balance < Number(stored["amount"])) { Warn(owner, "تعذر الاعتماد: الرصيد الحالي غير كافٍ."); return; }
            }
            CashboxOnlineWorkflow.DecideTransfer(store, selected, decision, currentUser);
            audit(decision == "معتمد" ? "اعتماد تحويل" : "رفض تحويل", stored["number"] + " • " + stored["amount"] + " دج");
            Refresh();
        }
        // Adds a money source or outlet; an empty name or a cancelled dialog saves nothing.
        void AddCategory(object? s, RoutedEventArgs e)
        {
            if (!IsCashboxManager()) return;
            var initial = new DataRecord { ["direction"] = "دخول", ["status"] = "نشط", ["fixed"] = "لا" };
            var moduleForDialog = WorkspaceUi.SubModule("cashbox-category-input", "مصدر/مخرج مال", module.Color,
                new FieldDefinition("name", "الاسم", "text"), new FieldDefinition("direction", "الاتجاه", "text"),
                new FieldDefinition("status", "الحالة", "text"), new FieldDefinition("note", "ملاحظات", "multiline"));
            if (new RecordDialog(owner, moduleForDialog, initial, true, store).ShowDialog() != true || string.IsNullOrWhiteSpace(initial["name"])) return;
            var records = store.GetRecords(CategoriesKey);
            // Uniqueness is per name and direction pair, so the same name may exist once as a
            // source and once as an outlet.
            if (records.Any(item => item["name"].Equals(initial["name"], StringComparison.OrdinalIgnoreCase) && item["direction"].Equals(initial["direction"], StringComparison.OrdinalIgnoreCase)))
            { Warn(owner, "يوجد مصدر أو مخرج بالاسم نفسه في الاتجاه نفسه."); return; }
            // Sets the category's code from the current time to milliseconds; movements link to a
            // category by this code.
            initial["code"] = $"CAT-{DateTime.Now:yyyyMMddHHmmssfff}";
            // A category added here is never fixed, so it stays deletable.
            initial["fixed"] = "لا";
            records.Insert(0, initial);
            store.SetRecords(CategoriesKey, records);
            audit("إضافة مصدر/مخرج مال", initial["name"] + " • " + initial["direction"]);
            Refresh();
        }
        // Deletes a category unless it is fixed or in use; a box's receiveSources list or a
        // movement's categoryKey that holds its code marks it as in use.
        void DeleteCategory(object? s, RoutedEventArgs e)
        {
            if (!IsCashboxManager() || categoryGrid.SelectedItem is not DataRecord selected) return;
            if (selected["fixed"].Equals("نعم", StringComparison.OrdinalIgnoreCase))
            { Warn(owner, "هذا مصدر ثابت في النظام ولا يمكن حذفه."); return; }
            string code = selected["code"];
            bool inUse = store.GetRecords(module.Key).Any(box => SplitUsers(box["receiveSources"]).Contains(code))
                         || store.GetRecords(MovementsKey).Any(movement => movement["categoryKey"].Equals(code, StringComparison.OrdinalIgnoreCase));
            if (inUse)
            { Warn(owner, "لا يمكن حذف مصدر/مخرج مرتبط بصندوق أو حركة مالية؛ عطّله بدلاً من حذفه."); return; }
            if (OnlineMessageBox.Show(owner, $"حذف «{selected["name"]}»؟", "حذف مصدر/مخرج", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes)
                return;
            var records = store.GetRecords(CategoriesKey);
            // Writes back every category except the selected one, matched by Id.
            store.SetRecords(CategoriesKey, records.Where(item => item.Id != selected.Id));
            audit("حذف مصدر/مخرج مال", selected["name"]);
            Refresh();
        }

        // Main tab layout: header figures, the card strip, the admin toolbar and the detail panel
        // that takes the remaining height.
        var panelGrid = new Grid { Margin = new Thickness(10) };
        panelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(104) });
        panelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(208) });
        panelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
        panelGrid.RowDefinitions.Add(new RowDefinition());
        var indicators = new WrapPanel { FlowDirection = FlowDirection.RightToLeft };
        indicators.Children.Add(SummaryCard("الرصيد المتاح في الصناديق المرئية", total));
        indicators.Children.Add(SummaryCard("عدد الصناديق المرئية", count));
        indicators.Children.Add(SummaryCard("تحويلات بانتظار الاعتماد", pending));
        panelGrid.Children.Add(indicators);
        // Cards scroll sideways only, keeping the strip at its fixed row height.
        var cardsScroll = new ScrollViewer { Content = cashboxCards, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Background = WorkspaceUi.BrushOf("#FFF6F8F9") };
        Grid.SetRow(cardsScroll, 1);
        panelGrid.Children.Add(cardsScroll);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.RightToLeft };
        var addButton = WorkspaceUi.ActionButton("＋ إضافة صندوق", module.Color, Add, 145);
        var editButton = WorkspaceUi.ActionButton("✎ تعديل صندوق", "#FF4C7A7D", Edit, 145);
        var toggleButton = WorkspaceUi.ActionButton("⊘ تعطيل/تفعيل", "#FFD9534F", ToggleActive, 145);
        var deleteBoxButton = WorkspaceUi.ActionButton("× حذف صندوق", "#FFB23A48", Delete, 145);
        var permissionsButton = WorkspaceUi.ActionButton("⚿ صلاحيات الصندوق", "#FF7652A7", SetPermissions, 175);
        // Admin buttons are shown or hidden once, at creation; each handler still checks
        // IsCashboxManager when run.
        foreach (var adminButton in new[] { addButton, editButton, toggleButton, deleteBoxButton, permissionsButton })
            adminButton.Visibility = IsCashboxManager() ? Visibility.Visible : Visibility.Collapsed;
        toolbar.Children.Add(addButton); toolbar.Children.Add(editButton); toolbar.Children.Add(toggleButton); toolbar.Children.Add(deleteBoxButton); toolbar.Children.Add(permissionsButton);
        Grid.SetRow(toolbar, 2);
        panelGrid.Children.Add(toolbar);
        Grid.SetRow(cashboxDetailsHost, 3); panelGrid.Children.Add(cashboxDetailsHost);

        var cashboxesTab = new TabItem { Header = "الصناديق", Content = panelGrid };
        var categoryTab = TabWithActions(categoryGrid, ("＋ إضافة مصدر/مخرج", module.Color, AddCategory, IsCashboxManager()),
            ("× حذف مصدر/مخرج", "#FFD9534F", DeleteCategory, IsCashboxManager()), ("▣ طباعة القائمة", "#FF4A72A8", (_, _) => WorkspaceUi.PrintRecords(owner, "مصادر الأموال ومخارجها", categoryModule, categories), true));
        var movementTab = TabWithActions(movementGrid, ("＋ إيداع", "#FF4D9D78", (_, _) => Operation("إيداع"), BoxPermitted("deposit")), ("− صرف", "#FFD9534F", (_, _) => Operation("صرف"), BoxPermitted("spend")), ("▣ طباعة كشف", "#FF4A72A8", (_, _) => WorkspaceUi.PrintRecords(owner, "حركات الصناديق", movementModule, movements), true));
        var transferTab = TabWithActions(transferGrid, ("⇆ تحويل", module.Color, Transfer, IsCashboxManager()), ("✓ اعتماد تحويل", "#FF4D9D78", (_, _) => DecideTransfer("معتمد"), IsCashboxManager()), ("× رفض تحويل", "#FFD9534F", (_, _) => DecideTransfer("مرفوض"), IsCashboxManager()));
        var permissionTab = new Grid { Margin = new Thickness(10) };
        permissionTab.Children.Add(permissionGrid);
        var reportTab = TabWithActions(reportGrid, ("▣ طباعة كشف", "#FF4A72A8", (_, _) => WorkspaceUi.PrintRecords(owner, "تقرير أرصدة الصناديق", reportModule, reports), true));
        tabs.Items.Add(cashboxesTab);
        tabs.Items.Add(new TabItem { Header = "مصادر الأموال ومخارجها", Content = categoryTab });
        tabs.Items.Add(new TabItem { Header = "حركات الصندوق", Content = movementTab });
        tabs.Items.Add(new TabItem { Header = "التحويلات", Content = transferTab });
        // The permission tab is shown only to managers; its rows still come from Refresh for every
        // user.
        tabs.Items.Add(new TabItem { Header = "صلاحيات الصناديق", Content = permissionTab, Visibility = IsCashboxManager() ? Visibility.Visible : Visibility.Collapsed });
        tabs.Items.Add(new TabItem { Header = "تقرير الأرصدة", Content = reportTab });
        // Fills every collection and draws cards and details before the workspace is shown.
        Refresh();
        return tabs;
    }

    /// <summary>
    /// Puts a row of action buttons above a grid; an action whose Enabled flag is false is
    /// collapsed, not disabled, so it takes no space.
    /// </summary>
    private static Grid TabWithActions(DataGrid grid, params (string Text, string Color, RoutedEventHandler Run, bool Enabled)[] actions)
    {
        var panel = new Grid { Margin = new Thickness(10) };
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
        panel.RowDefinitions.Add(new RowDefinition());
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.RightToLeft };
        foreach (var action in actions)
        {
            var button = WorkspaceUi.ActionButton(action.Text, action.Color, action.Run, 150);
            button.Visibility = action.Enabled ? Visibility.Visible : Visibility.Collapsed;
            toolbar.Children.Add(button);
        }
        panel.Children.Add(toolbar);
        Grid.SetRow(grid, 1);
        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// A fixed-width card with a caption above a live label, so Refresh can update the figure
    /// without rebuilding the card.
    /// </summary>
    private static Border SummaryCard(string title, TextBlock value)
    {
        var panel = new StackPanel { Width = 250 };
        panel.Children.Add(WorkspaceUi.Label(title, 13, null, WorkspaceUi.BrushOf("#FF65727A")));
        panel.Children.Add(value);
        return WorkspaceUi.Card(panel, new Thickness(6));
    }

    /// <summary>
    /// Walks up the parent chain by name from parent and reports whether targetId is met. The
    /// visited set ends the walk on a cycle, and a missing parent name or an Id that is not
    /// positive also ends it.
    /// </summary>
    private static bool HasAncestor(IEnumerable<DataRecord> all, DataRecord parent, long targetId)
    {
        var current = parent;
        var visited = new HashSet<long>();
        while (current.Id > 0 && visited.Add(current.Id))
        {
            if (current.Id == targetId) return true;
            if (string.IsNullOrWhiteSpace(current["parent"])) return false;
            current = all.FirstOrDefault(box => box["name"].Equals(current["parent"], StringComparison.OrdinalIgnoreCase)) ?? new DataRecord();
        }
        return false;
    }

    /// <summary>
    /// Splits a list on commas, semicolons or line breaks, trims entries and drops blanks. Example:
    /// "ali; Sara,\nALI" gives {ali, Sara}, since entries are compared ignoring case.
    /// </summary>
    private static HashSet<string> SplitUsers(string value) => new(value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shows a dash for an empty list and uses the Arabic comma with a space between entries.
    /// </summary>
    private static string DisplayUsers(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Replace(",", "، ");
    private static bool IsYes(string value) => value.Equals("نعم", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Reads the invariant culture first, then the current culture; text neither accepts becomes 0,
    /// so bad data adds nothing to sums.
    /// </summary>
    private static decimal Number(string value) => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed) ? parsed : 0;
    private static void Warn(Window owner, string message) => OnlineMessageBox.Show(owner, message, "الصناديق", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
    /// <summary>
    /// A manager is an administrator or holds the cashbox:manage extra permission; this gates every
    /// editing action in the workspace.
    /// </summary>
    internal static bool IsCashboxManager() => PermissionRuntime.IsAdministrator || PermissionRuntime.HasExtra("cashbox:manage");
    internal static bool BoxPermitted(string action) => PermissionRuntime.IsAdministrator || IsCashboxManager() || PermissionRuntime.HasExtra($"cashbox:{action}");
    /// <summary>
    /// A box counts as disabled when its status contains "معطل" or is exactly "لا"; an empty status
    /// counts as active.
    /// </summary>
    internal static bool BoxActive(DataRecord box) => !box["status"].Contains("معطل", StringComparison.OrdinalIgnoreCase) && !box["status"].Equals("لا", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An empty transferTargets allows any target; otherwise the target's code or its Id must
    /// appear in the list, ignoring case.
    /// </summary>
    internal static bool TargetPermitted(DataRecord source, DataRecord target) => string.IsNullOrWhiteSpace(source["transferTargets"]) || SplitUsers(source["transferTargets"]).Contains(target["code"]) || SplitUsers(source["transferTargets"]).Contains(target.Id.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// A fixed-width tile with a caption and an amount to two decimals.
    /// </summary>
    internal static Border SelectedCashboxTile(string title, decimal value, string color)
    {
        var panel = new StackPanel { Width = 178 };
        panel.Children.Add(WorkspaceUi.Label(title, 11, null, WorkspaceUi.BrushOf("#FF65727A")));
        panel.Children.Add(WorkspaceUi.Label($"{value:N2} دج", 20, FontWeights.Bold, WorkspaceUi.BrushOf(color)));
        return WorkspaceUi.Card(panel, new Thickness(4), Brushes.White);
    }

    /// <summary>
    /// Draws a bar whose fill is value divided by maximum, clamped to the range 0 to 1, times 230
    /// pixels. Example: value 50 with maximum 200 gives 0.25, so the fill is 57.5 wide; a zero or
    /// negative maximum gives an empty bar.
    /// </summary>
    internal static Border SelectedCashboxBar(string title, decimal value, decimal maximum, string color)
    {
        var row = new Grid { Margin = new Thickness(4, 3, 4, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(WorkspaceUi.Label(title, 11, FontWeights.SemiBold));
        var track = new Border { Height = 18, CornerRadius = new CornerRadius(9), Background = WorkspaceUi.BrushOf("#FFE9EEF0"), Margin = new Thickness(4, 0, 0, 0) };
        var fill = new Border { Height = 18, CornerRadius = new CornerRadius(9), Background = WorkspaceUi.BrushOf(color), HorizontalAlignment = HorizontalAlignment.Left };
        double percentage = maximum <= 0 ? 0 : Math.Clamp((double)(value / maximum), 0, 1);
        fill.Width = 230 * percentage;
        track.Child = fill;
        Grid.SetColumn(track, 1);
        row.Children.Add(track);
        // The amount label shares the track's column, so it is drawn over the bar.
        var amount = WorkspaceUi.Label($"{value:N2} دج", 10, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF65727A"));
        amount.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(amount, 1);
        row.Children.Add(amount);
        return WorkspaceUi.Card(row, new Thickness(4), Brushes.White);
    }
}
