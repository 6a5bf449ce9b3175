/*
 * Holds snap-grid settings for platform frames. Angle and Clamped limit the raw values, and
 * Signature gives a text key for comparing settings.
 */
using UnityEngine;

namespace DynamicPlatforms;

// Shared snap grid for dynamic platform frames; Clamped() keeps the
// settings within their allowed ranges.
internal struct PlatformGrid {
  internal const int MaxSnapPoints = 400;
  internal float Spacing, OffsetX, OffsetZ;
  internal int RotationStep; // 0, 22.5°, 45°
  internal bool Inner, Edges;
  /// <summary>
  /// The step is clamped before use, so step 1 gives 22.5 degrees and any step above 2 gives 45.
  /// </summary>
  internal float Angle => Mathf.Clamp(RotationStep, 0, 2) * 22.5f;

  /// <summary>
  /// Zero offsets and a rotation step of 0 come from the struct's default values.
  /// </summary>
  internal static PlatformGrid Default => new() { Spacing = 1f, Inner = true, Edges = true };

  internal PlatformGrid Clamped() {
    var g = this;
    // Spacing snaps to quarter metres inside 0.25 to 2; for example 1.1 becomes 4.4, rounds to 4,
    // and gives 1.0. Offsets are clamped after this, to half of the new spacing.
    g.Spacing = Mathf.Clamp(Mathf.Round(g.Spacing * 4f) / 4f, .25f, 2f);
    g.OffsetX = Mathf.Clamp(g.OffsetX, -g.Spacing * .5f, g.Spacing * .5f);
    g.OffsetZ = Mathf.Clamp(g.OffsetZ, -g.Spacing * .5f, g.Spacing * .5f);
    g.RotationStep = Mathf.Clamp(g.RotationStep, 0, 2);
    return g;
  }

  internal static readonly string[] RotationNames = { "0°", "22.5°", "45°" };
  /// <summary>
  /// Floats are written with two decimals, so settings that differ only beyond that give the same
  /// signature.
  /// </summary>
  internal string Signature =>
    Spacing.ToString("0.00") + "|" + OffsetX.ToString("0.00") + "|" +
    OffsetZ.ToString("0.00") + "|" + RotationStep + "|" + Inner + "|" + Edges;
}
