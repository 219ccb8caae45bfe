/*
 * Helpers on MainActivity that show records, parse and format numbers, check permissions, list
 * cashboxes and schedules, read access-log CSV text and build module definitions from a key.
 * Visibility and permission checks read the activity's shared IsAdmin, UserName and Can, and the
 * list helpers read stored rows through Rows. TabRowDefinition chooses a definition for a key by
 * testing its sources in a fixed order. Any key that matches nothing gets a generic six-field
 * schema.
 */
using Android.OS;
using System.Globalization;
using System.Text.Json;
using Uri = Android.Net.Uri;

namespace BraveVio.AndroidClient;

/// <summary>
/// Reception, teacher, employee, cashbox and access-control helpers.
/// </summary>
public partial class MainActivity
{
    private void TabDetails(ModuleDefinition definition, DataRecord record)
    {
        // Empty values are still printed here, unlike DisplayFields, which skips them.
        foreach (var field in definition.Fields.Where(candidate => candidate.Kind != "password" && candidate.Key is not "password" and not "confirmation"))
            Text($"{field.Label}: {record[field.Key]}");
    }

    private void TabInlineRows(ModuleDefinition definition, IEnumerable<DataRecord> rows)
    {
        // Materialised once, so the count and the rendered list come from the same enumeration.
        var visible = rows.ToList();
        Text($"السجلات: {visible.Count}");
        RenderRecords(definition, visible, record => ShowReadOnlyRecord(definition, record));
    }

    private static string TabId(DataRecord record) => record.Id.ToString(CultureInfo.InvariantCulture);

    private static decimal TabNumber(string value) => FinancialWorkflow.Number(value);

