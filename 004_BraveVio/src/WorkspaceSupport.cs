using System.Globalization;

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
}
internal static class LearningStockWorkspaces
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
