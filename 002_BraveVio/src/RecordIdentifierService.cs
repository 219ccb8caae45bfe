/*
 * Fills in missing identifier values on a module's records. EnsureIdentifiers chooses which fields
 * to fill. Prefix turns the module key into a text prefix. Fill numbers each blank field after the
 * highest number already used with that prefix, and existing values are never overwritten. The
 * method returns true when any record changed; nothing here saves the records.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraveVio;

internal static class RecordIdentifierService
{
    /// <summary>
    /// Lookup ignores case and uses the part of a module key before any colon. Keys not listed here
    /// get a prefix built by Prefix.
    /// </summary>
    private static readonly Dictionary<string, string> Prefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["students"] = "STU",
        ["teachers"] = "TCH",
        ["employees"] = "EMP",
        ["rotations"] = "GRP",
        ["monthly-groups"] = "MGR",
        ["formations"] = "FRM",
        ["registrations"] = "REG",
        ["waiting-list"] = "WAIT",
        ["reception"] = "REC",
        ["extra-sessions"] = "EXT",
        ["cashboxes"] = "BOX",
        ["cashbox-movements"] = "CBM",
        ["cashbox-transfers"] = "CBT",
        ["charges"] = "CHG",
        ["credits"] = "CRD",
        ["articles"] = "ART",
        ["purchases"] = "PUR",
        ["sales"] = "SAL",
        ["invoices"] = "INV",
        ["losses"] = "LOSS",
        ["badges"] = "BADGE",
        ["photo-scanner"] = "IMG",
        ["library"] = "BOOK",
        ["library-loans"] = "LOAN",
        ["sms"] = "SMS",
        ["rooms"] = "ROOM",
        ["vouchers"] = "BON",
        ["departments"] = "BR",
        ["internal-rules"] = "RULE",
        ["archive"] = "ARC",
        ["users"] = "USR",
        ["audit"] = "AUD"
    };

    internal static bool EnsureIdentifiers(IList<DataRecord> records, string moduleKey)
    {
        var changed = false;
        var module = ModuleCatalog.Find(moduleKey);
        // If the module is not found, the field set is empty and only "code" is filled.
        HashSet<string> fields = module?.Fields.Select(field => field.Key).ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        changed |= Fill(records, "code", Prefix(moduleKey));
        // Each field gets its own counter, so "code" and "number" can receive different numbers
        // even though they share a prefix.
        if (fields.Contains("number")) changed |= Fill(records, "number", Prefix(moduleKey));
        if (fields.Contains("file")) changed |= Fill(records, "file", "FILE");
        if (fields.Contains("barcode")) changed |= Fill(records, "barcode", "BAR");
        if (fields.Contains("badge")) changed |= Fill(records, "badge", "BADGE");
        return changed;
    }

    private static bool Fill(IList<DataRecord> records, string field, string prefix)
    {
        // Existing non-blank values are collected ignoring case; they keep their numbers and are
        // left untouched.
        var used = records.Select(record => record[field])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var next = NextNumber(used, prefix);
        var changed = false;
        foreach (var record in records)
        {
            if (!string.IsNullOrWhiteSpace(record[field])) continue;
            string candidate;
            // The number is padded to six digits, and the loop skips any value already taken.
            // Example: STU-000004 and STU-000009 plus two blank records give STU-000010 and
            // STU-000011.
            do { candidate = prefix + "-" + next++.ToString("000000", CultureInfo.InvariantCulture); }
            while (!used.Add(candidate));
            record[field] = candidate;
            changed = true;
        }
        return changed;
    }

    private static int NextNumber(HashSet<string> used, string prefix)
    {
        var highest = 0;
        var stem = prefix + "-";
        foreach (var value in used)
        {
            if (!value.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) continue;
            // NumberStyles.None accepts digits only, so a suffix with a sign, spaces or letters is
            // ignored when finding the highest number.
            if (int.TryParse(value[stem.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                highest = Math.Max(highest, number);
        }
        return Math.Max(1, highest + 1);
    }

    private static string Prefix(string moduleKey)
    {
        // Example: "programmes:rotations" is not in the table, so its root "programmes" becomes
        // "PROGRA". A root with no letters or digits falls back to "REC".
        var root = moduleKey.Split(':', 2)[0];
        if (Prefixes.TryGetValue(root, out var prefix)) return prefix;
        var letters = new string(root.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return string.IsNullOrEmpty(letters) ? "REC" : letters[..Math.Min(6, letters.Length)];
    }
}
