// Stand-in, not the real thing: the part of the Android system that runs the client here. It starts
// MainActivity on the stand-in device, delivers its lifecycle calls, prints what is on screen and
// takes the user's touches and typing, one line at a time:
//   tap <text>          touch the button, check box or field whose text is <text>
//   type <n> <text>     type <text> into field <n> (replacing what it holds)
//   pick <n> <item>     choose <item> (its text or its 1-based number) in list <n>
//   back                the back key
//   file <path>         the file picker or save dialog the app opened returns this file
using System.Text;
using Android.App;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using BraveVio.AndroidClient;

namespace AndroidHost;

public sealed class HostSession
{
    private readonly List<View> _inputs = new();
    public MainActivity Activity { get; private set; } = null!;
    public string DataRoot { get; }

    public HostSession(string dataRoot)
    {
        DataRoot = dataRoot;
        Directory.CreateDirectory(dataRoot);
    }

    /// <summary>Launches the app: a new MainActivity, created and resumed.</summary>
    public void Start()
    {
        Device.DataRoot = DataRoot;
        Device.Reset();
        Activity = new MainActivity();
        Device.Run(() => { Activity.PerformCreate(null); Activity.PerformResume(); });
    }

    /// <summary>The user leaves the app and the system destroys it.</summary>
    public void Stop()
    {
        Device.Run(() => { if (Activity.IsResumed) Activity.PerformPause(); Activity.PerformDestroy(); });
    }

    public void Restart() { Stop(); Start(); }

