/*
 * Edits which users may view, deposit, spend and transfer for one cashbox, starting from that
 * cashbox's four user-list fields. Each supplied user becomes a PermissionRow whose four flags are
 * true when its username is in the matching list. The grid's checkbox columns bind two-way to
 * those flags. Saving commits pending edits and sets DialogResult true; cancelling sets it false;
 * Serialize then turns a chosen flag back into a username list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using DataGridLength = System.Windows.Controls.DataGridLength;

namespace BraveVio;

internal sealed class CashboxPermissionsWindow : Window
{
    internal CashboxPermissionsWindow(Window owner, DataRecord cashbox, IReadOnlyList<DataRecord> users)
    {
        Owner = owner;
        Title = "صلاحيات الصندوق — " + cashbox["name"];
        Width = 820;
        Height = 590;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        Background = System.Windows.Media.Brushes.White;
        Icon = owner.Icon;

        // Each field becomes a case-insensitive set, so the membership checks below match a
        // username regardless of letter case.
        HashSet<string> view = Users(cashbox["viewUsers"]);
        HashSet<string> deposit = Users(cashbox["depositUsers"]);
        HashSet<string> spend = Users(cashbox["spendUsers"]);
        HashSet<string> transfer = Users(cashbox["transferUsers"]);
        // Rows keep the order of users. A username listed in a field but absent from users gets no
        // row, so Serialize will not write it back.
        Rows = users.Select(user => new PermissionRow
        {
            Username = user["username"],
            DisplayName = user["displayName"] + "  (" + user["username"] + ")",
            View = view.Contains(user["username"]),
            Deposit = deposit.Contains(user["username"]),
            Spend = spend.Contains(user["username"]),
            Transfer = transfer.Contains(user["username"])
        }).ToList();

        Grid root = new() { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });

        StackPanel header = new();
        header.Children.Add(WorkspaceUi.Label("صلاحيات: " + cashbox["name"], 22, FontWeights.SemiBold));
        header.Children.Add(WorkspaceUi.Label("الصلاحية العامة للمستخدم مطلوبة أيضاً؛ هذا الجدول يحدد الصندوق الذي تطبق عليه الصلاحية.", 13, foreground: WorkspaceUi.BrushOf("#FF65727A")));
        root.Children.Add(header);

        DataGrid grid = new()
        {
            ItemsSource = Rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            IsReadOnly = false
        };
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "المستخدم",
            Binding = new Binding(nameof(PermissionRow.DisplayName)),
            IsReadOnly = true,
            Width = new DataGridLength(2, DataGridLengthUnitType.Star)
        });

        // Each tuple pairs a header with a PermissionRow property name. The PropertyChanged
        // trigger pushes a checkbox change to the row as soon as the cell value changes.
        foreach ((string title, string property) in new[]
        {
            ("عرض", nameof(PermissionRow.View)),
            ("إيداع", nameof(PermissionRow.Deposit)),
            ("صرف", nameof(PermissionRow.Spend)),
            ("تحويل", nameof(PermissionRow.Transfer))
        })
        {
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = title,
                Binding = new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        }

        Grid.SetRow(grid, 1);
        root.Children.Add(grid);

        StackPanel actions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        actions.Children.Add(WorkspaceUi.ActionButton("حفظ الصلاحيات", "#FF7652A7", (_, _) =>
        {
            // DataGridCheckBoxColumn updates the bound row when the editor commit is
            // processed. Forcing two consecutive commits makes the save button deterministic.
            grid.CommitEdit();
            grid.CommitEdit();
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }, 165));
        actions.Children.Add(WorkspaceUi.ActionButton("إلغاء", "#FF777C82", (_, _) => DialogResult = false, 110));
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);

        Content = root;
    }

    /// <summary>
    /// Rows is the same list the grid edits, so after a save its flags hold the user's choices.
    /// </summary>
    internal List<PermissionRow> Rows { get; }
    /// <summary>
    /// For example, rows ali (Spend true) and sara (Spend false) with row =&gt; row.Spend give
    /// "ali", and no match gives an empty string. Only commas separate the output, whatever
    /// separators the input used.
    /// </summary>
    internal string Serialize(Func<PermissionRow, bool> selector) => String.Join(',', Rows.Where(selector).Select(row => row.Username));

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims each piece and drops empty pieces: "
    /// ali; Sara,\n" yields {ali, Sara}, and "SARA" then counts as present.
    /// </summary>
    private static HashSet<string> Users(string value) => new(value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One grid row. Username stays separate from DisplayName, so serialisation uses the bare
    /// username.
    /// </summary>
    internal sealed class PermissionRow
    {
        internal required string Username { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public bool View { get; set; }
        public bool Deposit { get; set; }
        public bool Spend { get; set; }
        public bool Transfer { get; set; }
    }
}
