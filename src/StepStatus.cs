namespace Calsavel;

/// <summary>One of the six workflow steps as Steps.Evaluate sees it.</summary>
public sealed class StepStatus
{
    /// <summary>1 to 6: the step's index in Steps.Titles plus one.</summary>
    public int Number;
    public string Title = "";
    /// <summary>"done", "sug" (a suggestion to confirm), "warn", "bad" or "todo".</summary>
    public string State = "todo";
    /// <summary>What the step still lacks, in the words shown to the user; the first is the one
    /// Next names.</summary>
    public List<string> Missing = new();

    /// <summary>One line for reports: "2 Boundaries: bad · message; message".</summary>
    public string Line => $"{Number} {Title}: {State}" + (Missing.Count > 0 ? " · " + string.Join("; ", Missing) : "");

    /// <summary>The number and title, then each missing item on its own line with the Why and Fix
    /// that Advice knows for it, indented under it.</summary>
    public string Explained => $"{Number} {Title}" + string.Concat(Missing.Select(m => "\n   " + Advice.Explain(m, "      ")));
}
