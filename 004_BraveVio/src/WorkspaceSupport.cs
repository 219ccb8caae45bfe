using System.Globalization;

namespace BraveVio;

internal static class PermissionCatalog
{
    private static readonly string[] ToolbarWords = ["إضافة", "تعديل", "حذف", "طباعة", "تصدير", "نسخ", "تصفية", "تحديث", "حفظ", "مسح", "فتح ملف"];

    internal static IReadOnlyList<PermissionSpec> General() =>
        ModuleCatalog.All.GroupBy(module => module.CategoryAr)
            .Select(category => new PermissionSpec("category:" + category.Key, category.Key, category.Select(Module).ToArray()))
            .ToArray();
    private static PermissionSpec Module(ModuleDefinition module)
    {
        var blueprint = ModuleBlueprints.For(module.Key);
        List<PermissionSpec> children = [];
        // The analysis module has no tabs node here, because its tabs are granted through separate
        // analysis:N keys built in Analysis().
        if (module.Key != "analysis")
        {
            children.Add(new PermissionSpec(
                $"module:{module.Key}:tabs",
                "التبويبات",
                blueprint.Tabs.Select((label, index) => new PermissionSpec(TabKey(module.Key, index), label)).ToArray()));
        }
        // Actions are split into toolbar and row commands by label, but both keep their index in
        // the full Actions list. Command keys therefore stay stable however the split falls.
        var toolbar = blueprint.Actions.Select((label, index) => (Label: label, Index: index)).Where(item => IsToolbar(item.Label))
            .Select(item => new PermissionSpec(CommandKey(module.Key, item.Index), item.Label)).ToArray();
        var rowCommands = blueprint.Actions.Select((label, index) => (Label: label, Index: index)).Where(item => !IsToolbar(item.Label))
            .Select(item => new PermissionSpec(RowCommandKey(module.Key, item.Index), item.Label)).ToArray();
        if (toolbar.Length != 0)
        {
            children.Add(new PermissionSpec($"module:{module.Key}:commands", "أوامر الشريط", toolbar));
        }
        if (rowCommands.Length != 0)
        {
            children.Add(new PermissionSpec($"module:{module.Key}:row-commands", "أوامر السجل المحدد", rowCommands));
        }
        return new PermissionSpec(ModuleKey(module.Key), $"{module.TitleAr}  —  {module.TitleFr}", children.ToArray());
    }
    private static bool IsToolbar(string label)
    {
        var normalized = Normalize(label);
        return ToolbarWords.Any(word => normalized == Normalize(word)) ||
            normalized is "اضافةf1" or "طباعةf3" or "حفظوافراغf5";
    }
    internal static IReadOnlyList<PermissionSpec> Analysis()
    {
        var children = ModuleBlueprints.For("analysis").Tabs
            .Select((label, index) => new PermissionSpec(AnalysisKey(index), label))
            .ToArray();
        return new[] { new PermissionSpec(ModuleKey("analysis"), "مركز التحليل", children) };
    }

    internal static IReadOnlyList<PermissionSpec> Alerts() => new[]
    {
        Section("payments", "الدفعات", ["تأخر دفع الأفواج", "تأخر دفع الأفواج الشهرية", "تأخر دفع الدورات", "تأخر دفع الحصص الإضافية", "تذكيرات الدفع", "تأخر دفع الأساتذة"]),
        Section("learning", "الأفواج والدورات", ["حصص بلا حالة", "أفواج بلا برنامج", "أفواج شهرية بلا برنامج", "دورات بلا برنامج", "فوج انتظار مكتمل"]),
        Section("general", "عام", ["أشهر بلا مصاريف", "لم تُرسل رسائل", "كتب لم تُرجع", "لا توجد قاعات"]),
        Section("settings", "الإعدادات", ["تاريخ التسجيل", "تذييل الرسائل", "مجلد الصور", "بيانات المؤسسة", "القانون الداخلي", "شروط الوصل", "حجم قاعدة البيانات"])
    };

