#nullable enable
using Android.App;
using Android.Views;
using Android.Widget;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    async void SaveForm(string moduleKey, ModuleDefinition module, DataRecord record, Dictionary<string, Func<string>> edits, bool isNew, DataRecord? original, Action<DataRecord>? afterSave = null)
    {
        try
        {
        foreach (KeyValuePair<string, Func<string>> edit in edits)
        {
            string value = edit.Value();
            if (edit.Key == "password")
            {
                // An empty password field leaves the stored hash unchanged, so editing a user
                // without retyping the password keeps the old one.
                if (value.Length > 0) record[edit.Key] = MobilePassword.Hash(value);
            }
            else record[edit.Key] = value;
        }
        if (Validate(moduleKey, module, record) is { } invalid) { Alert(invalid); return; }
        ApplySchemaDefaults(moduleKey, module, record, isNew);
        List<DataRecord> rows = Store.GetRecords(moduleKey).ToList();
        // The edited record replaces its old row by Id and moves to the front of the list.
        if (original is not null) rows.RemoveAll(r => r.Id == original.Id);
        rows.Insert(0, record);
        await RunOnlineAtomicAsync(() =>
        {
            if (moduleKey is "purchases" or "sales" or "invoices")
            {
                // Document headers take their Id and values from the saved result, so the
                // relations below use the stored Id.
                DataRecord saved = AndroidBusinessOnlineWorkflow.SaveDocumentHeader(Store, moduleKey, record);
                record.Id = saved.Id;
                record.Values = saved.Values;
            }
            else SaveRows(moduleKey, rows);
            // تُحدَّد الحلقة مرة واحدة فقط بواسطة الحصة العمومية المرجعية teacher-group.
            if (LearningModules.Contains(moduleKey) && long.TryParse(record["teacherId"], out long teacherId))
            {
                // Other teacher links to this group are removed first, leaving the chosen teacher
                // as its only teacher-group link.
                foreach (DataRecord previous in Store.GetRelated(record.Id, "teacher-group", "teachers", false).Where(t => t.Id != teacherId))
                    Store.RemoveRelation(previous.Id, record.Id, "teacher-group");
                Store.AddRelation(teacherId, record.Id, "teacher-group", 0m, "نشط", "");
            }
            if (moduleKey == "extra-sessions" && long.TryParse(record["studentId"], out long studentId))
            {
                Store.AddRelation(studentId, record.Id, "student-group", 0m, "نشط", "");
                List<DataRecord> attendance = Store.GetRecords("attendance:extra-sessions").ToList();
                // An attendance row is added only if none exists for this student and session, so
                // saving the same extra session again adds no duplicate.
                if (!attendance.Any(a => a["studentId"] == studentId.ToString() && a["sessionId"] == record.Id.ToString()))
                {
                    DataRecord attendanceRow = new DataRecord();
                    attendanceRow["studentId"] = studentId.ToString(); attendanceRow["student"] = record["student"]; attendanceRow["sessionId"] = record.Id.ToString(); attendanceRow["groupId"] = record.Id.ToString(); attendanceRow["parentId"] = record.Id.ToString(); attendanceRow["date"] = record["date"]; attendanceRow["time"] = record["time"]; attendanceRow["presence"] = record["presence"];
                    attendance.Add(attendanceRow);
                    Store.SetRecords("attendance:extra-sessions", attendance);
                    // The new row's Id is read after SetRecords, which the relations expect to be
                    // assigned by then.
                    Store.AddRelation(record.Id, attendanceRow.Id, "session-attendance", 0m, "", "");
                    Store.AddRelation(studentId, attendanceRow.Id, "student-attendance", 0m, "", "");
                }
            }
            Audit(isNew ? "إضافة" : "تعديل", moduleKey, Display(record));
        });
        // Runs only after the online step completes; a thrown error goes to the alert and the form
        // stays open.
        if (afterSave is not null) afterSave(record); else ShowRecord(moduleKey, record);
        }
        catch (Exception ex) { Alert(ex.Message); }
    }
    private string? Validate(string moduleKey, DataRecord record) => Validate(moduleKey, RowDefinition(moduleKey), record);

    /// <summary>
    /// The save rules of a form: the reason the record may not be saved, or null. Money and number
    /// fields are rewritten in invariant form on the way.
    /// </summary>
    private string? Validate(string moduleKey, ModuleDefinition module, DataRecord record)
    {
        // Runs after the edits are applied, so a user whose existing password hash was kept passes
        // this check.
        if (moduleKey == "users" && (record["username"].Length == 0 || record["password"].Length == 0)) return "أدخل اسم المستخدم وكلمة المرور.";
        if (moduleKey == "users" && !ValidUserName(record["username"])) return "اسم المستخدم لا يقبل الفواصل أو الأسطر الجديدة.";
        // Usernames must be unique ignoring case; the record being edited is excluded by Id so
        // re-saving an unchanged user passes.
        if (moduleKey == "users" && Rows(moduleKey).Any(r => r.Id != record.Id && r["username"].Equals(record["username"], StringComparison.OrdinalIgnoreCase))) return "اسم المستخدم موجود بالفعل.";
        // Only the first matching field in the module's field order is checked for a non-blank
        // value.
        FieldDefinition? required = module.Fields.FirstOrDefault(f => f.Key is "name" or "lastName" or "title" or "student" or "username");
        if (required is not null && string.IsNullOrWhiteSpace(record[required.Key])) return "أدخل " + required.Label;
        foreach (FieldDefinition numeric in module.Fields.Where(f => f.Kind == "number" && record[f.Key].Length > 0))
        {
            if (new[] { "fee", "teacherFee", "salary", "amount", "buyPrice", "sellPrice", "price", "discount", "total", "paid", "remaining", "value", "stamp", "tax" }.Contains(numeric.Key))
            {
                string raw = record[numeric.Key]; int d = raw.IndexOfAny(new[] { ',', '.', '٫' });
                // Money fields allow at most two digits after the first separator; "1,000" has
                // three and is rejected, so a thousands separator is never read as a decimal
                // point.
                if (d >= 0 && raw.Length - d - 1 > 2) return "اكتب المبلغ دون فواصل آلاف؛ مثال: 1000 أو 1000.50.";
            }
            if (!TryMobileNumber(record[numeric.Key], out decimal decimalValue)) return "أدخل رقمًا واضحًا في " + numeric.Label + "، دون فواصل آلاف.";
            if (decimalValue < 0) return "القيمة في " + numeric.Label + " يجب ألا تكون سالبة.";
            // Count fields must be whole numbers; "3.0" passes because it equals its truncation.
            if ((numeric.Key.Contains("Count", StringComparison.OrdinalIgnoreCase) || numeric.Key is "sessionsPerWeek" or "badgeCount") && decimalValue != decimal.Truncate(decimalValue)) return "أدخل عددًا صحيحًا في " + numeric.Label;
            // Stored in invariant form with at most two decimals, e.g. "12.50" becomes "12.5" and
            // "7.00" becomes "7".
            record[numeric.Key] = decimalValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        return null;
    }

    private void ApplySchemaDefaults(string moduleKey, DataRecord record, bool isNew) => ApplySchemaDefaults(moduleKey, RowDefinition(moduleKey), record, isNew);

    /// <summary>A new record's date defaults to today; a person's name is rebuilt from its parts.</summary>
    private static void ApplySchemaDefaults(string moduleKey, ModuleDefinition module, DataRecord record, bool isNew)
    {
        if (isNew)
        {
            if (module.Fields.Any(f => f.Key == "date") && record["date"].Length == 0) record["date"] = System.DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        // The display name is rebuilt as last name then first name; Trim drops the space when
        // either part is empty.
        if (moduleKey is "students" or "teachers" or "employees") record["name"] = (record["lastName"] + " " + record["firstName"]).Trim();
    }

    /// <summary>A settings form holds one record; every other screen holds many.</summary>
    private static bool SupportsMultipleRecords(string moduleKey) => ModuleBlueprints.For(moduleKey).Mode is not "settings";
    Func<DataRecord, bool> MatchesField(DataRecord record, FieldDefinition field) => r => Display(r) == record[field.Key];
    Func<string> CheckBoxFor(CheckBox box) => () => box.Checked.ToString().ToLowerInvariant();
    Func<string> Selected(Spinner choices) => () => choices.SelectedItemPosition == 1 ? "نسبة مئوية من المدفوعات" : "أجر ثابت";
    Func<string> CandidateFor(DataRecord record, FieldDefinition field, List<DataRecord> candidates, Spinner spinner) => () =>
    {
        // Position 0 is the empty choice, so candidates are offset by one and the stored Id is
        // cleared.
        if (spinner.SelectedItemPosition == 0) { record[field.Key + "Id"] = ""; return ""; }
        DataRecord chosen = candidates[spinner.SelectedItemPosition - 1];
        record[field.Key + "Id"] = chosen.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Display(chosen);
    };
    Func<string> InputFor(EditText input) => () => input.Text?.Trim() ?? "";
    void ShowPermissions(DataRecord user, Action done)
    {
        // Both CR and LF split the tree, so either line ending works and blank lines are dropped.
        HashSet<string> selected = user["permissionTree"].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        Dictionary<string, CheckBox> controls = new();
        void add(IEnumerable<PermissionSpec> specs, int depth)
        {
            foreach (PermissionSpec spec in specs)
            {
                CheckBox box = new CheckBox(this) { Text = new string(' ', depth * 2) + spec.Label, Checked = selected.Contains(spec.Key) };
                // Children are added right after their parent, indented two spaces per level.
                controls[spec.Key] = box; Body.AddView(box); add(spec.Children, depth + 1);
            }
        }
        add(PermissionCatalog.General(), 0); add(PermissionCatalog.Analysis(), 0); add(PermissionCatalog.Alerts(), 0); add(PermissionCatalog.Extras(), 0);
        ActionButton("حفظ الصلاحيات", () =>
        {
            user["permissionTree"] = string.Join('\n', controls.Where(c => c.Value.Checked).Select(c => c.Key));
            // Only top-level "module:x" keys go into the comma list, with the seven-character
            // prefix removed; "module:x:y" is left out.
            user["permissions"] = string.Join(',', controls.Where(c => c.Value.Checked && c.Key.StartsWith("module:") && c.Key.Count(ch => ch == ':') == 1).Select(c => c.Key[7..]));
            done();
        });
    }
    void Archives(OnlineYearArchive archive)
    {
        string[] modules = { "students", "teachers", "employees", "rotations", "monthly-groups", "formations" };
        Spinner chooser = Choices("نوع السجلات", modules.Select(m => RowDefinition(m, null).TitleAr).ToArray(), null);
        ActionButton("عرض السجلات", async () =>
        {
            try
            {
            string module = modules[chooser.SelectedItemPosition];
            List<DataRecord> records = await Store.Online!.ReadArchiveAsync(archive.Id, module);
            Screen("اختيار سجلات الأرشيف", () =>
            {
                // ToDictionary throws if the archive holds two records with the same Id.
                Dictionary<long, CheckBox> checks = records.ToDictionary(r => r.Id, r => new CheckBox(this) { Text = Display(r) });
                EditText search = Input("بحث");
                TextView count = Text("0 سجل محدد");
                foreach (CheckBox c in checks.Values) { Body.AddView(c); c.CheckedChange += (_, _) => count.Text = checks.Values.Count(box => box.Checked) + " سجل محدد"; }
                // Filtering only hides boxes; hidden boxes that are checked are still imported.
                search.TextChanged += (_, _) => { foreach (DataRecord r in records) checks[r.Id].Visibility = r.Contains(search.Text ?? "") ? ViewStates.Visible : ViewStates.Gone; };
                ActionButton("استيراد المحدد إلى الخادم", async () =>
                {
                    // Archived records are passed through RestoreFromArchive before upload, and
                    // only the checked ones are sent.
#if UNJOINED
                    try
                    {
                    List<DataRecord> cloned = records.Where(r => checks[r.Id].Checked).Select(r => Store.RestoreFromArchive(module, r)).ToList();
                    int restored = await Store.Online!.SaveRecordsAsync(module, cloned);
                    Alert("تم استيراد " + restored + " سجل إلى الخادم بنفس هوية السجل الأصلية.");
                    }
                    catch (Exception ex) { Alert(ex.Message); }
#else
                    ImportChecked(archive.Id, module, checks);
#endif
                });
            }, true);
            }
            catch (Exception ex) { Alert(ex.Message); }
        });
    }
    void Delete(string module, DataRecord record) => Confirm("هل تريد نقل هذا السجل إلى المحذوفات؟", async () =>
    {
        try
        {
        await RunOnlineAtomicAsync(() =>
        {
            List<DataRecord> rows = Rows(module);
            rows.RemoveAll(r => r.Id == record.Id);
            SaveRows(module, rows);
            // Relations are removed with the row inside the same atomic online step.
            Store.RemoveRelationsFor(record.Id);
            Audit("حذف", module, Display(record));
        });
        ShowModule(module);
        }
        catch (Exception ex) { Alert(ex.Message); }
    });
}
