using System.Text;
#if WINDOWS
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
#endif

namespace BraveVio;

internal sealed record PermissionSpec(string Key, string Label, IReadOnlyList<PermissionSpec> Children)
{
    internal PermissionSpec(string key, string label, params PermissionSpec[] children)
        : this(key, label, (IReadOnlyList<PermissionSpec>)children)
    {
    }
}

internal static class PermissionCatalog
{
    private static readonly string[] ToolbarWords =
    [
        "إضافة", "تعديل", "حذف", "طباعة", "تصدير", "نسخ",
        "تصفية", "تحديث", "حفظ", "مسح", "فتح ملف"
    ];

    /// <summary>
    /// Categories keep the order in which ModuleCatalog.All first lists them.
    /// </summary>
    internal static IReadOnlyList<PermissionSpec> General() =>
        ModuleCatalog.All
            .GroupBy(module => module.CategoryAr)
            .Select(category => new PermissionSpec(
                $"category:{category.Key}",
                category.Key,
                category.Select(Module).ToArray()))
            .ToArray();

    private static PermissionSpec Module(ModuleDefinition module)
    {
        var blueprint = ModuleBlueprints.For(module.Key);
        var children = new List<PermissionSpec>();

        // Analysis tabs are listed separately by Analysis() under "analysis:{index}" keys.
        if (module.Key != "analysis")
        {
            children.Add(new PermissionSpec(
                $"module:{module.Key}:tabs",
                "التبويبات",
                blueprint.Tabs.Select((label, index) => new PermissionSpec(
                    TabKey(module.Key, index),
                    label)).ToArray()));
        }

        // Both groups keep the index within the full Actions list, not within the group, so
        // CommandKey and RowCommandKey never share an index for one module.
        var commandActions = blueprint.Actions
            .Select((label, index) => (Label: label, Index: index))
            .Where(item => IsToolbar(item.Label))
            .Select(item => new PermissionSpec(
                CommandKey(module.Key, item.Index),
                item.Label))
            .ToArray();
        var rowActions = blueprint.Actions
            .Select((label, index) => (Label: label, Index: index))
            .Where(item => !IsToolbar(item.Label))
            .Select(item => new PermissionSpec(
                RowCommandKey(module.Key, item.Index),
                item.Label))
            .ToArray();

        if (commandActions.Length > 0)
        {
            children.Add(new PermissionSpec(
                $"module:{module.Key}:commands",
                "أوامر الشريط",
                commandActions));
        }

        if (rowActions.Length > 0)
        {
            children.Add(new PermissionSpec(
                $"module:{module.Key}:row-commands",
                "أوامر السجل المحدد",
                rowActions));
        }

        return new PermissionSpec(
            ModuleKey(module.Key),
            $"{module.TitleAr}  —  {module.TitleFr}",
            children.ToArray());
    }

    private static bool IsToolbar(string label)
    {
        var normalized = Normalize(label);
        // Both sides are normalized, so "حفظ وإفراغ F5" compares as "حفظوافراغf5".
        return ToolbarWords.Any(word => normalized == Normalize(word)) ||
               normalized is "اضافةf1" or "طباعةf3" or "حفظوافراغf5";
    }

    internal static IReadOnlyList<PermissionSpec> Analysis()
    {
        var blueprint = ModuleBlueprints.For("analysis");
        var tabs = blueprint.Tabs.Select((label, index) => new PermissionSpec(
            AnalysisKey(index),
            label)).ToArray();
        return
        [
            new PermissionSpec(ModuleKey("analysis"), "مركز التحليل", tabs)
        ];
    }

    internal static IReadOnlyList<PermissionSpec> Alerts() =>
    [
        Section("payments", "الدفعات", [
            "تأخر دفع الأفواج", "تأخر دفع الأفواج الشهرية",
            "تأخر دفع الدورات", "تأخر دفع الحصص الإضافية",
            "تذكيرات الدفع", "تأخر دفع الأساتذة"
        ]),
        Section("learning", "الأفواج والدورات", [
            "حصص بلا حالة", "أفواج بلا برنامج",
            "أفواج شهرية بلا برنامج", "دورات بلا برنامج",
            "فوج انتظار مكتمل"
        ]),
        Section("general", "عام", [
            "أشهر بلا مصاريف", "لم تُرسل رسائل",
            "كتب لم تُرجع", "لا توجد قاعات"
        ]),
        Section("settings", "الإعدادات", [
            "تاريخ التسجيل", "تذييل الرسائل", "مجلد الصور",
            "بيانات المؤسسة", "القانون الداخلي", "شروط الوصل", "حجم قاعدة البيانات"
        ])
    ];

