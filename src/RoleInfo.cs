using Inventor;

namespace Calsavel;

/// <summary>
/// One role's definition: its label, the solver patch it is written to, and the case value it
/// drives, if any.
/// </summary>
public sealed class RoleInfo
{
    public Role Role;
    public string Label;
    public string Patch;
    public string ValueName;           // value key, or null for declaration-only roles
    public string Unit;                // null for no value
    public double Default;             // written value when declared with no other value
    /// <summary>
    /// A role drives a value exactly when ValueName is set; Unit and Default matter only then.
    /// </summary>
    public bool HasValue => ValueName != null;
}
