using System.Globalization;

namespace BraveVio.AndroidClient;

/// <summary>The moment the attendance screens stamp on what they record.</summary>
internal static class Clock
{
    /// <summary>Today's date and the time now, in the forms the access-control rows keep (yyyy-MM-dd, HH:mm).</summary>
    internal static (string Date, string Time) NowFields()
    {
        // One reading of the clock feeds both fields, so a check-in at midnight cannot mix two days.
        var now = DateTime.Now;
        return (now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), now.ToString("HH:mm", CultureInfo.InvariantCulture));
    }
}

/// <summary>The modules the attendance screens write to.</summary>
internal static class PermissionModules
{
    /// <summary>The check-ins and check-outs of people (the "المراقب الإلكتروني" module).</summary>
    internal const string AccessPresence = "access-control";
}

/// <summary>The manual check-in of the access-control module: what a reader device would record, entered by hand.</summary>
internal static class AccessControlService
{
    /// <summary>
    /// Records that a stored student, teacher or employee came in now: one access-control row (as the
    /// device file import writes them) linked to the person by the person-access relation. Returns the
    /// saved row, or null when the person is not (or no longer) stored in that module.
    /// </summary>
    internal static DataRecord? RecordFromPerson(DataStore store, string personModule, DataRecord person, (string Date, string Time) now)
    {
        DataRecord? saved = null;
        store.RunAtomic(() =>
        {
            var stored = store.GetRecords(personModule).FirstOrDefault(row => row.Id == person.Id);
            if (stored is null) return;
            var row = new DataRecord
            {
                ["date"] = now.Date,
                ["time"] = now.Time,
                ["person"] = WorkspaceUi.Display(stored),
                ["personId"] = stored.Id.ToString(CultureInfo.InvariantCulture),
                ["personModule"] = personModule,
                ["type"] = personModule == "students" ? "تلميذ" : personModule == "teachers" ? "أستاذ" : "موظف",
                ["direction"] = "دخول",
                ["device"] = "يدوي محلي",
            };
            var rows = store.GetRecords(PermissionModules.AccessPresence);
            rows.Insert(0, row);
            store.SetRecords(PermissionModules.AccessPresence, rows);
            store.AddRelation(stored.Id, row.Id, "person-access", 0m, row["direction"], "");
            saved = row;
        });
        return saved;
    }
}
