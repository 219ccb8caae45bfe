/*
 * Builds a right-to-left dialog that edits one cashbox DataRecord in place. The constructor copies
 * the record's fields into controls. Custodian choices come from users, teachers and employees in
 * the store, receive sources from incoming categories (or a fixed fallback list), and transfer
 * targets from every other cashbox. Save validates the name and custodian, then writes every
 * control back into the same record as strings, with multi-selections stored as comma-joined
 * codes, and sets DialogResult to true. The window itself never writes to the store, and Cancel
 * leaves the record untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraveVio;

internal sealed class CashboxEditorWindow : Window
{
    /// <summary>
    /// Fallback receive-source options, used only when the store yields no usable incoming
    /// category; the first item of each pair is the code that receiveSources stores.
    /// </summary>
    private static readonly (string Code, string Name)[] DefaultSourceOptions =
    [
        ("student-payments", "مدفوعات التلاميذ"),
        ("registrations", "التسجيلات"),
        ("external", "مدفوعات خارجية")
    ];
    private readonly DataStore _store;
    private readonly DataRecord _record;
    private readonly ComboBox _custodian;
    private readonly TextBox _name;
    private readonly ComboBox _function;
    private readonly ComboBox _status;
    private readonly CheckBox _spending;
    private readonly TextBox _note;
    /// <summary>
    /// Keyed by option code, ignoring case, so Save can join the codes of checked boxes; if two
    /// options share a code, only the later checkbox is registered and read on save.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _sourceChecks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CheckBox> _targetChecks = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyList<CustodianChoice> _custodianChoices;
    private readonly IReadOnlyList<(string Code, string Name)> _sourceOptions;

    internal CashboxEditorWindow(Window owner, DataStore store, DataRecord record, bool isNew, string color)
    {
        Owner = owner;
        _store = store;
        _record = record;
        Title = isNew ? "إضافة صندوق" : "تعديل بيانات الصندوق";
        Width = 940;
        Height = 760;
        MinWidth = 760;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        FlowDirection = System.Windows.FlowDirection.RightToLeft;
        Background = Brushes.White;
        Icon = owner.Icon;
        // Both lists must exist before the controls below are built, because the custodian combo
        // and the source checklist read them.
        _custodianChoices = BuildCustodianChoices(store);
        _sourceOptions = BuildSourceOptions(store);

        _name = new TextBox { Text = record["name"], MinHeight = 36 };
        // The initial selection matches either custodianRef or custodian, ignoring case; when
        // neither matches, nothing is selected and Save refuses until a custodian is chosen.
        _custodian = new ComboBox
        {
            ItemsSource = _custodianChoices,
            DisplayMemberPath = "Display",
            IsEditable = false,
            MinHeight = 36,
            SelectedItem = _custodianChoices.FirstOrDefault(choice =>
                choice.Value.Equals(record["custodianRef"], StringComparison.OrdinalIgnoreCase) ||
                choice.Value.Equals(record["custodian"], StringComparison.OrdinalIgnoreCase))
        };
        // A stored function that is not one of these strings leaves the combo unselected, and Save
        // then writes an empty string for it.
        _function = new ComboBox { ItemsSource = new[] { "مدفوعات التلاميذ", "التسجيلات", "مدفوعات خارجية", "تحصيل وصرف", "صندوق رئيسي" }, IsEditable = false, MinHeight = 36, SelectedItem = string.IsNullOrWhiteSpace(record["function"]) ? "مدفوعات التلاميذ" : record["function"] };
        _status = new ComboBox { ItemsSource = new[] { "نشط", "معطل" }, IsEditable = false, MinHeight = 36, SelectedItem = string.IsNullOrWhiteSpace(record["status"]) ? "نشط" : record["status"] };
        // IsYes treats only the "نعم" value or "true", in any case, as checked.
        _spending = new CheckBox { Content = "السماح بالصرف من هذا الصندوق", IsChecked = IsYes(record["spendingAllowed"]), Margin = new Thickness(4, 24, 4, 4), FontSize = 14 };
        _note = new TextBox { Text = record["note"], AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 82, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var root = new Grid { FlowDirection = System.Windows.FlowDirection.RightToLeft };
        // Three rows: a fixed-height header, a stretching scrollable form, and a fixed action bar;
        // the header lands in row 0 by default.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(76) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(70) });
        root.Children.Add(Header(color, isNew));

        var form = new WrapPanel { Margin = new Thickness(18), FlowDirection = System.Windows.FlowDirection.RightToLeft };
        form.Children.Add(Field("اسم الصندوق", _name, 410));
        form.Children.Add(Field("أمين الصندوق (موظف/أستاذ/حساب مدير)", _custodian, 410));
        form.Children.Add(Field("وظيفة الصندوق", _function, 410));
        form.Children.Add(Field("الحالة", _status, 190));
        form.Children.Add(Field("السماح بالصرف", _spending, 190));
        form.Children.Add(CheckList("مصادر استقبال الأموال — حدد ما يسمح به المدير العام", _sourceOptions, _sourceChecks, ParseTokens(record["receiveSources"]), 410));
        // Lists every cashbox except this one (matched by Id), sorted by name; a box with a blank
        // name is shown by its code.
        var targets = _store.GetRecords("cashboxes").Where(box => box.Id != record.Id).OrderBy(box => box["name"]).Select(box => (box["code"], string.IsNullOrWhiteSpace(box["name"]) ? box["code"] : box["name"])).ToArray();
        // Codes saved in the record that match no current option get no checkbox, so Save does not
        // write them back.
        form.Children.Add(CheckList("الصناديق المسموح بالتحويل إليها", targets, _targetChecks, ParseTokens(record["transferTargets"]), 410));
        form.Children.Add(Field("ملاحظات الصندوق", _note, 830));

        var scroll = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(18, 10, 18, 10) };
        actions.Children.Add(WorkspaceUi.ActionButton("حفظ الصندوق ✓", color, (_, _) => Save(), 165));
        // Setting DialogResult closes a dialog opened with ShowDialog; the record keeps its
        // original values.
        actions.Children.Add(WorkspaceUi.ActionButton("إلغاء", "#FF777C82", (_, _) => DialogResult = false, 110));
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);
        Content = root;
    }

    private Border Header(string color, bool isNew)
    {
        var border = new Border { Background = WorkspaceUi.BrushOf(color), Padding = new Thickness(22, 10, 22, 10) };
        var title = new StackPanel();
        title.Children.Add(WorkspaceUi.Label(isNew ? "إضافة صندوق جديد" : "تعديل بيانات الصندوق", 22, FontWeights.SemiBold, Brushes.White));
        title.Children.Add(WorkspaceUi.Label("تحديد الأمين، وظيفة الصندوق، مصادر الاستقبال ووجهات التحويل", 12, null, Brushes.White));
        border.Child = title;
        return border;
    }

    private static StackPanel Field(string label, FrameworkElement input, double width)
    {
        var panel = new StackPanel { Width = width, Margin = new Thickness(7, 0, 7, 13) };
        panel.Children.Add(WorkspaceUi.Label(label, 13, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF3B4B52")));
        panel.Children.Add(input);
        return panel;
    }

    /// <summary>
    /// Builds a titled card with one checkbox per option, pre-checked when the option's code is in
    /// the selected set. Each checkbox is also registered in destination so Save can read it later.
    /// </summary>
    private static Border CheckList(string title, IReadOnlyList<(string Code, string Name)> options, Dictionary<string, CheckBox> destination, HashSet<string> selected, double width)
    {
        var body = new StackPanel { Width = width };
        body.Children.Add(WorkspaceUi.Label(title, 13, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF3B4B52")));
        var panel = new WrapPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };
        foreach (var option in options)
        {
            var check = new CheckBox { Content = option.Name, IsChecked = selected.Contains(option.Code), Margin = new Thickness(8, 6, 8, 6), FontSize = 13 };
            destination[option.Code] = check;
            panel.Children.Add(check);
        }
        body.Children.Add(panel);
        return WorkspaceUi.Card(body, new Thickness(7, 0, 7, 13), WorkspaceUi.BrushOf("#FFF8FAFB"));
    }

    /// <summary>
    /// Both validations run before any field is written, so a failed check returns with the record
    /// unchanged.
    /// </summary>
    private void Save()
    {
        var selectedCustodian = _custodian.SelectedItem as CustodianChoice;
        if (string.IsNullOrWhiteSpace(_name.Text)) { Warn("اسم الصندوق إلزامي."); return; }
        if (selectedCustodian is null) { Warn("اختر أمين الصندوق من الموظفين أو الأساتذة أو حسابات المستخدمين."); return; }
        _record["name"] = _name.Text.Trim();
        _record["custodianRef"] = selectedCustodian.Value;
        _record["custodianType"] = selectedCustodian.Kind;
        _record["custodian"] = selectedCustodian.Value;
        // custodianUser is filled only for account choices; teacher and employee choices clear it.
        _record["custodianUser"] = selectedCustodian.Kind == "حساب" ? selectedCustodian.Value : string.Empty;
        _record["custodianName"] = selectedCustodian.Display;
        _record["function"] = _function.SelectedItem?.ToString() ?? string.Empty;
        _record["status"] = _status.SelectedItem?.ToString() ?? "نشط";
        _record["spendingAllowed"] = _spending.IsChecked == true ? "نعم" : "لا";
        // Stores the checked codes as one comma-joined string with no spaces, for example
        // "registrations,external".
        _record["receiveSources"] = string.Join(',', _sourceChecks.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key));
        _record["transferTargets"] = string.Join(',', _targetChecks.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key));
        _record["note"] = _note.Text.Trim();
        DialogResult = true;
    }

    /// <summary>
    /// The built-in admin account comes first, then users whose active field is not "لا", then
    /// teachers and employees. Teacher and employee values are "teacher:" or "employee:" followed
    /// by the record Id. Grouping by Value ignoring case keeps the first choice in each group, so a
    /// user named "admin" gives way to the built-in entry.
    /// </summary>
    private static IReadOnlyList<CustodianChoice> BuildCustodianChoices(DataStore store)
    {
        var choices = new List<CustodianChoice>
        {
            new("admin", "المدير العام — الحساب الأصلي", "حساب")
        };
        choices.AddRange(store.GetRecords("users")
            .Where(user => !user["active"].Equals("لا", StringComparison.OrdinalIgnoreCase))
            .Select(user => new CustodianChoice(user["username"], $"{WorkspaceUi.Display(user)} — حساب {user["username"]}", "حساب")));
        choices.AddRange(store.GetRecords("teachers").Select(teacher => new CustodianChoice($"teacher:{teacher.Id}", $"{WorkspaceUi.Display(teacher)} — أستاذ", "أستاذ")));
        choices.AddRange(store.GetRecords("employees").Select(employee => new CustodianChoice($"employee:{employee.Id}", $"{WorkspaceUi.Display(employee)} — موظف", "موظف")));
        return choices.GroupBy(choice => choice.Value, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Keeps categories whose direction is "دخول", whose status is not "معطل", and whose code and
    /// name are both non-blank. If the store has only disabled incoming categories, for example,
    /// the three defaults are returned instead.
    /// </summary>
    private static IReadOnlyList<(string Code, string Name)> BuildSourceOptions(DataStore store)
    {
        var fromCategories = store.GetRecords("cashbox-categories")
            .Where(item => item["direction"].Equals("دخول", StringComparison.OrdinalIgnoreCase) && !item["status"].Equals("معطل", StringComparison.OrdinalIgnoreCase))
            .Select(item => (item["code"], item["name"]))
            .Where(item => !string.IsNullOrWhiteSpace(item.Item1) && !string.IsNullOrWhiteSpace(item.Item2))
            .ToList();
        return fromCategories.Count > 0 ? fromCategories : DefaultSourceOptions;
    }

    /// <summary>
    /// Value is what the record stores as the custodian reference. Display becomes custodianName,
    /// and Kind becomes custodianType.
    /// </summary>
    private sealed record CustodianChoice(string Value, string Display, string Kind);

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trimming parts and dropping blanks, so "a;
    /// b,,\nc" becomes {a, b, c}; lookups ignore case.
    /// </summary>
    private static HashSet<string> ParseTokens(string value) =>
        new(value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

    private static bool IsYes(string value) => value.Equals("نعم", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Shows a right-aligned, right-to-left warning owned by this dialog; callers return right
    /// after it, so the dialog stays open for correction.
    /// </summary>
    private void Warn(string message) => OnlineMessageBox.Show(this, message, "بيانات الصندوق", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
}