    /// <summary>
    /// Trims the text and turns a comma into a dot, so "1,5" parses as 1.5. Thousands separators
    /// are not allowed, so "1,234.5" becomes "1.234.5" and fails. Null is treated as empty, which
    /// returns false.
    /// </summary>
    private static bool TabTryNumber(string value, out decimal number)
        => decimal.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros, so 12.50 gives "12.5" and 7 gives "7".
    /// </summary>
    private static string TabMoney(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Matches any status containing that text anywhere, including longer words that start with it.
    /// </summary>
    private static bool TabCancelled(DataRecord row) => row["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase);

    private static DataRecord TabRow(params (string Key, string Value)[] values)
    {
        var result = new DataRecord();
        // A later pair with the same key overwrites an earlier one.
        foreach (var pair in values) result[pair.Key] = pair.Value;
        return result;
    }

    private bool TabAllowsAction(string module, string label)
    {
        // Admins skip the lookup; everyone else is checked against the action's position in the
        // module blueprint.
        if (IsAdmin) return true;
        var blueprint = ModuleBlueprints.For(module);
        // Only the first action with a matching label decides the result. For a match at index 2
        // of module "m", either "module:m:command:2" or "module:m:row-command:2" grants it. No
        // match returns false.
        for (var index = 0; index < blueprint.Actions.Count; index++)
            if (blueprint.Actions[index] == label)
                return Can($"module:{module}:command:{index}") || Can($"module:{module}:row-command:{index}");
        return false;
    }

    /// <summary>A permission as one check box: its key (the stored path) and its label.</summary>
    private static (string Path, string Title) TabPermissionEntry(PermissionSpec spec) => (spec.Key, spec.Label);

    /// <summary>
    /// Pre-order walk: the node comes first, then each child's whole subtree in order.
    /// </summary>
    private static IEnumerable<PermissionSpec> TabFlattenPermission(PermissionSpec node)
        => new[] { node }.Concat(node.Children.SelectMany(TabFlattenPermission));

    /// <summary>
    /// A box is visible to admins and to holders of either cashbox permission. It is also visible
    /// when the user is custodianUser or custodian, or appears in any comma list; all three
    /// comparisons ignore case. For example, a viewUsers value of "ali, Sara" is split and trimmed,
    /// so user "sara" matches.
    /// </summary>
    private List<DataRecord> TabVisibleCashboxes() => Rows("cashboxes").Where(box => IsAdmin || Can("extra:cashbox:manage") || Can("extra:cashbox:view-all") || box["custodianUser"].Equals(UserName, StringComparison.OrdinalIgnoreCase) || box["custodian"].Equals(UserName, StringComparison.OrdinalIgnoreCase) || new[] { "viewUsers", "depositUsers", "spendUsers", "transferUsers" }.Any(field => box[field].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Contains(UserName, StringComparer.OrdinalIgnoreCase))).ToList();

    private List<DataRecord> TabVisibleCashMovements()
    {
        // Movements are kept only when their cashboxId text equals the invariant-culture id of a
        // visible box.
        var ids = TabVisibleCashboxes().Select(TabId).ToHashSet();
        return Rows("cashbox-movements").Where(row => ids.Contains(row["cashboxId"]))
            .ToList();
    }

    private void TabScheduleForStudent(DataRecord student)
    {
        // Collects the student's group ids under every group key, then keeps programme rows whose
        // parentId is one of them. The callback re-runs this method to refresh the list.
        var ids = TabGroupKeys.SelectMany(key => TabRelated(student, "student-group", key, true))
            .Select(TabId).ToHashSet();
        var rows = TabGroupKeys.SelectMany(key => Rows($"programmes:{key}"))
            .Where(row => ids.Contains(row["parentId"]));
        TabList("جدول توقيت التلميذ", "student-schedule", rows, "students", () => TabScheduleForStudent(student));
    }

    private void TabScheduleForTeacher(DataRecord teacher)
    {
        // Matches teachers by exact, case-sensitive equality with the teacher's display text.
        var rows = TabGroupKeys.SelectMany(key => Rows($"programmes:{key}"))
            .Where(row => row["teacher"] == Display(teacher));
        TabList("جدول توقيت الأستاذ", "teacher-schedule", rows, "teachers", () => TabScheduleForTeacher(teacher));
    }

    private IReadOnlyList<FieldDefinition> Fields(string module) => RowDefinition(module).Fields;

    /// <summary>"Label: value" for each filled field, passwords left out.</summary>
    private static string DisplayFields(IEnumerable<FieldDefinition> fields, DataRecord record) =>
        string.Join(" • ", fields.Where(field => field.Kind != "password" && field.Key != "password" && record[field.Key].Length > 0).Select(field => field.Label + ": " + record[field.Key]));

    /// <summary>
    /// Unknown keys are returned unchanged as their own label.
    /// </summary>
    private static string TabFieldLabel(string key) => key switch
    { "custodian" => "أمين الصندوق", "viewUsers" => "حسابات العرض", "depositUsers" => "حسابات الإيداع",
      "spendUsers" => "حسابات الصرف", "transferTargets" => "وجهات التحويل", "receiveSources" => "مصادر الاستقبال", _ => key };

    private static List<DataRecord> TabParseAccessCsv(string text)
    {
        var result = new List<DataRecord>();
        var fields = new[] { "date", "time", "person", "type", "direction", "device" };
        var lineNumber = 0;
        // Splits on '\n' only; a trailing '\r' ends up in the last value and is removed by Trim. A
        // quoted value cannot span lines.
        foreach (var raw in text.Split('\n'))
        {
            // Counted before the blank-line skip, so error messages give the physical line number.
            lineNumber++;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var values = new List<string>(); var current = new System.Text.StringBuilder(); var quoted = false;
            for (var index = 0; index < raw.Length; index++)
            {
                var character = raw[index];
                if (character == '"')
                {
                    // Inside quotes, a doubled quote adds one literal quote. For example, "a
                    // ""b""",c yields the values a "b" and c.
                    if (quoted && index + 1 < raw.Length && raw[index + 1] == '"') { current.Append('"'); index++; }
                    else quoted = !quoted;
                }
                else if (character == ',' && !quoted) { values.Add(current.ToString().Trim()); current.Clear(); }
                else current.Append(character);
            }
            if (quoted) throw new FormatException($"اقتباس غير مغلق في السطر {lineNumber}.");
            values.Add(current.ToString().Trim());
            // A header row is skipped wherever it appears, not only on the first line.
            if (values.Count == 6 && values[0].Equals("date", StringComparison.OrdinalIgnoreCase)) continue;
            // Each row needs exactly six values, a date parseable with the invariant culture, a
            // non-blank person, and a direction equal to one of the two listed words. Any failure
            // aborts the whole parse.
            if (values.Count != 6 || !DateTime.TryParse(values[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var moment) || string.IsNullOrWhiteSpace(values[2]) || values[4] is not ("دخول" or "خروج"))
                throw new FormatException($"بيانات غير صحيحة في السطر {lineNumber}. يلزم 6 أعمدة وتاريخ واسم واتجاه دخول/خروج.");
            var row = new DataRecord();
            for (var index = 0; index < fields.Length; index++) row[fields[index]] = values[index];
            // Only the date is normalised; time and the other columns stay as they were typed.
            row["date"] = moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            result.Add(row);
        }
        return result;
    }

    private static string TabAccessSignature(DataRecord row)
        => string.Join('|', new[] { "date", "time", "person", "direction", "device" }.Select(key => row[key]));

    private ModuleDefinition TabRowDefinition(string key)
    {
        // The order of checks sets precedence: catalog entries, then static definitions, then
        // prefix rules, then the generic fallback.
        var visible = ModuleCatalog.Find(key);
        if (visible is not null) return visible;
        if (TabStaticDefinitions.TryGetValue(key, out var definition)) return definition;
        if (key.StartsWith("attendance:") || key == "student-attendance") return TabAttendanceDefinition(key);
        if (key.StartsWith("sessions:"))
            return TabDefinition(key, "الحصص", ("date", "التاريخ", "date"), ("time", "الوقت", "text"), ("group", "الفوج/الدورة", "text"), ("teacher", "الأستاذ", "text"), ("room", "القاعة", "text"), ("roundNumber", "رقم الجولة", "number"), ("sessionInRound", "الحصة داخل الجولة", "number"), ("status", "الحالة", "text"));
        if (key.StartsWith("programmes:"))
            return TabDefinition(key, "البرنامج", ("day", "اليوم", "text"), ("time", "الوقت", "text"), ("duration", "المدة", "number"), ("teacher", "الأستاذ", "text"), ("room", "القاعة", "text"), ("group", "الفوج/الدورة", "text"));
        if (key.StartsWith("lines:"))
            return TabDefinition(key, "تفاصيل المستند", ("article", "الصنف", "text"), ("quantity", "الكمية", "number"), ("price", "سعر الوحدة", "number"), ("total", "المجموع", "number"), ("note", "ملاحظة", "multiline"));
        if (key.StartsWith("document-payments:"))
            return TabDefinition(key, "دفعات المستند", ("date", "التاريخ", "date"), ("document", "المستند", "text"), ("amount", "المبلغ", "number"), ("method", "طريقة الدفع", "text"), ("reference", "المرجع", "text"), ("note", "ملاحظات", "multiline"));
        // Copies the student-payments definition, replacing its key and title.
        if (key.StartsWith("group-payments:")) return TabRowDefinition("student-payments") with { Key = key, TitleAr = "دفعات التلاميذ" };
        if (key.StartsWith("late:")) return TabRowDefinition("reception-next-unpaid") with { Key = key };
        // The title is the text after the first colon, so "teachers:advances" is titled
        // "advances".
        if (key.StartsWith("teachers:") || key.StartsWith("employees:"))
            return TabDefinition(key, key.Split(':', 2)[1], ("date", "التاريخ", "date"), ("person", "الاسم", "text"), ("type", "النوع", "text"), ("amount", "المبلغ", "number"), ("status", "الحالة", "text"), ("note", "ملاحظات", "multiline"));
        // For "a:b:c" the title is "b:c"; a key without a colon is its own title.
        return TabDefinition(key, key.Contains(':') ? key.Split(':', 2)[1] : key, ("date", "التاريخ", "date"), ("student", "التلميذ", "text"), ("group", "الفوج/الدورة", "text"), ("amount", "المبلغ", "number"), ("status", "الحالة", "text"), ("note", "ملاحظات", "multiline"));
    }

    private static ModuleDefinition TabAttendanceDefinition(string key)
        => TabDefinition(key, "الحضور", ("date", "التاريخ", "date"), ("student", "التلميذ", "text"), ("group", "الفوج/الدورة", "text"), ("session", "الحصة", "text"), ("presence", "الحضور", "text"), ("status", "الحالة", "text"), ("note", "ملاحظات", "multiline"));

    private static ModuleDefinition TabDefinition(string key, string title, params (string Key, string Label, string Kind)[] fields)
        => new(key, title, title, "", "", "", "#FF087F8C", fields.Select(field => new FieldDefinition(field.Key, field.Label, field.Kind)).ToArray());
}
