namespace Calsavel;

/// <summary>One line of the part check: what was found, why it matters, what to do, and whether it
/// must be fixed before a run (Problem) or is only worth knowing.</summary>
public sealed record CheckItem(string Title, string? Why, string? Fix, bool Problem);

/// <summary>
/// The part check the Geometry dialog shows: Ready when nothing blocks a run, the items, the note on
/// the part's units, and Highlight, which turns the faces concerned orange on the part (true) or
/// off (false) and says whether any were shown; null when there is nothing to show.
/// </summary>
public sealed record CheckReport(bool Ready, List<CheckItem> Items, string Unit, Func<bool, bool>? Highlight);
