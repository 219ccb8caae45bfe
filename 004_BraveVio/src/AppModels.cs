using System;
using System.Collections.Generic;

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
    IReadOnlyList<FieldDefinition> Fields);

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
}
