/*
 * Builds a right-to-left WPF view for rolling over the academic year and for copying chosen
 * records out of earlier year archives. Every action works against the local DataStore, or against
 * store.Online when that is set. The left column archives the current year or starts a new one.
 * Both then reload the archive list, which reloads the record list. The right column lists the
 * records of the chosen archive and module, filtered by a search box, and keeps a per-module set
 * of record ids that survives filtering. Its import button sends that set to the store and then
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace BraveVio;

internal static class AcademicYearWorkspaces
{
    /// <summary>
    /// Module keys offered for import, in combo order. Keys that ModuleCatalog.Find does not
    /// resolve are dropped when the combo is filled, and the first resolved module is selected by
    /// default.
    /// </summary>
    private static readonly string[] ImportModules =
        ["students", "teachers", "employees", "rotations", "monthly-groups", "formations"];

    /// <summary>
    /// Returns the finished root grid. All state lives in locals captured by the nested functions
    /// and handlers below. audit receives an action title and a detail string after each successful
    /// archive, new year or import, and goHome is only called by the footer button.
    /// </summary>
    internal static UIElement Create(Window owner, DataStore store, Action<string, string> audit, Action goHome)
    {
        // Three rows: an 86-pixel header, the content area taking the remaining height, and a
        // 64-pixel footer for the home button.
        var root = new Grid { Background = WorkspaceUi.BrushOf("#FFF3F5F6"), FlowDirection = FlowDirection.RightToLeft };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(86) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });

        var header = new Border { Background = WorkspaceUi.BrushOf("#FF006667"), Padding = new Thickness(24, 12, 24, 12) };
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = new StackPanel();
        heading.Children.Add(WorkspaceUi.Label("📅  السنوات الدراسية", 27, FontWeights.SemiBold, Brushes.White));
        heading.Children.Add(WorkspaceUi.Label("أرشفة السنوات السابقة واستيراد سجلات منتقاة — تخزين محلي على D فقط", 12, null, Brushes.White));
        headerGrid.Children.Add(heading);
        // The badge is filled once from settings here and afterwards only updated when a new year
        // is started.
        var currentBadge = WorkspaceUi.Label(CurrentYear(store), 17, FontWeights.Bold, Brushes.White);
        Grid.SetColumn(currentBadge, 1);
        headerGrid.Children.Add(currentBadge);
        header.Child = headerGrid;
        root.Children.Add(header);

        var content = new Grid { Margin = new Thickness(18) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370) });
        content.ColumnDefinitions.Add(new ColumnDefinition());

        var rolling = new StackPanel { Margin = new Thickness(4) };
        rolling.Children.Add(WorkspaceUi.Label("السنة الحالية", 16, FontWeights.SemiBold));
        // Editable, but its text only feeds the next-year suggestion and the confirmation message;
        // starting a year uses nextYear, not this box.
        var current = new TextBox { Text = CurrentYear(store), Height = 38, Margin = new Thickness(0, 5, 0, 12), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 15 };
        rolling.Children.Add(current);
        rolling.Children.Add(WorkspaceUi.Label("السنة الجديدة بعد الأرشفة", 16, FontWeights.SemiBold));
        var nextYear = new TextBox { Text = NextYear(current.Text), Height = 38, Margin = new Thickness(0, 5, 0, 8), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 15 };
        rolling.Children.Add(nextYear);
        // Only refills the suggestion when the next-year box is blank; for example, clearing it
        // and then typing 2025/2026 here yields 2026/2027. Any other text the user left in
        // nextYear stays as typed.
        current.TextChanged += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(nextYear.Text) || nextYear.Text == NextYear(current.Text))
                nextYear.Text = NextYear(current.Text);
        };

        rolling.Children.Add(WorkspaceUi.Label("السنة الدراسية المصدر", 16, FontWeights.SemiBold));
        // Items show the archive file name, but the selection is restored after a refresh by
        // matching Year, not Label.
        var archiveYearCombo = new ComboBox { Height = 38, DisplayMemberPath = nameof(ArchiveItem.Label), Margin = new Thickness(0, 5, 0, 8) };
        rolling.Children.Add(archiveYearCombo);

        var archiveHint = WorkspaceUi.Label("اختر السنة التي تريد الاستيراد منها.",
            11, null,
            WorkspaceUi.BrushOf("#FF6C767C"));
        rolling.Children.Add(archiveHint);

        // Online the server archives its own data through its year calls, which run after the
        // click's first await, outside its transaction; the newest archive is the one just made.
        async Task<string> ServerArchive(Func<Task> call) { await call(); return (await store.Online!.ListYearsAsync()).FirstOrDefault()?.Name ?? ""; }
        var archive = WorkspaceUi.ActionButton("▣ أرشفة السنة الحالية الآن", "#FF4A72A8", async (_, _) =>
        {
            try
            {
                // Locally the returned string is what ArchiveCurrentAcademicYear gives back;
                // online it is the name of the first year the server lists after the call.
                string file = store.Online is null ? store.ArchiveCurrentAcademicYear() : await ServerArchive(() => store.Online.ArchiveYearAsync());
                // The list is reloaded before the audit entry and the message, so a new archive
                // can be picked as soon as the dialog closes.
                await RefreshArchives();
                audit("أرشفة سنة دراسية", file);
                OnlineMessageBox.Show(owner, (store.Online is null ? "تم حفظ أرشيف السنة الحالية محلياً:\n" : "تم حفظ أرشيف السنة الحالية في الخادم:\n") + file, "السنوات الدراسية");
            }
            catch (Exception ex)
            {
                OnlineMessageBox.Show(owner, "تعذر إنشاء الأرشيف:\n" + ex.Message, "السنوات الدراسية", icon: MessageBoxImage.Error);
            }
        }, 235);
        archive.Margin = new Thickness(0, 4, 0, 4);
        rolling.Children.Add(archive);

        // Declared up front as null because the functions defined before the controls are built
        // capture them. Every helper checks for null before using them.
        ComboBox? moduleCombo = null;
        // Selected record ids per module key, compared case-insensitively. The sets are keyed only
        // by module, so ids picked under one archive stay selected after switching to another
        // archive.
        var selectedByModule = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);
        ListBox? sourceList = null;
        TextBox? searchBox = null;
        TextBlock? selectedCountText = null;
        var allSourceItems = new List<ImportItem>();
        // Set while code swaps ItemsSource or re-adds selections. Without it, the removal events
        // raised by clearing the list would strip ids from the saved set.
        var refreshingSource = false;
        void UpdateSelectionSummary()
        {
            if (selectedCountText == null) return;
            // Counts the whole saved set, including ids whose rows are currently hidden by the
            // search filter.
            int count = moduleCombo?.SelectedItem is ModuleDefinition module && selectedByModule.TryGetValue(module.Key, out var ids) ? ids.Count : 0;
            selectedCountText.Text = $"المحدد: {count} سجل — ابحث واختر، وسيبقى اختيارك محفوظاً";
        }

        // async void, because it is called straight from the button handler; any failure after
        // validation is caught below and shown in a dialog. The checks run in order: an archive,
        // then a module, then at least one selected id.
        async void ImportCurrent()
        {
            if (archiveYearCombo.SelectedItem is not ArchiveItem archive)
            {
                OnlineMessageBox.Show(owner, "اختر السنة الدراسية التي تريد الاستيراد منها أولاً.", "استيراد السنة السابقة", icon: MessageBoxImage.Warning);
                return;
            }
            if (moduleCombo?.SelectedItem is not ModuleDefinition module)
            {
                OnlineMessageBox.Show(owner, "اختر نوع السجلات.", "استيراد السنة السابقة", icon: MessageBoxImage.Warning);
                return;
            }
            if (!selectedByModule.TryGetValue(module.Key, out var selectedHash))
                selectedHash = [];
            // Snapshot of the set, so the ids sent to the store do not change if the selection
            // changes during the await.
            var selected = selectedHash.ToList();
            if (selected.Count == 0)
            {
                OnlineMessageBox.Show(owner, "حدد اسماً واحداً على الأقل من القائمة.", "استيراد السنة السابقة", icon: MessageBoxImage.Warning);
                return;
            }
            try
            {
                int imported = store.Online is null ? store.ImportRecordsFromArchive(archive.Path, module.Key, selected)
                    : await store.Online.ImportArchiveAsync(archive.Path, module.Key, selected.ToArray());
                audit("استيراد من سنة سابقة", $"{archive.Year} — {module.TitleAr}: أضيف {imported}");
                OnlineMessageBox.Show(owner, $"تم استيراد {imported} سجلاً. السجلات المكررة تُتجاوز تلقائياً.", "استيراد السنة السابقة");
                // Cleared before RefreshSource, so FilterSource does not re-select the rows that
                // were just imported.
                selectedHash.Clear();
                RefreshSource();
            }
            catch (Exception ex)
            {
                OnlineMessageBox.Show(owner, "تعذر الاستيراد:\n" + ex.Message, "استيراد السنة السابقة", icon: MessageBoxImage.Error);
            }
        }

        var startYear = WorkspaceUi.ActionButton("✓ أرشفة وبدء سنة جديدة", "#FF8B1E2D", async (_, _) =>
        {
            string yearName = nextYear.Text.Trim();
            // The name is trimmed first; 2026 passes, while 26 or blank text stops with a warning.
            if (string.IsNullOrWhiteSpace(yearName) || yearName.Length < 4)
            {
                OnlineMessageBox.Show(owner, "اكتب السنة الجديدة، مثال 2026/2027.", "السنوات الدراسية", icon: MessageBoxImage.Warning);
                return;
            }
            // The dialog defaults to No, and any answer other than Yes leaves the data untouched.
            if (OnlineMessageBox.Show(owner, $"ستُحفظ السنة الحالية ({current.Text}) في أرشيف ثم يُفرّغ البرنامج لبدء {yearName}.\n\nستبقى إعدادات المدرسة وحساب المدير. هل تريد المتابعة؟", "بدء سنة دراسية جديدة", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes)
                return;
            try
            {
                string file = store.Online is null ? store.StartNewAcademicYear(yearName) : await ServerArchive(() => store.Online.StartYearAsync(yearName));
                current.Text = yearName;
                currentBadge.Text = yearName;
                // The archive list is refreshed before the source list, so RefreshSource reads
                // from the reselected archive.
                await RefreshArchives();
                RefreshSource();
                audit("بدء سنة دراسية جديدة", yearName + " — الأرشيف: " + file);
                OnlineMessageBox.Show(owner, "بدأت السنة " + yearName + " بنجاح.\nالأرشيف: " + file, "السنوات الدراسية");
            }
            catch (Exception ex)
            {
                OnlineMessageBox.Show(owner, "لم تبدأ السنة الجديدة:\n" + ex.Message, "السنوات الدراسية", icon: MessageBoxImage.Error);
            }
        }, 235);
        startYear.Margin = new Thickness(0, 4, 0, 4);
        rolling.Children.Add(startYear);
        content.Children.Add(rolling);

        var importPanel = new Grid { Margin = new Thickness(14, 4, 4, 4) };
        importPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        importPanel.RowDefinitions.Add(new RowDefinition());
        importPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var moduleBar = new StackPanel();
        var filterGrid = new Grid();
        filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        filterGrid.ColumnDefinitions.Add(new ColumnDefinition());
        filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        // SelectedIndex is set here, before the SelectionChanged handler is attached, so no load
        // runs yet. The first load comes through the archive combo once RefreshArchives selects an
        // item.
        moduleCombo = new ComboBox { Height = 36, ItemsSource = ImportModules.Select(key => ModuleCatalog.Find(key)).Where(module => module != null).ToList(), DisplayMemberPath = nameof(ModuleDefinition.TitleAr), SelectedIndex = 0 };
        filterGrid.Children.Add(moduleCombo);
        var title = WorkspaceUi.Label("حدد السجلات بالاسم. الاختيار يبقى محفوظاً أثناء البحث.", 14, FontWeights.SemiBold);
        title.Margin = new Thickness(10, 6, 0, 0);
        Grid.SetColumn(title, 1);
        filterGrid.Children.Add(title);
        selectedCountText = WorkspaceUi.Label("المحدد: 0", 14, FontWeights.Bold, WorkspaceUi.BrushOf("#FF287A55"));
        selectedCountText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Grid.SetColumn(selectedCountText, 2);
        filterGrid.Children.Add(selectedCountText);
        moduleBar.Children.Add(filterGrid);

        var searchGrid = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition());
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        searchBox = new TextBox { Height = 36, ToolTip = "ابحث بالاسم أو الرمز أو أي حقل", VerticalContentAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.RightToLeft };
        searchGrid.Children.Add(searchBox);
        var searchLabel = WorkspaceUi.Label("بحث تراكمي", 13, FontWeights.SemiBold);
        searchLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Grid.SetColumn(searchLabel, 1);
        searchGrid.Children.Add(searchLabel);
        moduleBar.Children.Add(searchGrid);
        importPanel.Children.Add(moduleBar);
        Grid.SetRow(moduleBar, 0);

        // In Multiple mode each click toggles a row, and the handler below turns each toggle into
        // adding or removing a record id.
        sourceList = new ListBox { SelectionMode = System.Windows.Controls.SelectionMode.Multiple, DisplayMemberPath = nameof(ImportItem.Label), Margin = new Thickness(0, 4, 0, 4) };
        importPanel.Children.Add(sourceList);
        Grid.SetRow(sourceList, 1);

        moduleCombo.SelectionChanged += (_, _) => RefreshSource();
        searchBox.TextChanged += (_, _) => FilterSource();
        sourceList.SelectionChanged += (_, args) =>
        {
            if (refreshingSource || moduleCombo.SelectedItem is not ModuleDefinition module) return;
            // Creates the module's set on first use, so later lookups by that key succeed.
            if (!selectedByModule.TryGetValue(module.Key, out var selected)) selectedByModule[module.Key] = selected = [];
            foreach (var item in args.RemovedItems.OfType<ImportItem>()) selected.Remove(item.Record.Id);
            foreach (var item in args.AddedItems.OfType<ImportItem>()) selected.Add(item.Record.Id);
            UpdateSelectionSummary();
        };

        var importSelected = WorkspaceUi.ActionButton("＋ استيراد السجلات المحددة إلى السنة الحالية", "#FF4D9D78", (_, _) => ImportCurrent(), 270);
        importSelected.Margin = new Thickness(0, 6, 0, 4);
        Grid.SetRow(importSelected, 2);
        importPanel.Children.Add(importSelected);
        Grid.SetColumn(importPanel, 1);
        content.Children.Add(importPanel);

        Grid.SetRow(content, 1);
        root.Children.Add(content);

        var buttonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(18, 8, 18, 8) };
        buttonRow.Children.Add(WorkspaceUi.ActionButton("← الرئيسية", "#FF59636F", (_, _) => goHome(), 130));
        Grid.SetRow(buttonRow, 2);
        root.Children.Add(buttonRow);

        async Task RefreshArchives()
        {
            // Remembers the chosen year so that the same year is reselected after the rebuild, if
            // it still exists.
            string? previous = (archiveYearCombo.SelectedItem as ArchiveItem)?.Year;
            // Archives are grouped by the derived year, so when several files map to the same year
            // only the first one listed by the store is offered; newest year comes first by
            // ordinal text order. Online the server's archives are listed by their ids.
            var files = (store.Online is null ? store.AcademicYearArchives() : (await store.Online.ListYearsAsync()).Select(year => year.Id).ToList())
                .Select(path => new ArchiveItem(path, ArchiveYear(path), Path.GetFileNameWithoutExtension(path)))
                .GroupBy(item => item.Year, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderByDescending(item => item.Year, StringComparer.OrdinalIgnoreCase)
                .ToList();
            archiveYearCombo.ItemsSource = files;
            archiveHint.Text = files.Count == 0 ? "لا توجد أرشيفات بعد." : $"السجلات محفوظة في {files.Count} سنة دراسية — اختر سنة للاستيراد.";
            // Falls back to the first item, the highest year in ordinal order. Setting the
            // selection raises the archive combo handler, which clears the search and reloads
            // records.
            archiveYearCombo.SelectedItem = files.FirstOrDefault(item => item.Year == previous) ?? files.FirstOrDefault();
        }

        // async void with its own catch, so a failed read only changes the hint text and leaves an
        // empty list.
        async void RefreshSource()
        {
            if (sourceList == null || moduleCombo == null) return;
            if (moduleCombo.SelectedItem is not ModuleDefinition module) return;
            // Makes sure the set exists before the list is cleared and refilled.
            if (!selectedByModule.TryGetValue(module.Key, out _)) selectedByModule[module.Key] = [];
            refreshingSource = true;
            // Clearing under the flag keeps the saved ids intact while the old rows are removed.
            sourceList.ItemsSource = null;
            refreshingSource = false;
            allSourceItems = [];
            // With no archive selected the list stays empty, and only the count is refreshed.
            if (archiveYearCombo.SelectedItem is not ArchiveItem archive) { UpdateSelectionSummary(); return; }
            try
            {
                allSourceItems = (store.Online is null ? store.ReadRecordsFromArchive(archive.Path, module.Key) : await store.Online.ReadArchiveAsync(archive.Path, module.Key))
                    .Select(record => new ImportItem(record, WorkspaceUi.Display(record) + "  •  " + record["code"]))
                    .ToList();
                FilterSource();
            }
            catch (Exception ex)
            {
                archiveHint.Text = "تعذر قراءة الأرشيف: " + ex.Message;
                UpdateSelectionSummary();
            }
        }

        void FilterSource()
        {
            if (sourceList == null) return;
            if (moduleCombo?.SelectedItem is not ModuleDefinition module) return;
            // Same lazy creation as elsewhere: a module seen for the first time gets an empty set.
            var selected = selectedByModule.TryGetValue(module.Key, out var ids) ? ids : selectedByModule[module.Key] = [];
            var query = searchBox?.Text.Trim() ?? string.Empty;
            // A blank query shows everything. Otherwise it is a case-insensitive substring match
            // on the label; for example, "ali" matches a label that contains "Ali".
            var items = string.IsNullOrWhiteSpace(query)
                ? allSourceItems
                : allSourceItems.Where(item => item.Label.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            refreshingSource = true;
            sourceList.ItemsSource = items;
            // Selections are re-applied only for visible rows whose id is saved. Ids of hidden
            // rows stay in the set and reappear once the filter no longer hides them.
            foreach (var item in items.Where(item => selected.Contains(item.Record.Id)))
                sourceList.SelectedItems.Add(item);
            refreshingSource = false;
            UpdateSelectionSummary();
        }

        // Attached before the first RefreshArchives call, so the initial selection already loads
        // records. Clearing the search first means the new archive's list opens unfiltered.
        archiveYearCombo.SelectionChanged += (_, _) => { if (searchBox != null) searchBox.Text = string.Empty; RefreshSource(); };
        // Started without awaiting; any later errors in the refresh are not observed here.
        _ = RefreshArchives();
        Grid.SetRow(root, 0);
        return root;
    }

    /// <summary>
    /// Tries the academicYear setting, then financialYear, then the current calendar year in
    /// invariant digits, such as 2025.
    /// </summary>
    private static string CurrentYear(DataStore store) =>
        store.Data.Settings.GetValueOrDefault("academicYear", store.Data.Settings.GetValueOrDefault("financialYear", DateTime.Today.Year.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Parses only the text before the first slash: 2025/2026 gives 2026/2027, and a bare 2025
    /// gives the same result. Text that does not parse, including an empty string, yields an empty
    /// suggestion.
    /// </summary>
    private static string NextYear(string value)
    {
        var first = value.Split('/').FirstOrDefault();
        return int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out int year) ? $"{year + 1}/{year + 2}" : string.Empty;
    }

    /// <summary>
    /// Reads the year from the file name without extension. 2025_2026_x becomes 2025/2026 because
    /// the two numbers are consecutive. archive_x becomes archive, since the first part is used
    /// when the pair does not match. A name made only of underscores returns the name itself.
    /// Online, the server's year id goes through the same rule.
    /// </summary>
    private static string ArchiveYear(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var parts = stem.Split('_', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && int.TryParse(parts[0], out int start) && int.TryParse(parts[1], out int end) && end == start + 1
            ? $"{start}/{end}"
            : parts.FirstOrDefault() ?? stem;
    }

    /// <summary>
    /// Path is what the store is given to read or import; Year drives grouping, ordering and
    /// reselection; Label is the file name shown in the combo.
    /// </summary>
    private sealed record ArchiveItem(string Path, string Year, string Label);
    /// <summary>
    /// Pairs a record with its list text; selection is tracked by Record.Id, not by the item
    /// instance.
    /// </summary>
    private sealed record ImportItem(DataRecord Record, string Label);
}
