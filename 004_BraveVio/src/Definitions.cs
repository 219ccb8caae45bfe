/*
 * Defines a recursive permission tree node and a record grouping registration, student and payment
 * records with a net amount.
 */
namespace BraveVio;

internal sealed record PermissionSpec(string Key, string Label, IReadOnlyList<PermissionSpec> Children)
{
    /// <summary>
    /// Calling this with no children gives an empty list.
    /// </summary>
    internal PermissionSpec(string key, string label, params PermissionSpec[] children) : this(key, label, (IReadOnlyList<PermissionSpec>)children)
    {
    }
}

internal sealed record RegistrationWorkflowResult(DataRecord Registration, DataRecord Student, DataRecord Payment, decimal NetAmount);