    internal static IReadOnlyList<PermissionSpec> Extras() => new[]
    {
        new PermissionSpec("extra:original", "صلاحيات إضافية من الأصل", new PermissionSpec("extra:mandatory-receipt-print", "إجبار طباعة الوصولات"), new PermissionSpec("extra:delete-receipt-from-payments", "حذف الوصولات من واجهة الدفع")),
        new PermissionSpec("extra:local", "صلاحيات تشغيل محلية", new PermissionSpec("extra:backup", "إنشاء نسخة احتياطية"), new PermissionSpec("extra:restore", "استعادة نسخة احتياطية"), new PermissionSpec("extra:export", "تصدير الملفات"), new PermissionSpec("extra:scanner", "استعمال الماسح والاستيراد المحلي"), new PermissionSpec("extra:audit", "عرض سجل العمليات")),
        new PermissionSpec("extra:cashbox", "صلاحيات الصناديق المالية", new PermissionSpec("extra:cashbox:manage", "المدير العام: إنشاء وتعديل وحذف الصناديق وتعيين أمنائها"), new PermissionSpec("extra:cashbox:view-all", "عرض جميع الصناديق والتقارير"), new PermissionSpec("extra:cashbox:deposit", "القبض والإيداع في الصندوق المعيّن للمستخدم"), new PermissionSpec("extra:cashbox:spend", "الصرف من الصناديق المسموح بها"), new PermissionSpec("extra:cashbox:transfer", "صلاحية تاريخية؛ التحويل الفعلي محصور بالمدير العام"), new PermissionSpec("extra:cashbox:approve", "صلاحية تاريخية؛ اعتماد التحويلات محصور بالمدير العام"))
    };

    private static PermissionSpec Section(string key, string label, IReadOnlyList<string> items) =>
        new("alert:section:" + key, label, items.Select((item, index) => new PermissionSpec($"alert:{key}:{index}", item)).ToArray());