    internal static IReadOnlyList<PermissionSpec> Extras() =>
    [
        new PermissionSpec("extra:original", "صلاحيات إضافية من الأصل",
            new PermissionSpec("extra:mandatory-receipt-print", "إجبار طباعة الوصولات"),
            new PermissionSpec("extra:delete-receipt-from-payments", "حذف الوصولات من واجهة الدفع")),
        new PermissionSpec("extra:local", "صلاحيات تشغيل محلية",
            new PermissionSpec("extra:backup", "إنشاء نسخة احتياطية"),
            new PermissionSpec("extra:restore", "استعادة نسخة احتياطية"),
            new PermissionSpec("extra:export", "تصدير الملفات"),
            new PermissionSpec("extra:scanner", "استعمال الماسح والاستيراد المحلي"),
            new PermissionSpec("extra:audit", "عرض سجل العمليات")),
        new PermissionSpec("extra:cashbox", "صلاحيات الصناديق المالية",
            new PermissionSpec("extra:cashbox:manage", "المدير العام: إنشاء وتعديل وحذف الصناديق وتعيين أمنائها"),
            new PermissionSpec("extra:cashbox:view-all", "عرض جميع الصناديق والتقارير"),
            new PermissionSpec("extra:cashbox:deposit", "القبض والإيداع في الصندوق المعيّن للمستخدم"),
            new PermissionSpec("extra:cashbox:spend", "الصرف من الصناديق المسموح بها"),
            new PermissionSpec("extra:cashbox:transfer", "صلاحية تاريخية؛ التحويل الفعلي محصور بالمدير العام"),
            new PermissionSpec("extra:cashbox:approve", "صلاحية تاريخية؛ اعتماد التحويلات محصور بالمدير العام"))
    ];

    /// <summary>
    /// Alert item keys are "alert:{section}:{position}", e.g. the third payments entry is
    /// "alert:payments:2".
    /// </summary>
    private static PermissionSpec Section(string key, string label, IReadOnlyList<string> items) =>
        new($"alert:section:{key}", label, items.Select((item, index) => new PermissionSpec(
            $"alert:{key}:{index}",
            item)).ToArray());

    internal static string ModuleKey(string module) => $"module:{module}";

    /// <summary>
    /// Tab, command, row-command, analysis and alert keys all use list positions, so reordering or
    /// inserting blueprint entries changes what stored grants mean.
    /// </summary>
    internal static string TabKey(string module, int index) =>
        $"module:{module}:tab:{index}";

    internal static string CommandKey(string module, int index) =>
        $"module:{module}:command:{index}";

    internal static string RowCommandKey(string module, int index) =>
        $"module:{module}:row-command:{index}";

    internal static string AnalysisKey(int index) => $"analysis:{index}";

    internal static int TabIndex(string module, string label)
    {
        var values = ModuleBlueprints.For(module).Tabs;
        for (var index = 0; index < values.Count; index++)
        {
            // The first tab whose normalized text equals the label or is contained in it wins, so
            // a short tab name listed early can claim a longer label.
            if (Normalize(values[index]) == Normalize(label) ||
                Normalize(label).Contains(Normalize(values[index])))
            {
                return index;
            }
        }

        return -1;
    }

    internal static IReadOnlyList<int> ActionIndexes(string module, string caption)
    {
        var normalized = Normalize(caption);
        var values = ModuleBlueprints.For(module).Actions;
        var result = new List<int>();
        for (var index = 0; index < values.Count; index++)
        {
            var action = Normalize(values[index]);
            // Single-character actions are skipped to avoid matching almost any caption. An empty
            // caption normalizes to "" and is contained in every remaining action, so it matches
            // all of them.
            if (action.Length > 1 &&
                (normalized.Contains(action) || action.Contains(normalized)))
            {
                result.Add(index);
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps letters and digits only, lower-cased, and folds alef forms to ا, ى to ي and ة to ه;
    /// "Ajouter (F1)" becomes "ajouterf1".
    /// </summary>
    internal static string Normalize(string value)
    {
        var builder = new StringBuilder();
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character switch
                {
                    'آ' or 'أ' or 'إ' or 'ٱ' => 'ا',
                    'ى' => 'ي',
                    'ة' => 'ه',
                    _ => character
                }));
            }
        }

        return builder.ToString();
    }
}

internal static class PermissionRuntime
{
    /// <summary>
    /// Granted keys are matched case-insensitively, so "Module:Students" and "module:students" are
    /// the same grant.
    /// </summary>
    private static HashSet<string> Keys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    internal static bool IsAdministrator { get; private set; } = false;
    internal static string CurrentUser { get; private set; } = "admin";
    internal static string CurrentDisplayName { get; private set; } = "المدير العام";

    internal static void Configure(
        bool administrator,
        IEnumerable<string> keys,
        string currentUser = "",
        string currentDisplayName = "")
    {
        IsAdministrator = administrator;
        // Each call replaces the whole key set; nothing from an earlier sign-in is kept.
        Keys = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        // A blank user or display name leaves the previous value in place rather than clearing it.
        if (!string.IsNullOrWhiteSpace(currentUser))
        {
            CurrentUser = currentUser.Trim();
        }

        if (!string.IsNullOrWhiteSpace(currentDisplayName))
        {
            CurrentDisplayName = currentDisplayName.Trim();
        }
    }

