using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace BraveVio;

/// <summary>
/// The form of one record: an editor per field of the module (or per value of the record when no
/// module is given). The values are written into the record itself, and only when the user saves;
/// cancelling leaves it as it was.
/// </summary>
internal sealed class RecordDialog : Window
{
    internal DataRecord Record { get; }

    internal RecordDialog(Window owner, ModuleDefinition? module, DataRecord record, bool isNew = false, DataStore? store = null)
    {
        Record = record;
        Owner = owner; Icon = owner.Icon; Width = 620; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft; Background = System.Windows.Media.Brushes.White;
        Title = (isNew ? "إضافة: " : "تعديل: ") + (module?.TitleAr ?? WorkspaceUi.Display(record));
        var fields = module?.Fields ?? record.Values.Keys.Select(key => new FieldDefinition(key, key)).ToArray();
        var root = new Grid { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
        root.Children.Add(WorkspaceUi.Label(Title, 20, FontWeights.SemiBold, WorkspaceUi.BrushOf(module?.Color ?? "#FF006667")));
        var form = new StackPanel();
        var readers = new List<(FieldDefinition Field, Func<string?> Read)>();
        foreach (var field in fields)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(WorkspaceUi.Label(field.Label, 13, FontWeights.SemiBold));
            var (editor, read) = Editor(field, record[field.Key]);
            Grid.SetColumn(editor, 1);
            row.Children.Add(editor);
            form.Children.Add(row);
            readers.Add((field, read));
        }
        var scroller = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroller, 1);
        root.Children.Add(scroller);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(WorkspaceUi.ActionButton("✓ حفظ", module?.Color ?? "#FF006667", (_, _) =>
        {
            var values = new List<(string Key, string Value)>();
            foreach (var (field, read) in readers)
            {
                // A number field that does not parse stops the save before anything is written. The
                // warning is shown at once (not deferred to the end of the command) so the form can
                // be corrected.
                var value = read();
                if (value is null) { MessageBox.Show(this, "القيمة الرقمية غير صحيحة: " + field.Label, Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                values.Add((field.Key, value));
            }
            foreach (var (key, value) in values) record[key] = value;
            DialogResult = true;
        }, 130));
        var cancel = WorkspaceUi.ActionButton("إلغاء", "#FF777C82", (_, _) => DialogResult = false, 110);
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);
        Content = root;
    }

    /// <summary>
    /// The editor of one field kind and its reader. Dates are written yyyy-MM-dd, booleans "نعم" or
    /// "لا" (read back from "نعم", "true" or "1"); a number reads as null when it does not parse, and
    /// an empty number stays empty.
    /// </summary>
    private static (FrameworkElement Editor, Func<string?> Read) Editor(FieldDefinition field, string value)
    {
        switch (field.Kind)
        {
            case "date":
                var date = new DatePicker { Height = 36, SelectedDate = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null };
                return (date, () => date.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);
            case "bool":
                var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Content = "نعم", IsChecked = value.Equals("نعم", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" };
                return (check, () => check.IsChecked == true ? "نعم" : "لا");
            case "password":
                var secret = new PasswordBox { Height = 36, Password = value, VerticalContentAlignment = VerticalAlignment.Center };
                // A new password is kept as its hash; an unchanged or empty one stays as it is.
                return (secret, () => secret.Password.Length == 0 || secret.Password == value ? secret.Password : AndroidClient.MobilePassword.Hash(secret.Password));
            case "number":
                var number = new TextBox { Height = 36, Text = value, VerticalContentAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
                return (number, () =>
                {
                    var text = number.Text.Trim().Replace(',', '.');
                    return text.Length == 0 || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out _) ? text : null;
                });
            default:
                var multiline = field.Kind == "multiline";
                var box = new TextBox
                {
                    Height = multiline ? 80 : 36,
                    Text = value,
                    AcceptsReturn = multiline,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
                    FlowDirection = field.Kind == "phone" ? FlowDirection.LeftToRight : FlowDirection.RightToLeft
                };
                return (box, () => box.Text.Trim());
        }
    }
}
