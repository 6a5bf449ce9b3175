/*
 * Reads player commands from standard input, one per line, and runs each against the static Host,
 * which holds the world between lines. It skips blank lines and lines starting with '#' and echoes
 * every other line with "> " before running it. Run picks the Host call from the first word and
 * returns the text to print, usually Host.Report(). A command that throws is printed with "! " and
 * counted, and the exit code is 1 if any command failed.
 */
using System;
using System.Globalization;
using StandInHost;

// The start: boots the stand-in world, loads the plug-in, then plays the player's actions read from
// standard input, one a line, printing what the game would show after each.
static class Program
{
    static int Main()
    {
        System.Console.WriteLine("Booting the world and loading the plug-in...");
        // Boot has to run before any command, since every command acts on the world it builds.
        Host.Boot();
        Print(Host.Show());
        int failures = 0;
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            System.Console.WriteLine("> " + line);
            // A command with too few words fails on an out-of-range index, so it is reported and
            // counted like any other error, and the loop goes on.
            try { Print(Run(line)); }
            catch (Exception error) { failures++; System.Console.WriteLine("! " + error.Message); }
        }
        Host.Teardown();
        return failures == 0 ? 0 : 1;
    }

    static void Print(string text) { if (!string.IsNullOrWhiteSpace(text)) System.Console.WriteLine(text.TrimEnd()); }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same way whatever the machine's locale is.
    /// </summary>
    static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static string Run(string line)
    {
        var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // The line is already trimmed, so the first word starts at index 0 and rest is everything
        // after it. For the line `click "Save lift"`, rest is `"Save lift"`.
        string rest = line.Substring(line.IndexOf(words[0]) + words[0].Length).Trim();
        switch (words[0].ToLowerInvariant())
        {
            case "place":
                // The syntax is place NAME X Y Z [YAW], with the yaw defaulting to 0.
                var placed = Host.Place(words[1], Host.ParsePoint(words[2], words[3], words[4]), words.Length > 5 ? F(words[5]) : 0f);
                return (placed ? "placed " + words[1] : "not placed") + "\n" + Host.Report();
            case "stand": Host.Stand(Host.ParsePoint(words[1], words[2], words[3])); return Host.Report();
            case "look": Host.Look(Host.ParsePoint(words[1], words[2], words[3])); return Host.Report();
            case "key": Host.Key(words[1]); return Host.Report();
            case "use": Host.Use(); return Host.Report();
            case "remove": return (Host.Remove() ? "removed" : "not removed") + "\n" + Host.Report();
            // Click takes the whole rest of the line, so a label may contain spaces.
            case "click": Host.Click(Unquote(rest)); return Host.Report();
            case "set":
                SplitSetting(rest, out string label, out string value);
                Host.Set(label, value);
                return Host.Report();
            case "wait": Host.Wait(F(words[1])); return Host.Report();
            case "show": return Host.Show();
            case "reload": Host.Reload(); return Host.Report();
            default: throw new ArgumentException("unknown command '" + words[0] + "'");
        }
    }

    /// <summary>
    /// Only one pair of enclosing quotes is removed, and only when both ends are quotes. A lone `"`
    /// is returned unchanged.
    /// </summary>
    static string Unquote(string text) => text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;

    /// <summary>"set "Lift speed (m/s)" 3", or without quotes the longest label the open window has.</summary>
    static void SplitSetting(string rest, out string label, out string value)
    {
        if (rest.StartsWith("\""))
        {
            // The quoted form splits as follows: `"Lift speed (m/s)" 3` gives the label Lift speed
            // (m/s) and the value 3.
            int end = rest.IndexOf('"', 1);
            if (end < 0) throw new ArgumentException("unclosed quote");
            label = rest.Substring(1, end - 1);
            value = Unquote(rest.Substring(end + 1).Trim());
            return;
        }
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The longest prefix is tried first, and at least one word is always left for the value.
        // For "Lift speed 3", the label is "Lift speed" if that row exists, otherwise "Lift". A
        // single word never enters the loop and throws.
        for (int k = words.Length - 1; k > 0; k--)
        {
            label = string.Join(" ", words, 0, k);
            if (!Host.HasRow(label)) continue;
            value = Unquote(string.Join(" ", words, k, words.Length - k));
            return;
        }
        throw new ArgumentException("no row of the open window is labelled like '" + rest + "'");
    }
}