    internal static string ModuleKey(string module) => "module:" + module;
    internal static string TabKey(string module, int index) => $"module:{module}:tab:{index}";
    internal static string CommandKey(string module, int index) => $"module:{module}:command:{index}";
    internal static string RowCommandKey(string module, int index) => $"module:{module}:row-command:{index}";
    internal static string AnalysisKey(int index) => $"analysis:{index}";
    internal static int TabIndex(string module, string label)
    {
        var labels = ModuleBlueprints.For(module).Tabs;
        for (var index = 0; index < labels.Count; index++)
        {
            // A label that contains a tab's text also counts as a match, and the first tab that
            // matches wins. So a tab whose text is a prefix of a later tab's text shadows that
            // later tab.
            if (Normalize(labels[index]) == Normalize(label) ||
            Normalize(label).Contains(Normalize(labels[index])))
            {
                return index;
            }
        }
        return -1;
    }
    internal static IReadOnlyList<int> ActionIndexes(string module, string caption)
    {
        var normalized = Normalize(caption);
        var actions = ModuleBlueprints.For(module).Actions;
        List<int> indexes = [];
        for (var index = 0; index < actions.Count; index++)
        {
            var action = Normalize(actions[index]);
            // Actions of one character or less after normalizing are skipped, because matching is
            // done by substring either way. One caption can therefore match several actions, and
            // all of them are returned.
            if (action.Length > 1 && (normalized.Contains(action) || action.Contains(normalized)))
            {
                indexes.Add(index);
            }
        }
        return indexes;
    }
    /// <summary>
    /// Keeps only letters and digits and folds the alef forms, alef maqsura and teh marbuta, so
    /// labels compare equal despite spacing, punctuation or spelling variants. For example, "إضافة
    /// (F1)" becomes "اضافهf1".
    /// </summary>
    internal static string Normalize(string value)
    {
        var text = new System.Text.StringBuilder();
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                text.Append(char.ToLowerInvariant(character switch
                {
                    'آ' or 'أ' or 'إ' or 'ٱ' => 'ا',
                    'ى' => 'ي',
                    'ة' => 'ه',
                    _ => character
                }));
            }
        }
        return text.ToString();
    }
}
internal static class PermissionRuntime
{
    /// <summary>
    /// Key lookups ignore case. Configure replaces the whole set each time it is called.
    /// </summary>
    private static HashSet<string> Keys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    internal static bool IsAdministrator { get; private set; }
    internal static string CurrentUser { get; private set; } = "admin";
    internal static string CurrentDisplayName { get; private set; } = "المدير العام";
    internal static void Configure(bool administrator, IEnumerable<string> keys, string currentUser = "", string currentDisplayName = "")
    {
        IsAdministrator = administrator;
        Keys = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        // A blank name or display name keeps the previous value, which starts as the admin
        // defaults, instead of clearing it.
        if (!string.IsNullOrWhiteSpace(currentUser))
        {
            CurrentUser = currentUser.Trim();
        }
        if (!string.IsNullOrWhiteSpace(currentDisplayName))
        {
            CurrentDisplayName = currentDisplayName.Trim();
        }
    }
    internal static bool CanModule(string module)
    {
        if (IsAdministrator) return true;
        var prefix = PermissionCatalog.ModuleKey(module);
        // Any key under the module prefix, such as a single tab or command, is enough to show the
        // module. The bare module name is also accepted.
        var hasRules = Keys.Contains(module) || Keys.Contains(prefix) || Keys.Any(key => key.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase));
        return hasRules || (module == "analysis" && Keys.Any(key => key.StartsWith("analysis:", StringComparison.OrdinalIgnoreCase)));
    }
    internal static bool CanTab(string module, string label)
    {
        if (IsAdministrator)
        {
            return true;
        }
        // For analysis, holding no analysis:N key at all means every tab is allowed. Once any such
        // key exists, only the listed tabs are shown.
        if (module == "analysis")
        {
            if (!Keys.Where(key => key.StartsWith("analysis:", StringComparison.OrdinalIgnoreCase)).ToArray().Any())
            {
                return true;
            }
            var analysisIndex = PermissionCatalog.TabIndex(module, label);
            // Labels that match no known tab stay visible, so new or renamed tabs are not hidden
            // by accident.
            return analysisIndex < 0 || Keys.Contains(PermissionCatalog.AnalysisKey(analysisIndex));
        }
        // Tabs are restricted only when at least one tab key exists for this module. With none,
        // every tab is open.
        var scoped = Keys.Any(key => key.StartsWith($"module:{module}:tab:", StringComparison.OrdinalIgnoreCase));
        if (!scoped)
        {
            return true;
        }
        var index = PermissionCatalog.TabIndex(module, label);
        return index < 0 || Keys.Contains(PermissionCatalog.TabKey(module, index));
    }
    internal static bool CanCommand(string module, string caption)
    {
        if (IsAdministrator) return true;
        var indexes = PermissionCatalog.ActionIndexes(module, caption);
        // A caption that matches no known action is always allowed.
        if (indexes.Count == 0)
        {
            return true;
        }
        var scoped = Keys.Any(key =>
            key.StartsWith($"module:{module}:command:", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith($"module:{module}:row-command:", StringComparison.OrdinalIgnoreCase));
        // If no command or row-command key exists for this module, every action is allowed.
        // Otherwise one matching index in either key family is enough.
        if (!scoped)
        {
            return true;
        }
        return indexes.Any(index =>
            Keys.Contains(PermissionCatalog.CommandKey(module, index)) ||
            Keys.Contains(PermissionCatalog.RowCommandKey(module, index)));
    }
    internal static bool HasExtra(string key) => IsAdministrator || Keys.Contains("extra:" + key);
    /// <summary>صلاحية ممنوحة صراحةً، بغضّ النظر عن كونه المدير العام.</summary>
    internal static bool HasAssignedExtra(string key) => Keys.Contains("extra:" + key);

    /// <summary>
    /// Granting the section key allows every alert in that section, whatever its index.
    /// </summary>
    internal static bool CanAlert(string section, int index) =>
        IsAdministrator ||
        Keys.Contains("alert:section:" + section) || Keys.Contains($"alert:{section}:{index}");
}
internal static class AppIdentity
{
    internal const string DatabaseFileName = "bravevio.db";
    internal static string DisplayVersion => "1.1.0";
}
internal static class WorkspaceUi
{
    internal static string Display(DataRecord record) => record is null
        ? "—"
        : First(record, ["name", "student", "displayName", "title", "person", "code", "number", "message"]);
    internal static string First(DataRecord record, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(record[key]))
            {
                return record[key];
            }
        }
        // The fallback uses the record id when every listed field is blank.
        return $"سجل #{record.Id}";
    }
}
internal static class LearningStockWorkspaces
{
    internal static bool BelongsToGroup(DataRecord record, DataRecord group)
    {
        var id = group.Id.ToString(CultureInfo.InvariantCulture);
        // An id link in any of these three fields is checked before matching by name, which avoids
        // matches between groups that share a display name.
        if (record["parentId"] == id || record["groupId"] == id || record["targetId"] == id)
        {
            return true;
        }
        var display = WorkspaceUi.Display(group);
        // Name matching ignores case. It accepts the group's display text, its name or its title
        // in "group", but only the display text in "formation".
        return (!string.IsNullOrWhiteSpace(record["group"]) && (record["group"].Equals(display, StringComparison.OrdinalIgnoreCase) ||
            record["group"].Equals(group["name"], StringComparison.OrdinalIgnoreCase) ||
            record["group"].Equals(group["title"], StringComparison.OrdinalIgnoreCase)))
            || (!string.IsNullOrWhiteSpace(record["formation"]) && record["formation"].Equals(display, StringComparison.OrdinalIgnoreCase));
    }
}
internal static class RecordIdentifierService
{
    private static readonly Dictionary<string, string> Prefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["students"] = "STU", ["teachers"] = "TCH", ["employees"] = "EMP", ["rotations"] = "GRP",
        ["monthly-groups"] = "MGR", ["formations"] = "FRM", ["registrations"] = "REG", ["waiting-list"] = "WAIT",
        ["reception"] = "REC", ["extra-sessions"] = "EXT", ["cashboxes"] = "BOX", ["cashbox-movements"] = "CBM",
        ["cashbox-transfers"] = "CBT", ["charges"] = "CHG", ["credits"] = "CRD", ["articles"] = "ART",
        ["purchases"] = "PUR", ["sales"] = "SAL", ["invoices"] = "INV", ["losses"] = "LOSS",
        ["badges"] = "BADGE", ["photo-scanner"] = "IMG", ["library"] = "BOOK", ["library-loans"] = "LOAN",
        ["sms"] = "SMS", ["rooms"] = "ROOM", ["vouchers"] = "BON", ["departments"] = "BR",
        ["internal-rules"] = "RULE", ["archive"] = "ARC", ["users"] = "USR", ["audit"] = "AUD"
    };
    /// <summary>
    /// Returns true if any record was changed, so the caller knows whether to save. The records are
    /// modified in place.
    /// </summary>
    internal static bool EnsureIdentifiers(IList<DataRecord> records, string moduleKey)
    {
        var changed = false;
        var fields = ModuleCatalog.Find(moduleKey)?.Fields.Select(field => field.Key).ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? [];
        // The code field is filled for every module, while the other fields are filled only if the
        // module declares them. Each field is numbered independently of the others.
        changed |= Fill(records, "code", Prefix(moduleKey));
        if (fields.Contains("number"))
        {
            changed |= Fill(records, "number", Prefix(moduleKey));
        }
        if (fields.Contains("file"))
        {
            changed |= Fill(records, "file", "FILE");
        }
        if (fields.Contains("barcode"))
        {
            changed |= Fill(records, "barcode", "BAR");
        }
        if (fields.Contains("badge"))
        {
            changed |= Fill(records, "badge", "BADGE");
        }
        return changed;
    }
    private static bool Fill(IList<DataRecord> records, string field, string prefix)
    {
        // Existing values are collected case-insensitively, so "stu-000003" and "STU-000003" count
        // as the same code.
        var used = records.Select(record => record[field]).Where(value => !string.IsNullOrWhiteSpace(value)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var next = NextNumber(used, prefix);
        var changed = false;
        foreach (var record in records)
        {
            if (string.IsNullOrWhiteSpace(record[field]))
            {
                string value;
                do
                {
                    // Pads to six digits. Numbers past 999999 simply grow wider rather than
                    // wrapping.
                    value = $"{prefix}-{next:000000}";
                    next++;
                } while (!used.Add(value));
                record[field] = value;
                changed = true;
            }
        }
        return changed;
    }
    private static int NextNumber(HashSet<string> used, string prefix)
    {
        var max = 0;
        var marker = prefix + "-";
        foreach (var value in used)
        {
            if (value.StartsWith(marker, StringComparison.OrdinalIgnoreCase) && int.TryParse(value[marker.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                max = Math.Max(max, number);
            }
        }
        // The next number is one past the highest numeric suffix already carrying this prefix, and
        // at least 1. For example, with STU-000004 and STU-000010 present it returns 11. Suffixes
        // that are not plain digits, such as a sign or spaces, are ignored because of
        // NumberStyles.None.
        return Math.Max(1, max + 1);
    }
    private static string Prefix(string moduleKey)
    {
        // Only the part before the first colon picks the prefix, so a key like "students:archive"
        // still maps to STU.
        var key = moduleKey.Split(':', 2)[0];
        return Prefixes.TryGetValue(key, out var value)
            ? value
            : new string(key.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant() switch
            {
                { Length: > 6 } compact => compact[..6],
                "" => "REC",
                var compact => compact
            };
    }
}
