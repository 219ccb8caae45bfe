using Android.Widget;

namespace BraveVio.AndroidClient;

/// <summary>
/// Members that the screens call and that had no body anywhere, written from their callers. Where a
/// body existed under another name (the decompiled closures of MainActivity.Closures.cs), these only point
/// the call at it.
/// </summary>
public partial class MainActivity
{
    /// <summary>The group's "توليد حصة"/"توليد تاريخ" actions: its session form, with every room to choose from.</summary>
    private void ShowGenerateSessions(string module, DataRecord group) =>
        Screen("توليد الحصص • " + Display(group), () => GroupSessionForm(group, Rows("rooms"), module), true);

    /// <summary>The other half of the closure SessionFormContext (MainActivity.Closures.cs): the group whose session form is open.</summary>
    private sealed partial class SessionFormContext
    {
        public MainActivity activity = null!;
        public DataRecord group = null!;
        public string moduleKey = "";
        public List<DataRecord> rooms = [];
        public Action? cachedShowGroup;
    }

    private SessionFormContext SessionFormOwner(DataRecord group, List<DataRecord> rooms, string moduleKey) => new() { activity = this, group = group, moduleKey = moduleKey, rooms = rooms };
    private SessionFormFields SessionFormInputs(DataRecord group, List<DataRecord> rooms, string moduleKey, EditText date, EditText time, Spinner room) =>
        new() { date = date, time = time, room = room, owner = SessionFormOwner(group, rooms, moduleKey) };
    private bool IsGroupRoom(DataRecord group, DataRecord room) => SessionFormOwner(group, [], "").MatchesGroupRoom(room);
    private void GenerateGroupSession(DataRecord group, List<DataRecord> rooms, string moduleKey, EditText date, EditText time, Spinner room) =>
        SessionFormInputs(group, rooms, moduleKey, date, time, room).GenerateSession();
    private void GenerateGroupDate(DataRecord group, List<DataRecord> rooms, string moduleKey, EditText date, EditText time, Spinner room) =>
        SessionFormInputs(group, rooms, moduleKey, date, time, room).GenerateDate();
    private void CancelGroupSessionForm(DataRecord group, List<DataRecord> rooms, string moduleKey) => SessionFormOwner(group, rooms, moduleKey).CancelForm();

    /// <summary>A line of text that the user can touch.</summary>
    internal TextView Text(string text, Action click, LinearLayout? parent = null)
    {
        var label = Text(text, parent);
        label.Click += (_, _) =>
        {
            try { click(); }
            catch (Exception exception) { Alert("لم تكتمل العملية: " + exception.Message); }
        };
        return label;
    }
}
