/*
 * Works out which parts of a lift's attached pieces actually rest on its floor slab, so a new
 * frame size can be checked against them. Capture first splits the members into islands of pieces
 * whose colliders touch. For each island it then samples points in lift space where its colliders
 * meet the slab band. LiftSupportFit keeps one point array per island. A frame footprint fits only
 * when every island has at least one point inside it, and the Minimum methods give the smallest
 * quarter-metre sizes that satisfy this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MotionAuthority = DynamicMotionShared.MotionAuthority;
using CollisionProfile = DynamicMotionShared.CollisionProfile;

namespace DynamicPlatforms;

internal sealed class LiftSupportFit {
  internal const float ContactTolerance = 0.08f;
  internal readonly List<Vector3[]> Groups = new();

  /// <summary>
  /// Turns a support radius into the smallest frame size, in quarter-metre steps, that reaches it,
  /// with a minimum of 1. For example, radius 1.3 gives 2*(1.22)=2.44, times 4 is about 9.76, which
  /// rounds up to 10, giving 2.5 m. The 1e-05 keeps an exact quarter from rounding up a further
  /// step.
  /// </summary>
  static float Dimension(float radius) {
    return Math.Max(1f, (float)Math.Ceiling(((2d * (radius - ContactTolerance)) - 1e-05) * 4d) / 4f);
  }

  /// <summary>
  /// Each island needs only its nearest point covered, so the width is the largest of the
  /// per-island minima. Square uses max(|x|,|z|); rectangle uses |x| and drops points outside the
  /// given depth; circle also applies the diagonal bound. The result is infinity when some island
  /// has no usable point.
  /// </summary>
  internal float MinimumWidth(int shape, float depth) {
    var width = 1f;
    foreach (var group in Groups) {
      var needed = float.PositiveInfinity;
      foreach (var point in group) {
        var x = Mathf.Abs(point.x);
        var z = Mathf.Abs(point.z);
        if (shape == 1 && z > (depth * .5f) + ContactTolerance) continue;
        var radius = shape == 1 ? x : Math.Max(x, z);
        if (shape == 2) radius = Math.Max(radius, (x + z) / Mathf.Sqrt(2f));
        needed = Math.Min(needed, radius);
      }
      if (float.IsPositiveInfinity(needed)) return needed;
      width = Math.Max(width, Dimension(needed));
    }
    return width;
  }

  /// <summary>
  /// Only points inside the chosen width count; depth is the largest per-island nearest |z|, or
  /// infinity if an island has no point within the width.
  /// </summary>
  internal float MinimumDepth(float width) {
    var depth = 1f;
    var halfWidth = (width * .5f) + ContactTolerance;
    foreach (var group in Groups) {
      var needed = float.PositiveInfinity;
      foreach (var point in group) {
        if (Mathf.Abs(point.x) > halfWidth) continue;
        needed = Math.Min(needed, Mathf.Abs(point.z));
      }
      if (float.IsPositiveInfinity(needed)) return needed;
      depth = Math.Max(depth, Dimension(needed));
    }
    return depth;
  }

  internal bool Fits(int shape, float width, float depth) {
    // 0 square, 1 rectangle, 2 circle.
    if (shape < 0 || shape > 2) return false;
    var halfWidth = (width * .5f) + ContactTolerance;
    var halfDepth = ((shape == 1 ? depth : width) * .5f) + ContactTolerance;
    // With no islands, any valid shape fits. The circle test adds the |x|+|z| limit, the same
    // diagonal metric that MinimumWidth uses.
    return Groups.All(group => group.Any(point =>
      Math.Abs(point.x) <= halfWidth && Math.Abs(point.z) <= halfDepth &&
      (shape != 2 || Math.Abs(point.x) + Math.Abs(point.z) <= halfWidth * Mathf.Sqrt(2f))));
  }
}

internal static class LiftSupportCapture {
  /// <summary>
  /// Only these collider kinds are accepted because ClosestPoint, which Contact and Capture rely
  /// on, supports only primitives and convex meshes.
  /// </summary>
  static bool Usable(Collider c) {
    return c && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy &&
      (c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (c is MeshCollider mesh && mesh.convex));
  }

  static bool Near(Bounds a, Bounds b) {
    const float pad = .08f;
    return a.min.x <= b.max.x + pad && b.min.x <= a.max.x + pad &&
           a.min.y <= b.max.y + pad && b.min.y <= a.max.y + pad &&
           a.min.z <= b.max.z + pad && b.min.z <= a.max.z + pad;
  }

  /// <summary>
  /// Penetration catches overlap. Otherwise, alternating closest points between the two convex
  /// shapes for up to 16 rounds, starting from a's bounds centre, looks for a gap within 0.08 m.
  /// </summary>
  static bool Contact(Collider a, Bounds aBounds, Collider b, Bounds bBounds) {
    if (!Near(aBounds, bBounds)) return false;
    if (Physics.ComputePenetration(a, a.transform.position, a.transform.rotation,
        b, b.transform.position, b.transform.rotation, out _, out _)) return true;
    // Closest-point alternation: exact over convex primitives inside
    // pieces, with bounds as the adjacency seed.
    var point = aBounds.center;
    for (var i = 0; i < 16; ++i) {
      var other = b.ClosestPoint(point);
      point = a.ClosestPoint(other);
      var gap = point - other;
      if (gap.sqrMagnitude <= LiftSupportFit.ContactTolerance * LiftSupportFit.ContactTolerance) return true;
    }
    return false;
  }

  internal static bool Capture(LiftPlatform lift, LiftAttachment[] members, out LiftSupportFit fit) {
    fit = new();
    // No members means no support constraint, so the empty fit succeeds.
    if (members.Length == 0) return true;
    // A moving lift never gets new support geometry.
    if (lift.Moving) return false;
    var sets = members.Select(m => m.SolidColliders().ToArray()).ToArray();
    // Fails when there are more than 4096 colliders in total, when any member has no solid
    // collider, or when any collider is unusable; a false result leaves no trustworthy fit.
    if (sets.Sum(s => s.Length) > 4096 ||
        sets.Any(s => s.Length == 0 || s.Any(c => !Usable(c)))) return false;
    var bounds = sets.Select(s => s.Select(c => c.bounds).ToArray()).ToArray();
    var pieceBounds = sets.Select(s => s.Skip(1).Aggregate(s[0].bounds, (b, c) => {
      b.Encapsulate(c.bounds);
      return b;
    })).ToArray();
    // Union-find over pieces, with path compression in find. Pieces already in one island, or
    // whose padded piece bounds are apart, skip the pairwise collider tests.
    var parent = Enumerable.Range(0, members.Length).ToArray();
    Func<int, int> find = null!;
    find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
    // Close support islands across whole pieces before requiring every
    // deck collider's footprint to be represented in one fit.
    for (var i = 0; i < members.Length; ++i)
      for (var j = i + 1; j < members.Length; ++j) {
        if (find(i) == find(j) || !Near(pieceBounds[i], pieceBounds[j])) continue;
        var touching = false;
        for (var a = 0; a < sets[i].Length && !touching; ++a)
          for (var b = 0; b < sets[j].Length && !touching; ++b)
            touching = Contact(sets[i][a], bounds[i][a], sets[j][b], bounds[j][b]);
        // Roots are joined, so islands merge transitively through chains of touching pieces.
        if (touching) parent[find(j)] = find(i);
      }

    var groups = new Dictionary<int, List<Vector3>>();
    for (var i = 0; i < members.Length; ++i) {
      var group = find(i);
      if (!groups.TryGetValue(group, out var points)) groups[group] = points = new();
      for (var s = 0; s < sets[i].Length; ++s) {
        // A collider whose lift-local bounds can't be computed fails the whole capture rather than
        // dropping support.
        if (!CollisionProfile.TryLocalBounds(sets[i][s], lift.transform, out var b)) return false;
        var top = LiftPlatform.VanillaTop;
        var bottom = top - LiftPlatform.SlabThickness;
        const float pad = .08f;
        // Colliders wholly above or below the padded floor slab give no support samples.
        if (b.min.y > top + pad || b.max.y < bottom - pad) continue;
        // Sample -1 is the lift centre. Samples 0 to 8 take x from sample%3 and z from sample/3
        // over min, centre and max, all at slab top height.
        for (var sample = -1; sample < 9; ++sample) {
          // The lift centre plus a 3x3 grid over the bounds, snapped onto the collider.
          var px = sample < 0 ? 0f : sample % 3 == 0 ? b.min.x :
            sample % 3 == 1 ? b.center.x : b.max.x;
          var pz = sample < 0 ? 0f : sample / 3 == 0 ? b.min.z :
            sample / 3 == 1 ? b.center.z : b.max.z;
          var world = lift.transform.TransformPoint(new(px, top, pz));
          var local = lift.transform.InverseTransformPoint(sets[i][s].ClosestPoint(world));
          // Only finite projected points that lie inside the padded slab band are kept.
          if (MotionAuthority.Finite(local) && local.y >= bottom - pad && local.y <= top + pad) points.Add(local);
        }
      }
    }
    foreach (var points in groups.Values) {
      // An island with no slab contact at all makes the capture fail.
      if (points.Count == 0) return false;
      fit.Groups.Add(points.ToArray());
    }
    return true;
  }
}
