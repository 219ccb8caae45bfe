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
