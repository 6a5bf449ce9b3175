// Ship-style build gating and live zone bounds for lift platforms.
using UnityEngine;

namespace DynamicPlatforms;

internal static class LiftRules {
  // Pieces that must never be parented to a moving platform.
  internal static bool Excluded(GameObject go, out string name) {
    // The display name is set even when the piece is allowed, because callers use it only to build
    // the rejection message.
    var piece = go.GetComponent<Piece>();
    name = piece ? Localize(piece.m_name) : go.name;
    return go.GetComponent<TeleportWorld>() || go.GetComponent<Bed>() ||
           go.GetComponent<CraftingStation>() || go.GetComponent<LiftPlatform>() || go.GetComponent<Ship>() ||
           LiftCompatibility.IsBridgePiece(go);
  }

  /// <summary>
  /// Before localization exists, the raw token is returned unchanged.
  /// </summary>
  internal static string Localize(string text) {
    return Localization.instance == null ? text : Localization.instance.Localize(text);
  }

  /// <summary>
  /// Takes the union of all enabled renderers except particle and line renderers; with none, the
  /// result is a zero-size box at the object's position.
  /// </summary>
  internal static Bounds RenderBounds(GameObject go) {
    var found = false;
    var bounds = new Bounds(go.transform.position, Vector3.zero);
    foreach (var renderer in go.GetComponentsInChildren<Renderer>()) {
      // Particle and line renderers are skipped because their bounds can reach far beyond the
      // solid piece.
      if (!renderer || !renderer.enabled || renderer is ParticleSystemRenderer || renderer is LineRenderer) continue;
      if (!found) {
        bounds = renderer.bounds;
        found = true;
      } else bounds.Encapsulate(renderer.bounds);
    }
    return bounds;
  }

  // Classify a placement: attach to a lift in build mode, block, or leave
  // in the world. The render bounds drive the size check on the lift.
  internal static PlacementVerdict Evaluate(GameObject placing, out LiftPlatform lift, out string reason) {
    lift = null;
    reason = "";
    if (!placing) return PlacementVerdict.World;
    var isLift = placing.GetComponent<LiftPlatform>();
    var isControls = placing.GetComponent<LiftControls>();
    var bounds = RenderBounds(placing);
    foreach (var l in LiftPlatform.Loaded) {
      // The object being placed is skipped so a lift never matches itself.
      if (!l || !l.Valid || l.gameObject == placing) continue;
      var build = l.BuildMode;
      if (!Touches(placing, bounds, l)) continue;

      // Overlapping another lift is always rejected.
      if (isLift) {
        lift = l;
        reason = "Lift platforms can't be built inside another lift.";
        return PlacementVerdict.Blocked;
      }

      // A touching lift that is neither in build mode nor being dismantled is ignored, and the
      // search moves on to the next loaded lift.
      if (build || l.Dismantling) {
        lift = l;
        if (l.Dismantling) {
          reason = "This lift is being dismantled.";
          return PlacementVerdict.Blocked;
        }
        if (!l.LocalCanEdit) {
          reason = "This lift is locked by its builder.";
          return PlacementVerdict.Blocked;
        }
        if (l.Moving) {
          reason = "Wait for the lift to stop.";
          return PlacementVerdict.Blocked;
        }
        if (Excluded(placing, out var bad)) {
          reason = bad + " can't be built on a lift.";
          return PlacementVerdict.Blocked;
        }
        // With the default limit of 60, a lift that already has 60 members rejects the 61st piece.
        if (l.Members.Count >= PlatformLimits.Int(PlatformLimits.MaxPieces)) {
          reason = "This lift already has the maximum of " + PlatformLimits.Int(PlatformLimits.MaxPieces) + " pieces.";
          return PlacementVerdict.Blocked;
        }
        // The 0.25 passed here is extra padding on the containment test against the lift's allowed
        // build volume.
        if (!l.BoundsInside(bounds, 0.25f)) {
          reason = "Pieces on a lift must stay within " + LiftPlatform.BuildAllowance.ToString("0.#") +
                   " m beyond its base and below " + l.CabinHeight.ToString("0.#") + " m.";
          return PlacementVerdict.Blocked;
        }
        return PlacementVerdict.Attach;
      }
    }
    // Controls that touch no build-mode lift are blocked rather than left in the world.
    if (isControls) {
      reason = "Lift Controls must be built on a lift in build mode.";
      return PlacementVerdict.Blocked;
    }
    return PlacementVerdict.World;
  }

  /// <summary>
  /// Only the lift's own colliders count as contact; the bounds argument is not used by this test.
  /// </summary>
  static bool Touches(GameObject placing, Bounds bounds, LiftPlatform lift) {
    return DynamicMotionShared.MotionPlacement.Touches(placing, lift.OwnsCollider);
  }
}
