/*
 * Builds a right-to-left WPF tree of checkboxes from nested permission specs, with a toolbar for
 * check all, clear all, expand, collapse and label search. Every node is kept in one flat list of
 * records that also link parent and children. Checking or unchecking a box pushes the value down
 * to its descendants and then recomputes each ancestor as checked, unchecked or indeterminate. A
 * shared guard flag stops the programmatic changes made by that propagation, by loading and by
 * bulk selection from re-entering the change handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BraveVio;

internal sealed class PermissionTreeEditor
{
    /// <summary>
    /// Filled in depth-first pre-order, because Build registers a node before building its
    /// children, so a parent always precedes its descendants.
    /// </summary>
    private readonly List<NodeState> _all = [];
    private readonly TreeView _tree = new() { FlowDirection = FlowDirection.RightToLeft };
    /// <summary>
    /// True while code sets checkboxes itself, so the Checked and Unchecked handlers return at once
    /// instead of cascading again.
    /// </summary>
    private bool _updating;

    internal PermissionTreeEditor(IReadOnlyList<PermissionSpec> specs, string color)
    {
        foreach (var spec in specs) _tree.Items.Add(Build(spec, null));
        var search = new TextBox
        {
            MinWidth = 230,
            Height = 36,
            Margin = new Thickness(5),
            ToolTip = "بحث في الصلاحيات"
        };
        search.TextChanged += (_, _) => Filter(search.Text);
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Thickness(8)
        };
        toolbar.Children.Add(WorkspaceUi.ActionButton("تحديد الكل", color, (_, _) => SetAll(true), 115));
        toolbar.Children.Add(WorkspaceUi.ActionButton("إلغاء الكل", "#FFD9534F", (_, _) => SetAll(false), 115));
        toolbar.Children.Add(WorkspaceUi.ActionButton("توسيع", "#FF4A72A8", (_, _) => Expand(true), 90));
        toolbar.Children.Add(WorkspaceUi.ActionButton("طي", "#FF777C82", (_, _) => Expand(false), 80));
        toolbar.Children.Add(search);
        var panel = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        panel.Children.Add(toolbar);
        panel.Children.Add(new ScrollViewer { Content = _tree, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        View = panel;
    }

    internal UIElement View { get; }

    /// <summary>
    /// Roots get a larger font and start expanded; children stay collapsed.
    /// </summary>
    private TreeViewItem Build(PermissionSpec spec, NodeState? parent)
    {
        var check = new CheckBox
        {
            Content = spec.Label,
            FontSize = parent == null ? 15 : 13.5,
            Margin = new Thickness(3)
        };
        var item = new TreeViewItem { Header = check, IsExpanded = parent == null };
        var state = new NodeState { Spec = spec, Check = check, Item = item, Parent = parent };
        _all.Add(state);
        parent?.Children.Add(state);
        check.Checked += (_, _) => Changed(state, true);
        check.Unchecked += (_, _) => Changed(state, false);
        foreach (var child in spec.Children) item.Items.Add(Build(child, state));
        return item;
    }

    private void Changed(NodeState state, bool value)
    {
        // Without this guard, each IsChecked assignment in SetRecursive and UpdateParents would
        // raise Checked or Unchecked and restart propagation from that node.
        if (_updating) return;
        _updating = true;
        SetRecursive(state, value);
        UpdateParents(state.Parent);
        _updating = false;
    }

    private static void SetRecursive(NodeState state, bool value)
    {
        state.Check.IsChecked = value;
        foreach (var child in state.Children) SetRecursive(child, value);
    }

    private static void UpdateParents(NodeState? state)
    {
        while (state != null)
        {
            var checkedCount = state.Children.Count(child => child.Check.IsChecked == true);
            var indeterminate = state.Children.Any(child => child.Check.IsChecked == null);
            // Example: with three children where two are checked and one is unchecked,
            // checkedCount is 2, so the parent becomes null (indeterminate); it becomes false only
            // when no child is checked or indeterminate.
            state.Check.IsChecked = checkedCount == state.Children.Count ? true :
                checkedCount == 0 && !indeterminate ? false : null;
            state = state.Parent;
        }
    }

    internal void Load(string serialized)
    {
        // Keys are one per line, trimmed, blank lines dropped, and matched case-insensitively;
        // duplicate keys collapse.
        var selected = new HashSet<string>(serialized.Split(['\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        _updating = true;
        // Clearing first makes every key missing from the text end up unchecked.
        foreach (var node in _all) node.Check.IsChecked = false;
        foreach (var storedNode in _all.Where(node => selected.Contains(node.Spec.Key)))
        {
            // A stored parent key checks its whole subtree.
            if (storedNode.Children.Count > 0) SetRecursive(storedNode, true);
            else storedNode.Check.IsChecked = true;
        }

        foreach (var storedLeaf in _all.Where(node => node.Children.Count == 0
                                                  && selected.Contains(node.Spec.Key)))
        {
            storedLeaf.Check.IsChecked = true;
        }

        // Parent states are then rebuilt from the leaves upward. Example: a stored leaf whose
        // siblings are not stored leaves its parent indeterminate, while an unstored parent whose
        // leaves are all stored becomes checked.
        foreach (var root in _all.Where(node => node.Parent == null)) UpdateFromChildren(root);
        _updating = false;
    }

    private static bool? UpdateFromChildren(NodeState state)
    {
        // A leaf reports its own state; a parent is true only if every child is true, false only
        // if every child is false, and null otherwise.
        if (state.Children.Count == 0) return state.Check.IsChecked;
        var values = state.Children.Select(UpdateFromChildren).ToArray();
        state.Check.IsChecked = values.All(value => value == true) ? true :
            values.All(value => value == false) ? false : null;
        return state.Check.IsChecked;
    }

    internal string Serialize()
    {
        // Fully checked parents are written along with leaves, while indeterminate parents are
        // left out; loading a parent key checks all of its descendants again.
        return string.Join(Environment.NewLine,
            _all.Where(node => node.Check.IsChecked == true).Select(node => node.Spec.Key));
    }

    private void SetAll(bool value)
    {
        _updating = true;
        // Ancestors need no recomputation because the whole tree receives the same value.
        foreach (var root in _all.Where(node => node.Parent == null)) SetRecursive(root, value);
        _updating = false;
    }

    private void Expand(bool value)
    {
        foreach (var node in _all.Where(node => node.Children.Count > 0)) node.Item.IsExpanded = value;
    }

    private void Filter(string text)
    {
        var filter = PermissionCatalog.Normalize(text);
        foreach (var root in _all.Where(node => node.Parent == null)) Match(root, filter);
    }

    private static bool Match(NodeState state, string filter)
    {
        var childMatch = false;
        // The compound |= does not short-circuit, so every descendant is visited and gets its
        // visibility updated even after a match has been found.
        foreach (var child in state.Children) childMatch |= Match(child, filter);
        // A blank filter matches every node, which makes the whole tree visible again.
        var own = string.IsNullOrWhiteSpace(filter)
                  || PermissionCatalog.Normalize(state.Spec.Label).Contains(filter, StringComparison.Ordinal);
        state.Item.Visibility = own || childMatch ? Visibility.Visible : Visibility.Collapsed;
        // Nodes with matching descendants are expanded so the matches show; clearing the filter
        // does not collapse them again.
        if (!string.IsNullOrWhiteSpace(filter) && childMatch) state.Item.IsExpanded = true;
        return own || childMatch;
    }

    private sealed class NodeState
    {
        internal required PermissionSpec Spec { get; init; }
        internal required CheckBox Check { get; init; }
        internal required TreeViewItem Item { get; init; }
        internal NodeState? Parent { get; init; }
        internal List<NodeState> Children { get; } = [];
    }
}
