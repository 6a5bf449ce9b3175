/*
 * Defines the server-side caps for lifts as Limit records and binds each one to a synced config
 * entry. Readers go through Value or Int, which clamp into the limit's range and use the default
 * until Bind has run. Set is the only write path; it requires server or admin rights and a finite
 * value.
 */
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using DynamicMotionShared;

namespace DynamicPlatforms;

internal static class PlatformLimits {
  internal sealed class Limit {
    internal string Key, Title, Help, Unit;
    internal float Min, Max, Default;
    internal bool Whole;
    internal ConfigEntry<float> Entry;
    /// <summary>
    /// The clamp still applies even if the stored config value is out of range.
    /// </summary>
    internal float Value => Entry == null ? Default : Mathf.Clamp(Entry.Value, Min, Max);
  }

  internal static readonly Limit MaxWidth = new() {
    Key = "Max Platform Width", Title = "Max platform width", Unit = "m",
    Min = 1f, Max = 20f, Default = 6f, Help = "Largest width or diameter any lift platform frame can use."
  };
  internal static readonly Limit MaxHeight = new() {
    Key = "Max Lift Height", Title = "Max lift height", Unit = "m",
    Min = 5f, Max = 200f, Default = 50f, Help = "Highest floor above the lift platform's ground floor."
  };
  internal static readonly Limit MaxCabin = new() {
    Key = "Max Cabin Height", Title = "Max cabin height", Unit = "m",
    Min = 2f, Max = 20f, Default = 6f, Help = "How high pieces can be built above the platform frame."
  };
  internal static readonly Limit MaxPieces = new() {
    Key = "Max Pieces Per Lift", Title = "Max pieces per lift", Unit = "",
    Min = 5f, Max = 300f, Default = 60f, Whole = true, Help = "Pieces that can be attached to one lift."
  };
  internal static readonly Limit MaxFloors = new() {
    Key = "Max Floors Per Lift", Title = "Max floors per lift", Unit = "",
    Min = 2f, Max = 32f, Default = 12f, Whole = true, Help = "Floors per lift, including the ground floor."
  };
  internal static readonly Limit MaxSpeed = new() {
    Key = "Max Lift Speed", Title = "Max lift speed", Unit = "m/s",
    Min = .5f, Max = 100f, Default = 4f, Help = "Fastest speed a lift can be set to."
  };
  internal static readonly Limit CallRange = new() {
    Key = "Call Button Range", Title = "Call button link range", Unit = "m",
    Min = 5f, Max = 200f, Default = 60f, Help = "How far a call button can be from the lift it calls."
  };
  internal static readonly Limit MaxButtons = new() {
    Key = "Max Call Buttons Per Lift", Title = "Max call buttons per lift", Unit = "",
    Min = 1f, Max = 64f, Default = 12f, Whole = true,
    Help = "Call buttons that can link to one lift (counted across saved world buttons)."
  };

  /// <summary>
  /// Bind and any caller iterating limits follow this order.
  /// </summary>
  internal static readonly Limit[] All = { MaxWidth, MaxHeight, MaxCabin, MaxPieces, MaxFloors, MaxSpeed, CallRange, MaxButtons };

  internal static void Bind(ConfigFile config) {
    // Order values count down from 200, so entries keep this array's order.
    var order = 200;
    foreach (var l in All) {
      // Each entry is synced and carries a range matching the limit's Min and Max.
      l.Entry = config.BindConfig("Server Limits", l.Key, l.Default,
        l.Help + " Server synced; host/admin only.", synced: true, order: order--,
        acceptableValues: new AcceptableValueRange<float>(l.Min, l.Max));
    }
  }

  /// <summary>
  /// False before a network session exists, since ZNet.instance is then null.
  /// </summary>
  internal static bool CanEdit =>
    ZNet.instance != null && (ZNet.instance.IsServer() || SynchronizationManager.Instance.PlayerIsAdmin);

  internal static bool Set(Limit limit, float value) {
    if (!CanEdit || limit.Entry == null || !MotionAuthority.Finite(value)) return false;
    // Out-of-range input is clamped, not rejected. For MaxPieces, 500 becomes 300, and a
    // whole-number limit rounds 72.6 to 73.
    value = Mathf.Clamp(value, limit.Min, limit.Max);
    if (limit.Whole) value = Mathf.Round(value);
    limit.Entry.Value = value;
    return true;
  }

  /// <summary>
  /// Rounds the clamped value, so the default piece limit reads as 60.
  /// </summary>
  internal static int Int(Limit limit) => Mathf.RoundToInt(limit.Value);
}
