/*
 * Shows a modal picker that lists group and record pairs in a two-column grid and returns the
 * record the user picks. The rows are built once from the source. A search box filters the grid's
 * default collection view on the display text; the view refreshes when Enter is pressed or, in
 * delayed search mode, half a second after typing stops. Choosing a row by button or double-click
 * stores it in SelectedRecord and sets DialogResult to true, which closes the dialog.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
namespace BraveVio;
internal sealed class ChooseRecordWindow : Window
{
    /// <summary>
    /// Set only when a row is chosen, so read it only after ShowDialog returned true.
    /// </summary>
    internal DataRecord SelectedRecord { get; private set; } = null!;
    internal ChooseRecordWindow(Window owner,string title,IEnumerable<(string Group,DataRecord Record)> source)
    {
        Owner=owner;Title=title;Width=620;Height=560;WindowStartupLocation=WindowStartupLocation.CenterOwner;FlowDirection=FlowDirection.RightToLeft;Background=System.Windows.Media.Brushes.White;Icon=owner.Icon;
        var root=new Grid{Margin=new Thickness(18)};root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(50)});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(55)});
        var search=new TextBox{ToolTip="بحث",Margin=new Thickness(0,0,0,10)};root.Children.Add(search);
        ObservableCollection<ChoiceRow> rows=new(source.Select(item=>new ChoiceRow(item.Group,WorkspaceUi.Display(item.Record),item.Record)));
        var list=new DataGrid{AutoGenerateColumns=false,ItemsSource=rows,IsReadOnly=true};
        list.Columns.Add(new DataGridTextColumn{Header="النوع",Binding=new Binding(nameof(ChoiceRow.Group)),Width=160});list.Columns.Add(new DataGridTextColumn{Header="السجل",Binding=new Binding(nameof(ChoiceRow.Display)),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        // Matches only the display text, not the group, ignoring case under the current culture; a
        // blank search shows all rows. The filter runs again only when Refresh is called, not on
        // each keystroke.
        var view=CollectionViewSource.GetDefaultView(rows);view.Filter=item=>item is ChoiceRow row&&(string.IsNullOrWhiteSpace(search.Text)||row.Display.Contains(search.Text,StringComparison.CurrentCultureIgnoreCase));list.ItemsSource=view;
        var searchDelay=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)};searchDelay.Tick+=(_,_)=>{searchDelay.Stop();view.Refresh();};
        // Restarting the timer on each change makes the refresh fire once, 500 ms after the last
        // keystroke; in any other mode only Enter refreshes.
        search.TextChanged+=(_,_)=>{if(LocalSettings.Get("smartSearchMode","")=="تأخير 0.5 ثانية"){searchDelay.Stop();searchDelay.Start();}};
        search.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){view.Refresh();}};Grid.SetRow(list,1);root.Children.Add(list);
        // With no row selected the click returns early and the dialog stays open.
        var choose=WorkspaceUi.ActionButton("اختيار","#FF007D7E",(_,_)=>{if(list.SelectedItem is not ChoiceRow row)return;SelectedRecord=row.Record;DialogResult=true;},140);
        choose.HorizontalAlignment=HorizontalAlignment.Left;Grid.SetRow(choose,2);root.Children.Add(choose);
        // Double-click raises the button's click event, so both paths share the same selection
        // check.
        list.MouseDoubleClick+=(_,_)=>choose.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Content=root;
    }
    private sealed record ChoiceRow(string Group,string Display,DataRecord Record);
}
