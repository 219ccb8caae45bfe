using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveVio;

public sealed record FieldDefinition(string Key, string Label, string Kind = "text");

/// <summary>
/// Record equality compares Fields by list reference, so modules with identical fields in separate
/// lists are unequal.
/// </summary>
public sealed record ModuleDefinition(
    string Key,
    string TitleAr,
    string TitleFr,
    string CategoryAr,
    string CategoryFr,
    string Icon,
    string Color,
    IReadOnlyList<FieldDefinition> Fields)
{
    /// <summary>
    /// No module keeps a counter of its own: the store numbers new records when it saves them
    /// (RecordIdentifierService fills a blank "number" with the module's prefix and next free number).
    /// </summary>
    public bool KeepNumber => false;
    /// <summary>The counter a new record's number is taken from: the module's own rows.</summary>
    public string NumberKey => Key;
}

public sealed record RelationRecord(
    long Id,
    long SourceId,
    long TargetId,
    string RelationType,
    DateTime Date,
    decimal Amount,
    string State,
    string Notes);

internal sealed record WorkspaceHeaderCommand(string Text, string Color, Action Execute);

/// <summary>
/// One row of a module: its id (0 until stored) and a flat, case-insensitive map of field values.
/// A missing field reads as "", so callers test values without null checks.
/// </summary>
public sealed class DataRecord
{
    private Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public long Id { get; set; }

    public Dictionary<string, string> Values
    {
        get => _values;
        set => _values = value?.Comparer == StringComparer.OrdinalIgnoreCase
            ? value
            : new Dictionary<string, string>(value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }

    public string this[string key]
    {
        get => _values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
        set => _values[key] = value ?? string.Empty;
    }

    public bool TryGetValue(string key, out string value)
    {
        var found = _values.TryGetValue(key, out var stored);
        value = stored ?? string.Empty;
        return found;
    }

    public DataRecord Clone() => new() { Id = Id, Values = new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase) };

    /// <summary>Sets a field; returns the reason when the value cannot be taken, else null.</summary>
    public string? Set(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key)) return "حقل بلا اسم.";
        this[key] = value;
        return null;
    }

    /// <summary>True when any value holds the text, ignoring case; empty text matches every record.</summary>
    public bool Contains(string text) => text.Length == 0 || _values.Values.Any(value => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
}

/// <summary>The settings and module rows that DataStore keeps in memory, and the legacy data.json.</summary>
public sealed class AppData
{
    private Dictionary<string, string> _settings = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<Dictionary<string, string>>> _modules = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Settings
    {
        get => _settings;
        set => _settings = new Dictionary<string, string>(value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }

    public Dictionary<string, List<Dictionary<string, string>>> Modules
    {
        get => _modules;
        set => _modules = new Dictionary<string, List<Dictionary<string, string>>>(
            value ?? new Dictionary<string, List<Dictionary<string, string>>>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One more than the highest whole "number" among a module's stored rows (1 for none).</summary>
    public long NextNumber(string moduleKey) => 1 + (_modules.TryGetValue(moduleKey, out var rows)
        ? rows.Select(row => row.TryGetValue("number", out var value) && long.TryParse(value, out var number) ? number : 0).DefaultIfEmpty(0).Max()
        : 0);
}
