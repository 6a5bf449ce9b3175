// Stand-in for the player's eyes and pointer on the game's screen (no counterpart in the stood-in
// products): reads the open windows' widgets and clicks or sets them by caption or row label.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandInHost
{
    internal static class Windows
    {
        static readonly Regex Tags = new Regex("<[^>]*>");

        internal static string Plain(string text) => Tags.Replace(text ?? "", "").Trim();
        static bool Same(string a, string b) => string.Equals(Plain(a), Plain(b), StringComparison.OrdinalIgnoreCase);
        static readonly Regex Spaces = new Regex(@"\s+");
        /// <summary>Same words, whatever the spacing between them (a dropdown choice "Ground  (0 m)").</summary>
        static bool SameWords(string a, string b) => Same(Spaces.Replace(a ?? "", " "), Spaces.Replace(b ?? "", " "));

        /// <summary>The screen-space canvases' top objects (the windows live under them).</summary>
        static IEnumerable<GameObject> Roots() => UnityEngine.Object.FindObjectsOfType<Canvas>()
            .Where(c => c.rootCanvas == c && c.renderMode != RenderMode.WorldSpace).Select(c => c.gameObject);

        static IEnumerable<T> Visible<T>() where T : Component => Roots().SelectMany(r => r.GetComponentsInChildren<T>(false));

        /// <summary>A widget's own texts: Text and TextMeshPro below it, or beside it when it has none (a round face).</summary>
        static IEnumerable<string> Captions(Component widget)
        {
            var own = TextsUnder(widget.gameObject).ToList();
            if (own.Count > 0 || !widget.transform.parent) return own;
            return TextsUnder(widget.transform.parent.gameObject);
        }

        static IEnumerable<string> TextsUnder(GameObject root) =>
            root.GetComponentsInChildren<Text>(false).Where(t => t.enabled && !t.GetComponentInParent<InputField>(true)).Select(t => Plain(t.text))
                .Concat(root.GetComponentsInChildren<TMP_Text>(false).Where(t => t.enabled).Select(t => Plain(t.text)))
                .Where(t => t.Length > 0);

        /// <summary>What a row shows: its labels and the texts of its fields.</summary>
        static IEnumerable<string> RowTexts(Transform row) =>
            TextsUnder(row.gameObject).Concat(row.GetComponentsInChildren<InputField>(false).Select(f => f.text));

        /// <summary>The button or toggle with that caption; "Go Top" also finds the Go button on the row showing "Top".</summary>
        internal static Selectable Find(string caption)
        {
            var clickable = Visible<Selectable>().Where(s => s is Button || s is Toggle).ToList();
            var matches = clickable.Where(s => Captions(s).Any(c => Same(c, caption))).ToList();
            var words = caption.Split(' ');
            for (int k = words.Length - 1; matches.Count == 0 && k > 0; k--)
            {
                string head = string.Join(" ", words.Take(k)), context = string.Join(" ", words.Skip(k));
                matches = clickable.Where(s => Captions(s).Any(c => Same(c, head)) && s.transform.parent
                    && RowTexts(s.transform.parent).Any(t => Same(t, context))).ToList();
                // The window's own × also sits above every row: the tightest row showing the context wins.
                if (matches.Count > 1)
                {
                    int tightest = matches.Min(s => Size(s.transform.parent));
                    matches = matches.Where(s => Size(s.transform.parent) == tightest).ToList();
                }
            }
            if (matches.Count > 1) throw new ArgumentException($"{matches.Count} things are named '{caption}'; add a word of their row (e.g. 'Go Ground').");
            return matches.FirstOrDefault();
        }

        static int Size(Transform row) => row.GetComponentsInChildren<Transform>(true).Length;

        /// <summary>A pointer click, which does nothing on a widget that is not interactable.</summary>
        internal static void Click(Selectable target)
        {
            var click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            if (!target.IsInteractable()) throw new InvalidOperationException("'" + Captions(target).FirstOrDefault() + "' cannot be used now.");
            ExecuteEvents.Execute(target.gameObject, click, ExecuteEvents.pointerClickHandler);
        }

        /// <summary>The row with that label: a label's parent, or a toggle, or a field showing that text or hint.</summary>
        internal static Component Row(string label)
        {
            var toggle = Visible<Toggle>().FirstOrDefault(t => Captions(t).Any(c => Same(c, label)));
            if (toggle) return toggle;
            var text = Visible<Text>().FirstOrDefault(t => Same(t.text, label) && !t.GetComponentInParent<Selectable>(true));
            if (text && text.transform.parent) return text.transform.parent;
            return Visible<InputField>().FirstOrDefault(f => Same(f.text, label)
                || f.text.Length == 0 && f.placeholder is Text hint && Same(hint.text, label));
        }

        internal static bool Set(string label, string value)
        {
            var row = Row(label);
            if (!row) return false;
            switch (row)
            {
                case Toggle toggle:
                    if (toggle.isOn != ParseBool(value)) Click(toggle);
                    return true;
                case InputField field:
                    Type(field, value);
                    return true;
            }
            var slider = row.GetComponentInChildren<Slider>();
            if (slider)
            {
                Usable(slider, label);
                slider.value = float.Parse(value, CultureInfo.InvariantCulture);
                return true;
            }
            var dropdown = row.GetComponentInChildren<Dropdown>();
            if (dropdown)
            {
                Usable(dropdown, label);
                int index = dropdown.options.FindIndex(o => SameWords(o.text, value));
                if (index < 0 && !int.TryParse(value, out index)) throw new ArgumentException("'" + label + "' has no choice '" + value + "'.");
                dropdown.value = index;
                return true;
            }
            var input = row.GetComponentInChildren<InputField>();
            if (input) { Type(input, value); return true; }
            var choice = row.GetComponentsInChildren<Button>().FirstOrDefault(b => Captions(b).Any(c => Same(c, value)));
            if (choice) { Click(choice); return true; }
            throw new ArgumentException("The row '" + label + "' has nothing to set to '" + value + "'.");
        }

        static void Usable(Selectable widget, string label)
        {
            if (!widget.IsInteractable()) throw new InvalidOperationException("'" + label + "' cannot be changed now.");
        }

        /// <summary>Typing into a field: it takes the focus, gets the text and ends editing (onEndEdit).</summary>
        static void Type(InputField field, string value)
        {
            Usable(field, field.text);
            field.ActivateInputField();
            field.text = value;
            field.DeactivateInputField();
        }

        static bool ParseBool(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "on": case "true": case "yes": case "1": case "x": return true;
                case "off": case "false": case "no": case "0": case "": return false;
                default: throw new ArgumentException("Say on or off, not '" + value + "'.");
            }
        }

        /// <summary>Every visible text and widget of the open windows, top to bottom; a row's items share a line.</summary>
        internal static List<string> Lines()
        {
            var lines = new List<string>();
            foreach (var root in Roots()) lines.AddRange(Walk(root));
            return lines;
        }

        static List<string> Walk(GameObject node)
        {
            var lines = new List<string>();
            if (!node.activeInHierarchy) return lines;
            string caption = string.Join(" ", TextsUnder(node));
            switch (node.GetComponent<Selectable>())
            {
                case Button button:
                    if (caption.Length == 0) break;
                    lines.Add(button.IsInteractable() ? "[" + caption + "]" : "(" + caption + ")");
                    return lines;
                case Toggle toggle:
                    lines.Add((toggle.isOn ? "[x] " : "[ ] ") + caption + (toggle.IsInteractable() ? "" : " (locked)"));
                    return lines;
                case Slider slider:
                    lines.Add("<slider " + slider.value.ToString("0.00", CultureInfo.InvariantCulture) + " of " +
                        slider.minValue.ToString("0.##", CultureInfo.InvariantCulture) + ".." + slider.maxValue.ToString("0.##", CultureInfo.InvariantCulture) + ">");
                    return lines;
                case Dropdown dropdown:
                    lines.Add("<" + (dropdown.value >= 0 && dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "") + " v>");
                    return lines;
                case InputField field:
                    lines.Add("{" + (field.text.Length > 0 ? field.text : field.placeholder is Text hint ? "(" + hint.text + ")" : "") + "}");
                    return lines;
                case Scrollbar _:
                    return lines;
            }
            foreach (var text in node.GetComponents<Text>()) if (text.enabled && Plain(text.text).Length > 0) lines.Add(Plain(text.text));
            foreach (var text in node.GetComponents<TMP_Text>()) if (text.enabled && Plain(text.text).Length > 0) lines.Add(Plain(text.text));
            var parts = new List<List<string>>();
            foreach (Transform child in node.transform) { var part = Walk(child.gameObject); if (part.Count > 0) parts.Add(part); }
            // Short single items side by side (a row: label, value, slider, button) are read as one line.
            if (lines.Count == 0 && parts.Count > 1 && parts.Count <= 6 && parts.All(p => p.Count == 1) && parts.Sum(p => p[0].Length) <= 100)
                lines.Add(string.Join("  ", parts.Select(p => p[0])));
            else foreach (var part in parts) lines.AddRange(part);
            return lines;
        }
    }
}
