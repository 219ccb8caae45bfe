namespace BraveVio.AndroidClient;

/// <summary>
/// A user's permission tree as the Android screens copy it: the "permissionTree" lines of a user
/// record (one permission path per line, matched ignoring case).
/// </summary>
internal static class PermissionState
{
    /// <summary>The source user's permission paths; a user without a tree has nothing to copy.</summary>
    internal static HashSet<string> Copy(DataRecord source)
    {
        var paths = source["permissionTree"].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (paths.Count == 0) throw new InvalidOperationException("لا توجد صلاحيات محفوظة لهذا المستخدم لنسخها.");
        return paths;
    }

    internal static string Serialize(IEnumerable<string> paths) => string.Join('\n', paths);
}

/// <summary>How the Android screens compare people and records.</summary>
internal static class RecordDomain
{
    /// <summary>A name reduced to letters and digits, the way permission keys are compared.</summary>
    internal static string Normalize(string value) => PermissionCatalog.Normalize(value);

    /// <summary>The same stored record: same id, or for unsaved rows the same username.</summary>
    internal static bool SameIdentity(DataRecord left, DataRecord right) =>
        left.Id != 0 ? left.Id == right.Id : left["username"].Length > 0 && left["username"].Equals(right["username"], StringComparison.OrdinalIgnoreCase);
}
