using System.Globalization;
#if WINDOWS
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
#endif

namespace BraveVio;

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
#if WINDOWS
    /// <summary>
    /// "#AARRGGBB", "#RRGGBB" or a colour name, as a frozen brush. A value that is no colour throws.
    /// </summary>
    internal static Brush BrushOf(string argb)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(argb)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The text colour may be given as foreground or as color; foreground wins when both are.
    /// </summary>
    internal static TextBlock Label(string text, double size = 14, FontWeight? weight = null, Brush? foreground = null, Brush? color = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        Foreground = foreground ?? color ?? BrushOf("#FF25323A"),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(2, 3, 2, 3)
    };

    internal static Border Card(UIElement child, Thickness? margin = null, Brush? background = null) => new()
    {
        Child = child,
        Margin = margin ?? new Thickness(8),
        Padding = new Thickness(14),
        Background = background ?? Brushes.White,
        BorderBrush = BrushOf("#FFE1E4E7"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6)
    };

    /// <summary>
    /// Every click runs through OnlineDesktopRuntime.Execute, so the store changes of one command
    /// reach the server as one transaction and its OK messages show after the commit.
    /// </summary>
    internal static Button ActionButton(string text, string color, RoutedEventHandler click, double width = 130)
    {
        var button = new Button
        {
            Content = text,
            Width = width,
            Height = 38,
            Margin = new Thickness(4),
            Padding = new Thickness(8, 0, 8, 0),
            Background = BrushOf(color),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        button.Click += (sender, args) => OnlineDesktopRuntime.Execute(() => click(sender, args));
        return button;
    }

    /// <summary>
    /// A module of the screen's own, for a tab or a dialog: its key is the storage key of its rows.
    /// </summary>
    internal static ModuleDefinition SubModule(string key, string title, string color, params FieldDefinition[] fields) =>
        new(key, title, title, "", "", "", color, fields);

    /// <summary>
    /// One read-only column per field, bound to the record's indexer; password fields are not shown.
    /// </summary>
    internal static DataGrid DataGridFor(ModuleDefinition module, IEnumerable<DataRecord>? rows = null)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = BrushOf("#FFE1E4E7"),
            AlternatingRowBackground = BrushOf("#FFF7F9FA"),
            Background = Brushes.White,
            BorderThickness = new Thickness(0),
            RowHeight = 32,
            FlowDirection = FlowDirection.RightToLeft,
            ItemsSource = rows
        };
        foreach (var field in module.Fields.Where(field => field.Kind != "password"))
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = field.Label,
                Binding = new Binding($"[{field.Key}]"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 90
            });
        return grid;
    }

    /// <summary>
    /// Prints the rows as a table of the module's fields under the school name, on the printer
    /// chosen in the print dialog (the report printer of the settings is offered first).
    /// </summary>
    internal static void PrintRecords(Window owner, string title, ModuleDefinition module, IEnumerable<DataRecord> rows)
    {
        var records = rows.ToList();
        // Inside a server transaction the print waits for the commit (and is dropped on a
        // rollback), so no receipt is printed for work the server refused.
        OnlineDesktopRuntime.AfterCommit(() => Print(title, module, records));
    }

    private static void Print(string title, ModuleDefinition module, IReadOnlyList<DataRecord> records)
    {
        var dialog = PrintDialogFor("reportPrinter");
        if (dialog.ShowDialog() != true) return;
        var fields = module.Fields.Where(field => field.Kind != "password").ToList();
        var document = new FlowDocument
        {
            FlowDirection = FlowDirection.RightToLeft,
            FontSize = 11,
            PagePadding = new Thickness(40),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = dialog.PrintableAreaWidth
        };
        document.Blocks.Add(new Paragraph(new Run(LocalSettings.Get("schoolName", AppIdentity.ProductName))) { FontSize = 16, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
        var heading = LocalSettings.Get("headerDisplay", "الشعار") == "العنوان" ? LocalSettings.Get("address", "") : LocalSettings.Get("slogan", "");
        if (heading.Length > 0) document.Blocks.Add(new Paragraph(new Run(heading)) { TextAlignment = TextAlignment.Center });
        document.Blocks.Add(new Paragraph(new Run($"{title} — {DateTime.Now:yyyy-MM-dd HH:mm}")) { FontSize = 13, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center });
        var table = new Table { CellSpacing = 0 };
        foreach (var _ in fields) table.Columns.Add(new TableColumn());
        var body = new TableRowGroup();
        table.RowGroups.Add(body);
        body.Rows.Add(TableLine(fields.Select(field => field.Label), true));
        foreach (var record in records) body.Rows.Add(TableLine(fields.Select(field => record[field.Key]), false));
        document.Blocks.Add(table);
        document.Blocks.Add(new Paragraph(new Run($"{records.Count} سجل    {LocalSettings.Get("reportFooterText", "")}")) { TextAlignment = TextAlignment.Left });
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);

        static TableRow TableLine(IEnumerable<string> cells, bool header)
        {
            var row = new TableRow { Background = header ? BrushOf("#FFE9ECEE") : Brushes.White };
            foreach (var text in cells)
                row.Cells.Add(new TableCell(new Paragraph(new Run(text)))
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(4, 2, 4, 2),
                    FontWeight = header ? FontWeights.Bold : FontWeights.Normal
                });
            return row;
        }
    }

    /// <summary>
    /// Writes the rows as a UTF-8 CSV file (with a byte-order mark, so spreadsheet programs read
    /// the Arabic text) to the place the user picks; the header line holds the field labels.
    /// </summary>
    internal static void ExportRecords(Window owner, string fileName, ModuleDefinition module, IEnumerable<DataRecord> rows)
    {
        var dialog = new SaveFileDialog { FileName = fileName, DefaultExt = ".csv", Filter = "CSV (*.csv)|*.csv" };
        if (dialog.ShowDialog(owner) != true) return;
        var fields = module.Fields.Where(field => field.Kind != "password").ToList();
        static string Cell(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
        var lines = new List<string> { string.Join(',', fields.Select(field => Cell(field.Label))) };
        lines.AddRange(rows.Select(record => string.Join(',', fields.Select(field => Cell(record[field.Key])))));
        File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
    }

    /// <summary>
    /// Prints a badge: the name in the badge colour, the code as a Code 128 barcode, and the code
    /// in text below it, on the printer chosen in the print dialog (the barcode printer first).
    /// Inside a server transaction the print waits for the commit.
    /// </summary>
    internal static void PrintBarcode(Window owner, string name, string code, string color) =>
        OnlineDesktopRuntime.AfterCommit(() => PrintBadge(name, code, color));

    private static void PrintBadge(string name, string code, string color)
    {
        var matrix = new ZXing.MultiFormatWriter().encode(code, ZXing.BarcodeFormat.CODE_128, 0, 1);
        const double module = 2, height = 70;
        var bars = new Canvas { Width = matrix.Width * module, Height = height, FlowDirection = FlowDirection.LeftToRight };
        for (var x = 0; x < matrix.Width; x++)
        {
            if (!matrix[x, 0]) continue;
            var bar = new System.Windows.Shapes.Rectangle { Width = module, Height = height, Fill = Brushes.Black };
            Canvas.SetLeft(bar, x * module);
            bars.Children.Add(bar);
        }
        var stack = new StackPanel { Margin = new Thickness(16) };
        var title = Label(name, 16, FontWeights.Bold, BrushOf(color));
        title.TextAlignment = TextAlignment.Center;
        stack.Children.Add(title);
        stack.Children.Add(new Border { Padding = new Thickness(12, 6, 12, 6), Child = bars, HorizontalAlignment = HorizontalAlignment.Center });
        var text = Label(code, 13);
        text.FlowDirection = FlowDirection.LeftToRight;
        text.TextAlignment = TextAlignment.Center;
        stack.Children.Add(text);
        var badge = new Border
        {
            Child = stack,
            Background = Brushes.White,
            BorderBrush = BrushOf(color),
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(6),
            FlowDirection = FlowDirection.RightToLeft
        };
        var dialog = PrintDialogFor("barcodePrinter");
        if (dialog.ShowDialog() != true) return;
        badge.Measure(new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
        badge.Arrange(new Rect(new Point(20, 20), badge.DesiredSize));
        dialog.PrintVisual(badge, "باركود " + name);
    }

    /// <summary>
    /// The printer named by the setting is selected when it is installed; otherwise the dialog
    /// starts on the default printer.
    /// </summary>
    private static PrintDialog PrintDialogFor(string printerSetting)
    {
        var dialog = new PrintDialog();
        var printer = LocalSettings.Get(printerSetting, "");
        if (printer.Length > 0)
        {
            try { dialog.PrintQueue = new System.Printing.LocalPrintServer().GetPrintQueue(printer); }
            catch { }
        }
        return dialog;
    }

    internal static DataRecord? ChooseRecord(Window owner, string title, IEnumerable<(string Group, DataRecord Record)> items)
    {
        var window = new ChooseRecordWindow(owner, title, items);
        return window.ShowDialog() == true ? window.SelectedRecord : null;
    }

    /// <summary>
    /// The content fills the first column; the actions stand as a column of buttons beside it.
    /// </summary>
    internal static Grid WithActionRail(UIElement content, params (string Label, string Color, RoutedEventHandler Handler)[] actions)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(content);
        var rail = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        foreach (var action in actions) rail.Children.Add(ActionButton(action.Label, action.Color, action.Handler, 160));
        var scroller = new ScrollViewer { Content = rail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroller, 1);
        grid.Children.Add(scroller);
        return grid;
    }
#endif
}
internal static partial class LearningStockWorkspaces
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
