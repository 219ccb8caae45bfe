using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Text;
using Android.Views;
using Android.Widget;
using AlertDialog = Android.App.AlertDialog;
using Toast = Android.Widget.Toast;
using Uri = Android.Net.Uri;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    void AddTabStudentGroup(DataRecord student, Action refresh)
    {
        TabPickGroup(async group =>
        {
            try
            {
                await RunOnlineAtomicAsync(() =>
                {
                    Store.AddRelation(student.Id, group.Item2.Id, "student-group");
                    Audit("إضافة ارتباط تلميذ بفوج", "students", Display(student));
                });
                refresh();
            }
            catch (Exception ex) { Alert(ex.Message); }
        });
    }

    void ShowStudent(DataRecord student, Action refresh)
    {
        Text(Display(student));
        foreach (var key in TabGroupKeys)
        {
            var currentGroups = TabRelated(student, "student-group", key, true);
            Text($"{ModuleCatalog.Find(key).TitleAr}: {currentGroups.Count}");
            foreach (var group in currentGroups) ActionButton(Display(group), () => ShowRecord(key, group));
        }
        ActionButton("جدول توقيت التلميذ", () => TabScheduleForStudent(student));
        if (TabAllowsAction("students", "تعديل")) ActionButton("إضافة ارتباط بفوج/دورة", () => AddTabStudentGroup(student, refresh));
    }

    void ShowTabStudentContext(DataRecord student, Action refresh)
    {
        TabDetails(TabRowDefinition("students"), student);
        // Cancelled payments are left out of the total; amounts are shown to two decimals in
        // dinars.
        Text($"الدفعات غير الملغاة: {TabRelated(student, "student-payment", "student-payments", true).Where(row => !TabCancelled(row)).Sum(row => TabNumber(row["amount"])):N2} دج");
        Text($"الأفواج والدورات: {TabGroupKeys.Sum(key => TabRelated(student, "student-group", key, true).Count)}");
        ActionButton("جدول التوقيت", () => TabScheduleForStudent(student));
        // Attendance is filtered by comparing the student id as a string against the row's
        // studentId.
        ActionButton("سجل الحضور", () => TabList("حضور التلميذ", "attendance:rotations", TabAllAttendance().Where(row => row["studentId"] == TabId(student)), "students",
            refresh, false, false, null, null, TabAttendanceDefinition("student-attendance")));
    }

    void ShowAttendance(string key, DataRecord row, string module, DataRecord group, Action refresh)
    {
        // For extra sessions the group record acts as the session, so the lookup result is
        // replaced.
        var session = Rows($"sessions:{module}").FirstOrDefault(item => TabId(item) == row["sessionId"]);
        if (module == "extra-sessions") session = group;
        // Both wordings of "locked" and the "validated" state all freeze attendance; a row with no
        // matching session stays editable.
        if (session is not null && (session["status"].Contains("مقفل") || session["status"].Contains("مقفلة") || session["status"].Contains("مصدّق")))
        {
            Text("الحصة مقفلة؛ لا يمكن تغيير الحضور.");
            return;
        }
        // Either permission is enough to record individual presence.
        if (!TabAllowsAction(module, "الجميع حاضر") && !TabAllowsAction(module, "إثبات حضور")) return;
        foreach (var presence in new[] { "حاضر", "غائب", "مبرر" })
            ActionButton(presence, async () =>
            {
                try
                {
                    // The whole list is reloaded and the row is looked up by id, so a row removed
                    // since the screen was built is silently skipped rather than recreated.
                    var all = Rows(key);
                    var target = all.FirstOrDefault(item => item.Id == row.Id); if (target is null) return;
                    await RunOnlineAtomicAsync(() =>
                    {
                        // Presence and status are kept equal; other screens read either one.
                        target["presence"] = presence; target["status"] = presence;
                        SaveRows(key, all);
                        Audit("تسجيل حضور", module, $"{row["student"]}: {presence}");
                    });
                    refresh();
                }
                catch (Exception ex) { Alert(ex.Message); }
            });
    }

    /// <summary>
    /// First() throws if the notice has been deleted, and the catch shows that as an alert.
    /// </summary>
    void AddMarkReadAction(DataRecord row, Action refresh) { if (TabAllowsAction("notifications", "تعليم كمقروء")) ActionButton("تعليم كمقروء", async () => { try { await RunOnlineAtomicAsync(() => { var rows = Rows("notifications"); rows.First(item => item.Id == row.Id)["status"] = "مقروء"; SaveRows("notifications", rows); Audit("قراءة إشعار", "notifications", row["message"]); }); refresh(); } catch (Exception ex) { Alert(ex.Message); } }); }

    /// <summary>The cashbox settings form (general manager only): CashboxSettingsForm's fields, saved by TabSaveCashboxSettings.</summary>
    void ShowCashboxSettings(DataRecord? original = null)
    {
        if (!IsAdmin) { Alert("إنشاء الصناديق وإعدادها خاص بالمدير العام."); return; }
        EnterRecordContext("cashboxes");
        var admin = Store.Data.Settings.GetValueOrDefault("defaultUser", "admin");
        // A new cashbox starts with the manager alone allowed to view, deposit and spend.
        var snapshot = original?.Clone() ?? TabRow(("status", "نشط"), ("spendingAllowed", "نعم"), ("function", "مدفوعات التلاميذ"), ("receiveSources", "student-payments,registrations,external"), ("viewUsers", admin), ("depositUsers", admin), ("spendUsers", admin));
        Screen(original is null ? "إضافة صندوق" : "إعداد الصندوق • " + original["name"], () => CashboxSettingsForm(original, snapshot, TabCashboxAccounts(), Rows("teachers"), Rows("employees")), true);
    }

    private static string UserOption(DataRecord user) => user["displayName"] + " • " + user["username"];

    void CashboxSettingsForm(DataRecord? original, DataRecord snapshot, List<DataRecord> users, IEnumerable<DataRecord> teachers, IEnumerable<DataRecord> employees)
    {
        List<(string Id, string Label, string Kind)> custodians = teachers
            .Select(person => (Id: $"teacher:{TabId(person)}", Label: $"{Display(person)} • أستاذ", Kind: "أستاذ"))
            .Concat(employees.Select(person => (Id: $"employee:{TabId(person)}", Label: $"{Display(person)} • موظف", Kind: "موظف")))
            .ToList();

        var name = Input("اسم الصندوق", snapshot["name"]);
        var custodianChoice = Choices("أمين الصندوق", [.. custodians.Select(choice => choice.Label)]);
        var matchingCustodian = custodians.FindIndex(choice =>
            choice.Id.Equals(snapshot["custodianRef"], StringComparison.OrdinalIgnoreCase) ||
            choice.Id.Equals(snapshot["custodian"], StringComparison.OrdinalIgnoreCase));
        // A stored custodian that matches no teacher or employee (index -1) falls back to the
        // first entry; with no teachers and no employees at all, the save handler asks for a
        // custodian instead of saving.
        custodianChoice.SetSelection(Math.Max(0, matchingCustodian));
        var linkedUser = Choices("حساب أمين الصندوق المرتبط",
            ["بدون حساب مرتبط", .. users.Select(UserOption)]);
        // The +1 lines up with the "no linked account" entry at position 0, so a username that is
        // not found (-1) becomes 0 and selects that entry.
        var linkedIndex = users.FindIndex(user => user["username"].Equals(
            snapshot["custodianUser"], StringComparison.OrdinalIgnoreCase)) + 1;
        linkedUser.SetSelection(Math.Max(0, linkedIndex));
        Text("عند اختيار أستاذ أو موظف يمكنك ربطه بحساب الدخول. صلاحيات العرض والقبض والصرف تُحدد بالحسابات أدناه.");
        string[] functions =
        {
            "مدفوعات التلاميذ",
            "التسجيلات",
            "مدفوعات خارجية",
            "تحصيل وصرف",
            "صندوق رئيسي"
        };
        var function = Choices("وظيفة الصندوق", functions);
        function.SetSelection(Math.Max(0, Array.IndexOf(functions, snapshot["function"])));
        var status = Choices("الحالة", ["نشط", "معطل"]);
        status.SetSelection(snapshot["status"].Contains("معطل") ? 1 : 0);
        var spending = new CheckBox(this) { Text = "السماح بالصرف" };
        spending.Checked = TabYes(snapshot["spendingAllowed"]);
        Body.AddView(spending);
        var sourceChoices = Rows("cashbox-categories")
            .Where(category => !category["status"].Contains("معطل"))
            // Boxes keep sources by category code (as movements carry categoryKey), not by record Id.
            .Select(category => (Id: category["code"], Label: category["name"]))
            .ToList();
        sourceChoices.AddRange(new[] {
            ("student-payments", "مدفوعات التلاميذ"),
            ("registrations", "التسجيلات"),
            ("sales", "المبيعات"),
            ("external", "مدفوعات خارجية")});
        // Duplicate ids are merged case-insensitively and the first occurrence is kept, so an
        // active category with a built-in id takes over that built-in's label.
        sourceChoices = sourceChoices
            .GroupBy(choice => choice.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        var unrestrictedSources = new CheckBox(this) { Text = "السماح بكل مصادر الاستقبال" };
        // A blank stored value means no restriction, which matches how an empty string is saved
        // below.
        unrestrictedSources.Checked = string.IsNullOrWhiteSpace(snapshot["receiveSources"]);
        Body.AddView(unrestrictedSources);
        var sourceChecks = TabCashboxChecks("مصادر استقبال الأموال",
            sourceChoices, snapshot["receiveSources"]);
        // When editing, the box itself is left out so it cannot be ticked as its own transfer
        // target.
        var boxChoices = Rows("cashboxes")
            .Where(box => original is null || box.Id != original.Id)
            // Targets are kept by box code, as the desktop's cashbox editor keeps them.
            .Select(box => (box["code"], box["name"]))
            .ToList();
        var unrestrictedTargets = new CheckBox(this) { Text = "السماح بالتحويل إلى جميع الصناديق" };
        unrestrictedTargets.Checked = string.IsNullOrWhiteSpace(snapshot["transferTargets"]);
        Body.AddView(unrestrictedTargets);
        var targetChecks = TabCashboxChecks("وجهات التحويل المسموح بها",
            boxChoices, snapshot["transferTargets"]);
        var permissions = TabBuildCashboxPermissionControls(users, snapshot);
        var notes = Input("ملاحظات", snapshot["note"], "multiline");
#if UNJOINED
        ActionButton("حفظ الصندوق", async () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) { Text("اسم الصندوق مطلوب."); return; }
            if (custodianChoice.SelectedItemPosition < 0 || custodianChoice.SelectedItemPosition >= custodians.Count) { Text("أمين الصندوق مطلوب."); return; }
            var selectedCustodian = custodians[custodianChoice.SelectedItemPosition];
            var custodian = selectedCustodian.Label;
            // The -1 undoes the leading "no linked account" entry, so position 0 gives null and
            // every other position maps back onto users.
            var linkedPosition = linkedUser.SelectedItemPosition - 1;
            var linked = linkedPosition >= 0 ? users[linkedPosition] : null;
            if (linked is not null)
            {
                var linkedType = linked["accessType"];
                var custodianKind = selectedCustodian.Kind;
                if (custodianKind == "أستاذ" && !linkedType.Contains("أستاذ"))
                {
                    Text("اختر حسابًا تابعًا لأستاذ للربط.");
                    return;
                }
                if (custodianKind == "موظف" && (linkedType.Contains("أستاذ") || linkedType.Contains("مدير")))
                {
                    Text("الموظف المرتبط بالصندوق يجب أن يملك حسابًا تشغيليًا.");
                    return;
                }
            }
            try
            {
                await RunOnlineAtomicAsync(() =>
                {
                    // Id 0 marks a cashbox not yet stored, so it gets a fresh id; an existing box
                    // keeps its id, which its permissions and transfer targets elsewhere refer to.
                    var cashId = snapshot.Id == 0
                        ? "cashbox-" + Guid.NewGuid().ToString("N")
                        : TabId(snapshot);
                    // Custodian ids only ever carry the teacher: or employee: prefix, so this
                    // check passes for every id built here.
                    if (custodians.Any(candidate => candidate.Id == $"user:{cashId}")) throw new InvalidOperationException("معرّف الصندوق مستخدم مسبقًا. أنشئ الصندوق من جديد.");
                    var selectedFunction = function.SelectedItem?.ToString() ?? "";
                    // Only three functions map to a financial category; "تحصيل وصرف" and "صندوق
                    // رئيسي" get an empty category.
                    var financialCategory = selectedFunction switch
                    {
                        "مدفوعات التلاميذ" => "student-payments",
                        "التسجيلات" => "registrations",
                        "مدفوعات خارجية" => "external",
                        _ => ""
                    };
                    // An empty string means every source is allowed, so ticking "allow all"
                    // discards any individual ticks rather than saving them.
                    var receiveSources = unrestrictedSources.Checked
                        ? ""
                        : string.Join(",", sourceChecks.Where(item => item.Value.Checked)
                            .Select(item => item.Key));
                    var checkedTargets = targetChecks
                        .Where(item => item.Value.Checked)
                        .Select(item => item.Key)
                        .ToList();
                    // The box's own id is left out of boxChoices when editing, so this mostly
                    // matters for stored data that already lists the box as its own target.
                    if (!unrestrictedTargets.Checked && checkedTargets.Contains(cashId))
                        throw new InvalidOperationException("لا يمكن للصندوق إضافة نفسه وجهة تحويل.");
                    var transferTargets = unrestrictedTargets.Checked ? "" : string.Join(",", checkedTargets);
                    // Permissions are written inside the same atomic block as the row, so a
                    // failure in either one leaves neither saved.
                    TabSaveCashboxPermissions(cashId, permissions, linked);
                    DataRecord row;
                    if (snapshot.Id == 0)
                    {
                        row = Store.Insert(cashId, "cashboxes", ("name", name.Text.Trim()),
                        ("custodian", custodian),
                        ("custodianKind", selectedFunction == "مدفوعات التلاميذ" ? "غير مرتبط" : selectedCustodian.Kind),
                        ("custodianRef", selectedCustodian.Id) ,
                        ("function", selectedFunction),
                        ("financialCategory", financialCategory),
                        ("custodianUser", linked?["username"] ?? "بدون"),
                        ("relatedAccount", linked?["username"] ?? custodian),
                        ("status", status.SelectedItem?.ToString() ?? "نشط"),
                        ("spendingAllowed", spending.Checked ? "نعم" : "لا"),
                        ("receiveSources", receiveSources),
                        ("transferTargets", transferTargets),
                        ("access", ""), ("note", notes.Text.Trim()));
                    }
                    else
                    {
                        row = snapshot;
                        row["name"] = name.Text.Trim();
                        row["custodian"] = custodian;
                        row["custodianKind"] = selectedFunction == "مدفوعات التلاميذ" ? "غير مرتبط" : selectedCustodian.Kind;
                        row["custodianRef"] = selectedCustodian.Id;
                        row["function"] = selectedFunction;
                        row["financialCategory"] = financialCategory;
                        row["custodianUser"] = linked?["username"] ?? "بدون";
                        row["relatedAccount"] = linked?["username"] ?? custodian;
                        row["status"] = status.SelectedItem?.ToString() ?? "نشط";
                        row["spendingAllowed"] = spending.Checked ? "نعم" : "لا";
                        row["receiveSources"] = receiveSources;
                        row["transferTargets"] = transferTargets;
                        // Access is cleared on every save, since viewing and spending rights now
                        // come from the permission controls saved above.
                        row["access"] = "";
                        row["note"] = notes.Text.Trim();
                        Store.Update(row);
                    }
                    Audit("إضافة أو تعديل صندوق", "cashboxes", selectedFunction);
                });
                Refresh();
            }
            catch (Exception ex) { Alert(ex.Message); }
        });
#else
        ActionButton("حفظ الصندوق", () => TabSaveCashboxSettings(original, custodians, users, functions, name, custodianChoice, linkedUser, function, status, spending, notes, unrestrictedSources, unrestrictedTargets, sourceChecks, targetChecks, permissions));
#endif
    }
    async void RecordLibraryLoan(DataRecord current, DataRecord student, DateTime loanDate, DateTime dueDate, EditText note)
    {
        try
        {
            DataRecord? result = null;
            // A false result means the commit did not go through, so the loan screen is not
            // opened; result is only set inside the committed action.
            if (!await WfCommitAsync(() =>
            {
                // The permission check runs inside the commit, so a refusal throws and nothing is
                // written.
                OpRequire("library", "إعارة");
                result = SecondaryWorkflowService.LoanBook(Store, current, student,
                    loanDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), dueDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), note.Text?.Trim() ?? "");
                Audit("إعارة كتاب", "library-loans", Display(current) + " • " + Display(student));
            })) return;
            ShowRecord("library-loans", result);
        }
        catch (Exception ex) { Alert(ex.Message); }
    }
}