    /// <summary>
    /// Permission lines as an editor stages them: trimmed, blanks dropped, each kept once (ignoring
    /// case), in their first order.
    /// </summary>
    internal static List<string> NormalizeStaged(IEnumerable<string> lines) =>
        lines.Select(line => line.Trim()).Where(line => line.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    internal static bool CanModule(string module)
    {
        if (IsAdministrator)
        {
            return true;
        }

        var prefix = PermissionCatalog.ModuleKey(module);
        if (Keys.Contains(module) || Keys.Contains(prefix) ||
            Keys.Any(key => key.StartsWith($"{prefix}:", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Analysis tabs are keyed "analysis:{index}", not under "module:analysis:", so any of them
        // also opens the analysis module.
        return module == "analysis" && Keys.Any(key => key.StartsWith("analysis:", StringComparison.OrdinalIgnoreCase));
    }

    internal static bool CanTab(string module, string label)
    {
        if (IsAdministrator)
        {
            return true;
        }

        // Tab rules are default-open: with no tab key assigned for the module, every tab shows,
        // and a header matching no blueprint tab (index -1) also stays visible.
        if (module == "analysis")
        {
            var assigned = Keys.Where(key => key.StartsWith("analysis:", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (assigned.Length == 0)
            {
                return true;
            }

            var tabIndex = PermissionCatalog.TabIndex(module, label);
            return tabIndex < 0 || Keys.Contains(PermissionCatalog.AnalysisKey(tabIndex));
        }

        if (!Keys.Any(key => key.StartsWith($"module:{module}:tab:", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var index = PermissionCatalog.TabIndex(module, label);
        return index < 0 || Keys.Contains(PermissionCatalog.TabKey(module, index));
    }

    internal static bool CanCommand(string module, string caption)
    {
        if (IsAdministrator)
        {
            return true;
        }

        var indexes = PermissionCatalog.ActionIndexes(module, caption);
        // Commands are default-open as well: a caption matching no action, or a module with no
        // command or row-command key at all, leaves the button visible.
        if (indexes.Count == 0 ||
            !Keys.Any(key =>
                key.StartsWith($"module:{module}:command:", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith($"module:{module}:row-command:", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A caption can match several actions; one granted index, toolbar or row, is enough.
        return indexes.Any(index =>
            Keys.Contains(PermissionCatalog.CommandKey(module, index)) ||
            Keys.Contains(PermissionCatalog.RowCommandKey(module, index)));
    }

    internal static bool HasExtra(string key) => IsAdministrator || Keys.Contains($"extra:{key}");

    /// <summary>
    /// Unlike HasExtra, this ignores administrator status and reports only an explicit grant.
    /// </summary>
    internal static bool HasAssignedExtra(string key) => Keys.Contains($"extra:{key}");

    /// <summary>
    /// A section key grants every alert in that section.
    /// </summary>
    internal static bool CanAlert(string section, int index) =>
        IsAdministrator || Keys.Contains($"alert:section:{section}") ||
        Keys.Contains($"alert:{section}:{index}");

#if WINDOWS
    internal static void Apply(UIElement root, string module) =>
        Walk(root, module, new HashSet<object>(ReferenceEqualityComparer.Instance));

    private static void Walk(object? current, string module, HashSet<object> visited)
    {
        // Reference equality guards against walking the same object twice, whatever its Equals
        // does.
        if (current is null || !visited.Add(current))
        {
            return;
        }

        if (current is TabItem tab && tab.Header is not null &&
            !CanTab(module, tab.Header.ToString() ?? string.Empty))
        {
            tab.Visibility = Visibility.Collapsed;
        }

        if (current is Button button)
        {
            // The automation name wins over Content, so buttons whose content is an icon or panel
            // can still be matched.
            var caption = AutomationProperties.GetName(button);
            if (string.IsNullOrWhiteSpace(caption))
            {
                caption = button.Content?.ToString() ?? string.Empty;
            }

            if (!CanCommand(module, caption))
            {
                button.Visibility = Visibility.Collapsed;
            }
        }

        // Order matters: Button and TabItem are ContentControls and are walked through their
        // Content. Collapsed elements are still descended into.
        switch (current)
        {
            case Panel panel:
                foreach (var child in panel.Children)
                {
                    Walk(child, module, visited);
                }
                break;
            case ContentControl content:
                Walk(content.Content, module, visited);
                break;
            case ItemsControl items:
                // Items may be data objects rather than elements; they match no case and end the
                // walk there.
                foreach (var item in items.Items)
                {
                    Walk(item, module, visited);
                }
                break;
            case Decorator decorator:
                Walk(decorator.Child, module, visited);
                break;
        }
    }
#endif
}
