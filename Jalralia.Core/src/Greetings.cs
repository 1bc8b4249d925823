/*
 * Builds a greeting from a cleaned-up name, the hour of day and a tone, choosing one line from
 * that tone's set either by the given variant or at random.
 */
namespace Jalralia.Core;
public static class Greetings
{
    public static string Choose(string? name,string tone,DateTime now,int?variant=null)
    {
        // The name is trimmed, stripped of control characters and cut to 40 characters, and a null
        // or blank name leaves no name in the text.
        var n=string.IsNullOrWhiteSpace(name)?"":new string(name.Trim().Where(c=>!char.IsControl(c)).Take(40).ToArray());
        var who=n.Length==0?"":", "+n;
        var when=now.Hour<12?"morning":now.Hour<18?"afternoon":"evening";
        // Any tone other than the two named ones gets the last, default set.
        string[] lines=tone switch
        {
            "Professional"=>[$"Good {when}{who}. Ready to capture and explain?",
                $"Welcome back{who}. Your workspace is ready.",
                $"Good {when}{who}. Make your next explanation clear."],
            "Playful"=>[$"Good {when}{who}. Another day, another arrow pointing at something.",
                $"{Option(n,n+", your screenshots aren't going to annotate themselves.","Your screenshots aren't going to annotate themselves.")}",
                $"Welcome back{who}. Somewhere, a colleague is still asking where to click.",
                $"Hey{who}! Let's turn 'it doesn't work' into something useful."],
            _=>[$"Good {when}{who}! What are we capturing today?",
                $"Hey{(n.Length==0?"":$" {n}")}! What are we capturing today?",
                $"Welcome back{(n.Length==0?"":$", {n}")}! Ready to make your point?"]
        };
        // The cast to uint keeps negative variants in range: -1 becomes 4294967295, which selects
        // index 0 of three lines or index 3 of four.
        return lines[(int)((uint)(variant??Random.Shared.Next())%lines.Length)];
    }
    static string Option(string n,string withName,string without)=>n.Length==0?without:withName;
}