    /// <summary>Carries out one line of input; returns a message for the user when the line was not understood.</summary>
    public string? Execute(string line)
    {
        Render();
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "tap":
                var view = FindTappable(rest);
                if (view is null) return "لا يوجد على الشاشة ما يُلمس بهذا النص: " + rest;
                Device.Run(() => view.PerformClick());
                return null;
            case "type":
                if (Numbered(rest, out var field, out var text) is not EditText edit) return "لا يوجد حقل بهذا الرقم.";
                Device.Run(() => edit.Text = text);
                return null;
            case "pick":
                if (Numbered(rest, out _, out var item) is not Spinner spinner) return "لا توجد قائمة بهذا الرقم.";
                var items = spinner.Items.ToList();
                var index = items.FindIndex(value => value == item);
                if (index < 0) index = items.FindIndex(value => value.Contains(item, StringComparison.OrdinalIgnoreCase));
                if (index < 0 && int.TryParse(item, out var number) && number >= 1 && number <= items.Count) index = number - 1;
                if (index < 0) return "لا يوجد عنصر بهذا النص في القائمة.";
                Device.Run(() => spinner.SetSelection(index));
                return null;
            case "back":
                Device.Run(Back);
                return null;
            case "file":
                // The other app the client asked for (a file picker, a save dialog) answers with this file.
                var asked = Device.StartedActivities.LastOrDefault(started => started.RequestCode is not null);
                if (asked.Intent is null || rest.Length == 0) return "لا يوجد تطبيق آخر ينتظر ملفًا.";
                Device.StartedActivities.Remove(asked);
                var answer = new Android.Content.Intent { Data = Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(rest))) };
                Device.Run(() => Activity.DispatchActivityResult(asked.RequestCode!.Value, Result.Ok, answer));
                return null;
            default:
                return "الأوامر: tap <نص> | type <رقم> <نص> | pick <رقم> <عنصر> | back | file <مسار>";
        }
    }

    private void Back()
    {
        if (Device.Dialogs.Count > 0) { Device.Dialogs[^1].Cancel(); return; }
        var pending = Device.StartedActivities.LastOrDefault(started => started.RequestCode is not null);
        if (pending.Intent is not null)
        {
            Device.StartedActivities.Remove(pending);
            Activity.DispatchActivityResult(pending.RequestCode!.Value, Result.Canceled, null);
            return;
        }
        Activity.OnBackPressed();
    }

    private View? Numbered(string text, out int number, out string rest)
    {
        var parts = text.Split(' ', 2);
        rest = parts.Length > 1 ? parts[1] : "";
        if (!int.TryParse(parts[0], out number) || number < 1 || number > _inputs.Count) return null;
        return _inputs[number - 1];
    }

    private View? FindTappable(string text)
    {
        var candidates = new List<(string Text, View View)>();
        void Collect(View? view)
        {
            if (view is null || view.Visibility != ViewStates.Visible) return;
            if (view is TextView label && (view is Button || view.HasClickHandlers)) candidates.Add((Flat(label.Text), view));
            if (view is ViewGroup group) foreach (var child in group.Children) Collect(child);
        }
        if (Device.Dialogs.Count > 0)
        {
            var dialog = Device.Dialogs[^1];
            Collect(dialog.ContentView);
            foreach (var (label, click) in dialog.Buttons) candidates.Add((label, new DialogButton(click)));
        }
        else Collect(Activity.Window!.DecorView);
        return candidates.FirstOrDefault(c => c.Text == text).View
            ?? candidates.FirstOrDefault(c => c.Text.Contains(text, StringComparison.OrdinalIgnoreCase)).View;
    }

    /// <summary>A dialog's button, touched like a view.</summary>
    private sealed class DialogButton(Action click) : View(null)
    {
        public override bool PerformClick() { click(); return true; }
    }

    private static string Flat(string? text) => (text ?? "").Replace('\n', ' ').Trim();

    /// <summary>What is on screen: the activity's page, then any dialogs, toasts, documents sent to print and other apps asked for.</summary>
    public string Render()
    {
        _inputs.Clear();
        var output = new StringBuilder();
        RenderView(Activity.Window!.DecorView, output, 0);
        foreach (var dialog in Device.Dialogs)
        {
            output.AppendLine("┌─ " + dialog.Title);
            if (!string.IsNullOrEmpty(dialog.Message)) foreach (var line in dialog.Message.Split('\n')) output.AppendLine("│ " + line);
            if (dialog.ContentView is not null) { var inner = new StringBuilder(); RenderView(dialog.ContentView, inner, 0); foreach (var line in inner.ToString().TrimEnd().Split('\n')) output.AppendLine("│ " + line); }
            output.AppendLine("└─ " + string.Join("  ", dialog.Buttons.Select(button => "[" + button.Text + "]")));
        }
        foreach (var toast in Device.Toasts) output.AppendLine("(تنبيه) " + toast);
        Device.Toasts.Clear();
        foreach (var (name, html) in Device.PrintJobs) output.AppendLine($"(طباعة) {name} • {html.Length} حرفًا من HTML");
        Device.PrintJobs.Clear();
        foreach (var (intent, code) in Device.StartedActivities) output.AppendLine($"(تطبيق آخر) {intent.Action} {intent.GetStringExtra(Android.Content.Intent.ExtraTitle)}{(code is null ? "" : " — back للعودة")}");
        Device.StartedActivities.RemoveAll(started => started.RequestCode is null);
        return output.ToString();
    }

    /// <summary>One line per view, top to bottom; a row of plain views (header, dashboard cards) shares a line.</summary>
    private void RenderView(View? view, StringBuilder output, int depth)
    {
        if (view is null || view.Visibility != ViewStates.Visible) return;
        if (view is LinearLayout { Orientation: Orientation.Horizontal } row && row.Children.All(child => child is not ViewGroup))
        {
            var cells = row.Children.Where(child => child.Visibility == ViewStates.Visible).Select(Cell).Where(cell => cell.Length > 0).ToList();
            if (cells.Count > 0) output.AppendLine(string.Join("  ", cells));
        }
        else if (view is ViewGroup group and not Spinner) foreach (var child in group.Children) RenderView(child, output, depth + 1);
        else if (Cell(view) is { Length: > 0 } cell) output.AppendLine(cell);
    }

    private string Cell(View view)
    {
        switch (view)
        {
            case CompoundButton box: return (box.Checked ? "[x] " : "[ ] ") + Flat(box.Text);
            case Button button: return "[" + Flat(button.Text) + "]" + (button.Enabled ? "" : "(معطل)");
            case EditText edit:
                _inputs.Add(edit);
                var value = (edit.InputType & Android.Text.InputTypes.TextVariationPassword) != 0 && (edit.InputType & Android.Text.InputTypes.ClassText) != 0 ? new string('*', (edit.Text ?? "").Length) : edit.Text;
                return $"<{_inputs.Count}> {Flat(value)}_" + (edit.HasClickHandlers ? " (tap للاختيار)" : "");
            case TextView label: return Flat(label.Text);
            case Spinner spinner:
                _inputs.Add(spinner);
                var items = spinner.Items.ToList();
                return $"<{_inputs.Count}> ▾ {(spinner.SelectedItemPosition >= 0 ? items[spinner.SelectedItemPosition] : "")}   ({string.Join(" | ", items.Select((item, index) => $"{index + 1}:{Flat(item)}"))})";
            case ImageView image: return image.Bitmap is { } bitmap ? $"[صورة {bitmap.Width}×{bitmap.Height}]" : "";
            default: return "";
        }
    }
}
