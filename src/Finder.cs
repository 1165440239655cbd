/*
 * Ranks a host-supplied command list against free-text questions and flags questions about
 * multiphase flow. The host assigns the delegate fields. Search calls Commands on each query,
 * tokenises the question with Words, scores every command and returns the best matches. Show,
 * Current and the test hooks forward to TutorBar, which holds the panel.
 */
namespace Calsavel;

/// <summary>Offline retrieval over Calsavel's commands.</summary>
public static class Finder
{
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "how","do","does","i","a","an","the","in","on","to","of","my","me","can","where",
        "is","it","what","which","place","put","add","set","make","get","want","model",
        "part","into","for","with","calsavel","?","you","your","we","there","this","that","be","are"
    };

    /// <summary>
    /// Lowercases, splits on spaces and punctuation, drops stop words, trims a trailing "s" from
    /// words longer than three letters ("valves" becomes "valve"), then removes duplicates.
    /// </summary>
    private static IEnumerable<string> Words(string q) =>
        q.ToLowerInvariant()
         .Split([' ', ',', '.', '?', '!', ':', ';', '/', '-'], StringSplitOptions.RemoveEmptyEntries)
         .Where(w => !Stop.Contains(w))
         .Select(w => w.Length > 3 && w.EndsWith("s") ? w[..^1] : w)
         .Distinct();

    /// <summary>Ranks ribbon commands against a plain-language question so the
    /// tutor can point at the real button instead of just describing it.</summary>
    public static List<Cmd> Search(string q, int max = 8)
    {
        var all = Commands();
        var ws  = Words(q ?? "").ToList();
        // A question made only of stop words yields no matches.
        if (ws.Count == 0) return [];
        return all.Select((c, i) =>
                {
                    // Padding with spaces lets " " + word match the start of any word, the first
                    // included. Ampersands are removed so they cannot split a word.
                    var hay = " " + (c.Title + " " + c.Keys).ToLowerInvariant().Replace("&", "") + " ";
                    int s = 0;
                    var t = c.Title.ToLowerInvariant();
                    foreach (var w in ws)
                        s += (hay.Contains(" " + w) ? 3 : hay.Contains(w) ? 1 : 0)
                           + (t.Contains(w) ? 2 : 0);
                    // The original index breaks ties, so equal scores keep list order.
                    return (c, s, i);
                })
                .Where(x => x.s > 0)
                .OrderByDescending(x => x.s).ThenBy(x => x.i)
                .Select(x => x.c).Take(max).ToList();
    }

    /// <summary>Returns a note when the question asks for multiphase physics
    /// that Calsavel does not cover; otherwise null.</summary>
    public static string Never(string q)
    {
        var s = (q ?? "").ToLowerInvariant();
        string[] phase = ["cavitat","boil","spray","bubble","condens","evapor",
                          "free surface","free-surface","slosh","tank fill","filling a tank",
                          "draining","vof","open channel","water level"];
        // Substring matching lets stems such as "cavitat" cover "cavitation" and "cavitating".
        if (!phase.Any(s.Contains)) return null;
        return "Not in Calsavel: free surfaces (tank filling, sloshing), cavitation, boiling, sprays and bubbly flow need specialist CFD (two-phase, bubble, droplet and phase-change models). Calsavel covers single-phase flow"
             + (Edition.Heat ? " and heat transfer" : "") + ".";
    }

    /// <summary>
    /// These defaults give empty or neutral results until the host replaces them.
    /// </summary>
    public static System.Func<List<Cmd>> Commands = () => [];
    public static System.Func<string> StudyText = () => null;
    public static System.Func<string> UnitsText = () => "SI";
    public static System.Action OpenSettings = () => { };
    public sealed record Cmd(string Title, string Where, string Keys, System.Action Run);

    public static void Show() => TutorBar.Toggle();

    public static System.Windows.Forms.Form Current => TutorBar.Current;

    // Seam for the bench tests, which drive the real panel.
    public static void AskForTest(string q) => TutorBar.AskForTest(q);
    public static string AnswerForTest() => TutorBar.AnswerForTest();
}
