// Stand-in for the game's host process (no counterpart in the stood-in products): boots a fresh world
// with a local player, loads the plug-in through the chainloader, steps time and acts as the player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace StandInHost
{
    public static class Host
    {
        public const string PluginAssemblyName = "DynamicPlatforms";
        static int shownMessages, shownErrors;

        /// <summary>The plug-ins the chainloader loaded at the last Boot.</summary>
        public static List<PluginInfo> Loaded { get; private set; } = new List<PluginInfo>();
        public static BaseUnityPlugin Plugin => Loaded.Select(i => i.Instance).FirstOrDefault(p => p);
        public static Player Player => Player.m_localPlayer;

        /// <summary>A fresh world: the game starts, the plug-in loads, the game's prefabs become available.</summary>
        public static void Boot()
        {
            EngineLoop.Reset();
            shownMessages = shownErrors = 0;
            GameWorld.Start();
            Loaded = Chainloader.LoadPlugins(FindPluginAssembly());
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // Loading the world takes a moment of game time, as it does in the game.
            EngineLoop.Run(1f, 0.1f);
            Frames(3);
        }

        /// <summary>Destroys every object (the plug-in's OnDestroy unpatches it) and clears the stand-ins' statics.</summary>
        public static void Teardown()
        {
            EngineLoop.Reset();
            Loaded = new List<PluginInfo>();
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }
        public static void Wait(float seconds) => EngineLoop.Run(seconds);

        static Assembly FindPluginAssembly()
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == PluginAssemblyName);
            if (loaded != null) return loaded;
            try { return Assembly.Load(new AssemblyName(PluginAssemblyName)); }
            catch (FileNotFoundException)
            {
                var dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
                return Assembly.LoadFrom(Path.Combine(dir, PluginAssemblyName + ".dll"));
            }
        }

        static Player Me => Player ? Player : throw new InvalidOperationException("There is no local player.");

        // ---- The player's actions; each lets two frames pass so the world reacts. ----

        /// <summary>Builds a hammer piece at a point as the game does (ghost, then place); null when refused, an error when the hammer lacks it.</summary>
        public static GameObject Place(string prefab, Vector3 point, float yaw = 0f)
        {
            if (!Me.SelectPiece(prefab))
                throw new ArgumentException("The hammer has no piece named '" + prefab + "'.");
            var placed = Me.BuildAt(prefab, point, yaw);
            Frames(2);
            return placed;
        }

        public static void Stand(Vector3 point) { Me.StandAt(point); Frames(2); }
        public static void Look(Vector3 point) { Me.LookAt(point); Frames(2); }

        /// <summary>Presses a key for one frame: a KeyCode name (P, Escape, ...) or a game button name (Use).</summary>
        public static void Key(string name)
        {
            if (Enum.TryParse(name, true, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key)) Input.Press(key);
            else ZInput.Press(name);
            Frames(2);
        }

        /// <summary>Presses Use for one frame: the player uses what it looks at, as the game does.</summary>
        public static void Use() => Key("Use");

        /// <summary>Removes what the player looks at with the hammer; false when refused.</summary>
        public static bool Remove() { bool removed = Me.RemoveHovered(); Frames(2); return removed; }

        /// <summary>Unloads the area and loads it again from the saved world.</summary>
        public static void Reload() { GameWorld.ReloadArea(); Frames(2); }

        /// <summary>Clicks a button, tab or toggle of the open window by its caption ("Go Top": the Go button on Top's row).</summary>
        public static void Click(string caption)
        {
            var target = Windows.Find(caption);
            if (!target) throw new ArgumentException("Nothing to click named '" + caption + "'.");
            Windows.Click(target);
            Frames(2);
        }

        /// <summary>Sets the slider, toggle, dropdown, field or choice of the row with that label.</summary>
        public static void Set(string label, string value)
        {
            if (!Windows.Set(label, value)) throw new ArgumentException("No row labelled '" + label + "'.");
            Frames(2);
        }

        /// <summary>Whether the open window has a row with that label (for splitting "set" lines).</summary>
        public static bool HasRow(string label) => Windows.Row(label) != null;

        // ---- What the game shows ----

        public static string HoverText => Player ? Player.GetHoverText() : "";

        /// <summary>Messages shown since the last call (centre and top left).</summary>
        public static List<string> NewMessages()
        {
            var shown = MessageHud.instance ? MessageHud.instance.Shown : null;
            if (shown == null) return new List<string>();
            var fresh = shown.Skip(shownMessages).Select(m => (m.Type == MessageHud.MessageType.Center ? "centre: " : "top left: ") + m.Text).ToList();
            shownMessages = shown.Count;
            return fresh;
        }

        /// <summary>The open windows' texts and widgets, top to bottom.</summary>
        public static List<string> WindowTexts() => Windows.Lines();

        /// <summary>Hover text, new messages, new errors, the large map's pins and the open window, as the game would show them.</summary>
        public static string Show()
        {
            var text = new StringBuilder();
            if (Player) text.AppendLine("player at " + Player.transform.position.ToString("0.00") + (Player.IsOnGround() ? "" : " (in the air)"));
            var hover = Windows.Plain(HoverText);
            if (hover.Length > 0) text.AppendLine("hover: " + hover.Replace("\n", " / "));
            text.Append(Report());
            var map = Minimap.instance;
            if (map && map.Mode == Minimap.MapMode.Large)
                text.AppendLine("map open, pins: " + string.Join(", ", map.Pins.Select(p => Windows.Plain(p.m_name) + " at X " + p.m_pos.x.ToString("0") + ", Z " + p.m_pos.z.ToString("0"))));
            var window = WindowTexts();
            if (window.Count > 0)
            {
                text.AppendLine("window:");
                foreach (var line in window) text.AppendLine("  " + line);
            }
            return text.ToString();
        }

        /// <summary>New messages and new errors since the last report.</summary>
        public static string Report()
        {
            var text = new StringBuilder();
            foreach (var message in NewMessages()) text.AppendLine(Windows.Plain(message));
            foreach (var error in EngineLoop.Errors.Skip(shownErrors)) text.AppendLine("error: " + error.GetBaseException().Message);
            shownErrors = EngineLoop.Errors.Count;
            return text.ToString();
        }

        public static Vector3 ParsePoint(string x, string y, string z) =>
            new Vector3(float.Parse(x, CultureInfo.InvariantCulture), float.Parse(y, CultureInfo.InvariantCulture), float.Parse(z, CultureInfo.InvariantCulture));
    }
}
