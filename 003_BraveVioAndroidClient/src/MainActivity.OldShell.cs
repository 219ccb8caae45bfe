/*
 * Screens for moving students between groups, first-time school setup, a paged searchable record
 * list and a generic record editor, all drawn into the activity's body layout. Transfer and Setup
 * change data inside RunOnlineAtomicAsync, then move to another screen. RecordList keeps each
 * scope's search text and page in _listSearch and _listPage. EditRecord gathers each field's
 * current value through delegates held in one dictionary, which the save and account-link buttons
 * read later.
 */
using Android;
using Android.App;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using BraveVio.AndroidClient;
using BraveVio.Domain;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    /// <summary>
    /// Moves the checked students from current to a group the user picks from the other rows of the
    /// module, replacing each student-group relation.
    /// </summary>
    private void Transfer(string moduleKey, List<DataRecord> students, DataRecord current)
    {
        // The current group is left out, so a student can't be moved into the group they are
        // already in.
        var targets = Rows(moduleKey).Where(x => x.Id != current.Id).ToList();
        if (students.Count == 0 || targets.Count == 0) { Alert("اختر تلاميذ وقسمًا آخر للنقل."); return; }
        // The spinner lists targets in their own order, so SelectedItemPosition later indexes
        // targets directly.
        var target = Choices("قسم الوصول", [.. targets.Select(Display)]);
        var checks = new Dictionary<long, CheckBox>();
        // Every box starts checked and is keyed by student Id, so the later filter keeps only the
        // students still ticked.
        foreach (var student in students) { var box = new CheckBox(this) { Text = Display(student), Checked = true }; checks[student.Id] = box; Body.AddView(box); }
        ActionButton("نقل التلاميذ المحددين", () => Confirm("نقل التلاميذ المحددين دون تغيير الوصولات السابقة؟", async () =>
        { try { var destination = targets[target.SelectedItemPosition]; await RunOnlineAtomicAsync(() => { foreach (var student in students.Where(s => checks[s.Id].Checked)) { Store.RemoveRelation(student.Id, current.Id, "student-group"); Store.AddRelation(student.Id, destination.Id, "student-group", 0m, "نشط"); } Audit("نقل تلاميذ", moduleKey, Display(current) + " → " + Display(destination)); }); ShowRecord(moduleKey, destination); } catch (Exception ex) { Alert(ex.Message); } }));
    }
    /// <summary>
    /// Builds the first-run form that creates the main account and school settings, then opens the
    /// login screen.
    /// </summary>
    private void Setup()
    {
        _body.RemoveAllViews(); RootColor();
        Title(Store.Data.Settings.ContainsKey("schoolName") ? Store.Data.Settings["schoolName"] : "تسيير المدارس Mivabex", "اصنع الملف الرئيسي هنا. لا توجد بيانات تجريبية مضمنة في البرنامج.");
        var name = Input("اسم المدرسة أو الملف", Store.Data.Settings.ContainsKey("schoolName") ? Store.Data.Settings["schoolName"] : ""); var admin = Input("اسم المدير أو الحساب الرئيسي", Store.Data.Settings.ContainsKey("defaultUser") ? Store.Data.Settings["defaultUser"] : ""); var password = Input("كلمة مرور الحساب الرئيسي (8 أحرف على الأقل)", "", "password"); var repeat = Input("تأكيد كلمة المرور", "", "password");
        // Validation needs a non-blank name, a user name that passes ValidUserName, a password of
        // at least 8 characters and an identical confirmation; any failure shows an alert and
        // writes nothing.
        ActionButton("إنشاء الملف والدخول", async () => { try { if (string.IsNullOrWhiteSpace(name.Text) || !ValidUserName(admin.Text ?? "") || (password.Text ?? "").Length < 8 || password.Text != repeat.Text) { Alert("أدخل اسم المدرسة وحسابًا دون فواصل أو محارف تحكم، وكلمة مرور من 8 أحرف على الأقل مع تأكيد مطابق."); return; } await RunOnlineAtomicAsync(() =>
        {
            // Only the hash from MobilePassword.Hash is stored, and the two flags mark setup as
            // complete and keep sample data from appearing.
            Store.Data.Settings["schoolName"] = name.Text; Store.Data.Settings["defaultUser"] = admin.Text.Trim(); Store.Data.Settings["defaultPassword"] = MobilePassword.Hash(password.Text); Store.Data.Settings["androidSetupComplete"] = "true"; Store.Data.Settings["demoDataSuppressed"] = "true";
            // A MAIN cashbox owned by the admin is created only when none exist, and the five
            // default cashbox settings point to it; if cashboxes already exist, those settings are
            // left unchanged.
            if (Rows("cashboxes").Count == 0) { var box = new DataRecord { ["code"] = "MAIN", ["name"] = "الصندوق الرئيسي", ["type"] = "main", ["status"] = "نشط", ["custodian"] = admin.Text.Trim(), ["custodianUser"] = admin.Text.Trim(), ["custodianName"] = "المدير العام", ["spendingAllowed"] = "نعم", ["depositUsers"] = admin.Text.Trim(), ["spendUsers"] = admin.Text.Trim(), ["viewUsers"] = admin.Text.Trim() }; SaveRows("cashboxes", [box]); foreach (var key in new[] { "studentPaymentCashbox", "expenseCashbox", "salaryCashbox", "salesCashbox", "cashSupplyCashbox" }) Store.Data.Settings[key] = "MAIN"; }
            Store.Save();
        }); ShowLogin(); } catch (Exception ex) { Alert(ex.Message); } }); }

    /// <summary>
    /// Shows items filtered by the search box, 30 per page, with a card per record whose button
    /// passes that record to selected.
    /// </summary>
    private void RecordList(string scope, ModuleDefinition definition, List<DataRecord> items, EditText search, TextView status, LinearLayout list, int page, Action<DataRecord> selected)
    {
        // Render reads and changes the captured page variable, so the previous and next buttons
        // work by changing page and drawing again.
        void Render()
        {
            var query = search.Text ?? "";
            _listSearch[scope] = query;
            list.RemoveAllViews();
            var filtered = items.Where(r => r.Contains(query)).ToList();
            // Clamps page to the last page that exists: with 65 matches the highest page is
            // (64)/30 = 2; with none, (-1)/30 is 0, so page 0.
            page = Math.Clamp(page, 0, Math.Max(0, (filtered.Count - 1) / 30));
            _listPage[scope] = page;
            status.Text = $"{filtered.Count} من {items.Count} سجل • صفحة {page + 1}";
            foreach (var item in filtered.Skip(page * 30).Take(30))
            {
                var card = new LinearLayout(this) { Orientation = Orientation.Vertical };
                card.SetBackgroundColor(Color.ParseColor(DarkTheme ? "#263C44" : "#FFFFFF"));
                card.SetPadding(Dp(10), Dp(5), Dp(10), Dp(5));
                Text(Display(item), card).SetTypeface(Typeface.Default, TypefaceStyle.Bold);
                // A card shows at most the first four fields that have a value, and never the
                // password or photo fields.
                var details = definition.Fields.Where(f => f.Key != "password" && f.Key != "photo" && !string.IsNullOrWhiteSpace(item[f.Key])).Take(4).Select(f => f.Label + ": " + item[f.Key]);
                Text(string.Join("  •  ", details), card).TextSize = 13f;
                ActionButton("فتح الملف", () => selected(item), card);
                list.AddView(card, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { BottomMargin = Dp(10) });
            }
            if (page > 0) ActionButton("الصفحة السابقة", () => { page--; Render(); }, list);
            if ((page + 1) * 30 < filtered.Count) ActionButton("الصفحة التالية", () => { page++; Render(); }, list);
        }
        // Any change to the search text goes back to the first page, because the old page may no
        // longer exist.
        search.TextChanged += (_, _) => { page = 0; Render(); };
        Render();
    }

    /// <summary>
    /// Builds an edit form for the schema's editable fields and saves them through SaveRecord.
    /// </summary>
    private void EditRecord(string moduleKey, DataRecord record, ModuleDefinition schema, Action<DataRecord> afterSave)
    {
        var edits = new Dictionary<string, Func<string>>();
        // Codes, numbers, balances and any field ending in "Id" are left out, and so are totals
        // and status on sales, purchases and invoices.
        foreach (var field in schema.Fields.Where(f => f.Key is not ("code" or "file" or "number" or "barcode" or "badgeCount" or "balance") && !f.Key.EndsWith("Id", StringComparison.Ordinal) && !((moduleKey is "sales" or "purchases" or "invoices") && (f.Key is "total" or "paid" or "remaining" or "status"))))
        {
            if (field.Kind == "bool")
            {
                // The box is ticked when the stored value is "true" in any case or one of the
                // other two accepted yes spellings.
                var box = new CheckBox(this) { Text = field.Label, Checked = record[field.Key].Equals("true", StringComparison.OrdinalIgnoreCase) || record[field.Key] is "نعم" or "1" };
                Body.AddView(box);
                edits[field.Key] = () => box.Checked ? "true" : "false";
            }
            else if (field.Key == "teacherPayMode")
            {
                var choices = Choices(field.Label, ["أجر ثابت", "نسبة مئوية من المدفوعات"]);
                choices.SetSelection(record[field.Key].Contains("نسبة") ? 1 : 0);
                edits[field.Key] = () => choices.SelectedItem?.ToString() ?? "";
            }
            else
            {
                var source = field.Key switch
                {
                    "teacher" => "teachers",
                    "student" => "students",
                    "employee" => "employees",
                    "article" => "articles",
                    "book" => "library",
                    "room" => "rooms",
                    "department" => "departments",
                    _ => ""
                };
                // Fields that refer to another module become a spinner only when that module has
                // rows; otherwise they fall back to plain text input.
                var candidates = source.Length > 0 ? Rows(source) : new List<DataRecord>();
                if (candidates.Count > 0)
                {
                    // Position 0 is a blank placeholder, so candidate index i sits at position
                    // i+1: a stored match at index 2 selects position 3, and saving reads
                    // candidates[3-1].
                    var spinner = Choices(field.Label, ["—", .. candidates.Select(Display)]);
                    var index = candidates.FindIndex(c => Display(c) == record[field.Key]);
                    if (index >= 0) spinner.SetSelection(index + 1);
                    // The stored value is the chosen record's display text, not its Id.
                    edits[field.Key] = () => spinner.SelectedItemPosition > 0 ? Display(candidates[spinner.SelectedItemPosition - 1]) : "";
                }
                else
                {
                    // The password box always starts empty, so the stored hash is never shown.
                    var input = Input(field.Label, field.Key == "password" ? "" : record[field.Key], field.Key == "password" ? "password" : field.Kind);
                    edits[field.Key] = () => input.Text ?? "";
                }
            }
        }
        if (moduleKey == "users")
        {
            ActionButton("صلاحيات الحساب", () =>
            {
                foreach (var edit in edits)
                {
                    var value = edit.Value();
                    // A blank password leaves the existing hash in place; a typed one is hashed
                    // before it is stored.
                    if (edit.Key != "password") record[edit.Key] = value;
                    else if (value.Length > 0) record[edit.Key] = MobilePassword.Hash(value);
                }
                // After the permissions step the editor is reopened with the same record and
                // callbacks, so the edits made so far stay on the record.
                EditPermissions(record, () => EditRecord(moduleKey, record, schema, afterSave));
            });
            ActionButton("ربط الحساب بملف أستاذ", () =>
            {
                // Linking copies every field except the password, so a password typed before
                // linking is dropped.
                foreach (var edit in edits) if (edit.Key != "password") record[edit.Key] = edit.Value();
                PickRecord("teachers", teacher => { record["teacherId"] = teacher.Id.ToString(); EditRecord(moduleKey, record, schema, afterSave); });
            });
            ActionButton("ربط الحساب بملف موظف", () =>
            {
                foreach (var edit in edits) if (edit.Key != "password") record[edit.Key] = edit.Value();
                PickRecord("employees", employee => { record["employeeId"] = employee.Id.ToString(); EditRecord(moduleKey, record, schema, afterSave); });
            });
        }
        // SaveRecord gets the delegates rather than values, so it reads the form as it is when
        // Save is pressed.
        ActionButton("حفظ", () => SaveRecord(moduleKey, record, schema, edits, afterSave));
        ActionButton("إلغاء", Back);
    }
}
