// Stand-in for the game's HUD and input layer: MessageHud, Minimap, Localization, the windows' IsVisible checks,
// ZInput, the Hoverable and Interactable interfaces, and the platform namespace Splatform.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Splatform
{
    /// <summary>A platform account id (a map pin carries its author's).</summary>
    public struct PlatformUserID
    {
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Messages on screen: top left and centre.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    /// <summary>Stand-in only: every message shown (localized), oldest first; the host reads and clears it.</summary>
    public readonly List<(MessageType Type, string Text)> Shown = new List<(MessageType, string)>();

    static MessageHud() { EngineLoop.Resetting += () => instance = null; }
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        Shown.Add((type, Localization.instance != null ? Localization.instance.Localize(text) : text));
    }
}

/// <summary>The map: pins and its mode.</summary>
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3 }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public static Minimap instance { get; private set; }
    readonly List<PinData> m_pins = new List<PinData>();
    MapMode m_mode = MapMode.Small;
    /// <summary>Stand-in only: the pins on the map and the current mode.</summary>
    public IReadOnlyList<PinData> Pins => m_pins;
    public MapMode Mode => m_mode;

    static Minimap() { EngineLoop.Resetting += () => instance = null; }
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
    public void SetMapMode(MapMode mode) => m_mode = mode;

    /// <summary>Escape closes the large map, as in the game.</summary>
    void Update() { if (m_mode == MapMode.Large && Input.GetKeyDown(KeyCode.Escape)) m_mode = MapMode.Small; }
}

/// <summary>Text with $tokens: the known ones become plain words, others stay as they are.</summary>
public class Localization
{
    static readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E",
        ["msg_invalidplacement"] = "Invalid placement",
        ["msg_privatezone"] = "Private zone",
        ["msg_cantremovenow"] = "Can't remove this now",
        ["msg_inuse"] = "In use",
        ["piece_woodfloor"] = "Wood floor",
        ["piece_woodwall"] = "Wood wall",
        ["piece_sign"] = "Sign",
        ["piece_chestwood"] = "Chest",
        ["piece_bed"] = "Bed",
        ["piece_portal"] = "Portal",
        ["piece_guardstone"] = "Ward",
        ["piece_workbench"] = "Workbench",
        ["ship_raft"] = "Raft",
        ["item_wood"] = "Wood",
        ["piece_use"] = "Use",
        ["piece_container_open"] = "Open",
        ["piece_guardstone_activate"] = "Activate",
        ["piece_guardstone_deactivate"] = "Deactivate",
    };
    static readonly Regex token = new Regex(@"\$([A-Za-z0-9_]+)");

    public static Localization instance { get; private set; }

    static Localization() { EngineLoop.Resetting += () => instance = null; }
    internal static void Setup() => instance = new Localization();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return token.Replace(text, m => words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
    }
}

/// <summary>The inventory window: not shown unless a test shows it.</summary>
public static class InventoryGui
{
    static bool visible;
    static InventoryGui() { EngineLoop.Resetting += () => visible = false; }
    public static bool IsVisible() => visible;
    /// <summary>Stand-in only.</summary>
    public static void SetVisible(bool value) => visible = value;
}

/// <summary>The game menu: not shown unless a test shows it.</summary>
public static class Menu
{
    static bool visible;
    static Menu() { EngineLoop.Resetting += () => visible = false; }
    public static bool IsVisible() => visible;
}

/// <summary>The text entry dialog: not shown unless a test shows it.</summary>
public static class TextInput
{
    static bool visible;
    static TextInput() { EngineLoop.Resetting += () => visible = false; }
    public static bool IsVisible() => visible;
}

/// <summary>The in-game console: not shown unless a test shows it (it hides System.Console in files with using System).</summary>
public static class Console
{
    static bool visible;
    static Console() { EngineLoop.Resetting += () => visible = false; }
    public static bool IsVisible() => visible;
}

/// <summary>Buttons by name. A press lasts one frame.</summary>
public static class ZInput
{
    static readonly HashSet<string> pressed = new HashSet<string>();

    static ZInput()
    {
        EngineLoop.FrameEnded += () => pressed.Clear();
        EngineLoop.Resetting += () => pressed.Clear();
    }

    public static bool GetButtonDown(string name) => pressed.Contains(name);

    /// <summary>Stand-in only: the button goes down for the next frame (until EngineLoop.FrameEnded).</summary>
    public static void Press(string button) => pressed.Add(button);
}
