/*
 * Describes, as JSON, a set of boxes tied to a geometry key. TryBox turns a solid BoxCollider into
 * a SurfaceBox in the lift's frame and sorts it into floor (Kind 0) or ramp (Kind 1). Build sorts
 * copies of the inputs, merges them until no pair combines, and stores an order-independent
 * signature of the inputs. Read accepts stored JSON only when it is valid and matches the geometry
 * key. Covers asks whether any stored box contains a shape. Text longer than 64000 characters is
 * refused both when reading and when building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicMotionShared
{
  [Serializable]
  internal sealed class SurfaceProfile
  {
    internal const int MaxInputs = 512;
    internal const int MaxBoxes = 128;
    /// <summary>
    /// Valid accepts only version 2, so JSON carrying any other version is rejected.
    /// </summary>
    public int Version = 2;
    public int MemberCount;
    public string Geometry;
    public string InputSignature;
    public SurfaceBox[] Boxes;

    internal bool Valid
    {
      get
      {
        return Version == 2 && MemberCount >= 0 && !string.IsNullOrEmpty(Geometry) &&
          !string.IsNullOrEmpty(InputSignature) && Boxes != null && Boxes.Length > 0 && Boxes.Length <= MaxBoxes &&
          Boxes.All(b => b != null && b.Valid);
      }
    }

    internal string Serialize()
    {
      return JsonUtility.ToJson(this);
    }

    /// <summary>
    /// Parse errors, invalid profiles and a geometry key that does not match all give null.
    /// </summary>
    internal static SurfaceProfile Read(string text, string geometry)
    {
      if (string.IsNullOrEmpty(text) || text.Length > 64000)
      {
        return null;
      }

      try
      {
        var profile = JsonUtility.FromJson<SurfaceProfile>(text);
        return profile != null && profile.Valid && profile.Geometry == geometry ? profile : null;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Sorting with an ordinal comparer makes the string independent of input order; duplicate
    /// boxes stay in the string.
    /// </summary>
    internal static string Signature(List<SurfaceBox> inputs)
    {
      return string.Join("|", inputs.Select(b => b.Signature).OrderBy(s => s, StringComparer.Ordinal));
    }

    /// <summary>
    /// Works on new SurfaceBox copies, so the caller's inputs are not changed by merging.
    /// </summary>
    internal static SurfaceProfile Build(string geometry, List<SurfaceBox> inputs)
    {
      if (inputs == null || inputs.Count == 0 || inputs.Count > MaxInputs ||
        inputs.Any(b => b == null || !b.Valid))
      {
        return null;
      }

      var boxes = inputs.OrderBy(b => b.Signature, StringComparer.Ordinal)
        .Select(b => new SurfaceBox { Center = b.Center, Size = b.Size, Yaw = b.Yaw, Kind = b.Kind }).ToList();
      bool changed;
      // Passes repeat until one full pass merges nothing. The inner loop counts down, so RemoveAt
      // does not skip the next box.
      do
      {
        changed = false;
        for (var left = 0; left < boxes.Count; left++)
        {
          for (var right = boxes.Count - 1; right > left; right--)
          {
            if (boxes[left].Merge(boxes[right]))
            {
              boxes.RemoveAt(right);
              changed = true;
            }
          }
        }
      }
      while (changed);

      // Merging may still leave more than 128 boxes; the build then fails.
      if (boxes.Count > MaxBoxes)
      {
        return null;
      }

      var profile = new SurfaceProfile
      {
        Geometry = geometry,
        InputSignature = Signature(inputs),
        Boxes = boxes.ToArray()
      };
      return profile.Valid && profile.Serialize().Length <= 64000 ? profile : null;
    }

    internal bool Covers(SurfaceBox shape)
    {
      return Boxes != null && Boxes.Any(b => b.Contains(shape));
    }

    /// <summary>
    /// Fails for triggers, non-box colliders, degenerate or skewed transforms, and boxes with no
    /// vertical axis.
    /// </summary>
    internal static bool TryBox(Collider collider, Matrix4x4 colliderToLift, out SurfaceBox result)
    {
      result = null;
      var box = collider as BoxCollider;
      if (box == null || box.isTrigger)
      {
        return false;
      }

      var origin = colliderToLift.MultiplyPoint3x4(box.center);
      var axes = new Vector3[3];
      var lengths = new float[3];
      for (var i = 0; i < 3; i++)
      {
        var direction = Vector3.zero;
        direction[i] = 1f;
        // Maps a unit step along each local axis to get that axis's direction and scale; lengths
        // holds the box's full extent along it.
        var transformed = colliderToLift.MultiplyPoint3x4(box.center + direction) - origin;
        var length = (float)Math.Sqrt(transformed.sqrMagnitude);
        if (length < 0.00001f || !MotionAuthority.Finite(transformed) || box.size[i] <= 0f)
        {
          return false;
        }

        axes[i] = transformed * (1f / length);
        lengths[i] = length * box.size[i];
      }

      for (var a = 0; a < 3; a++)
      {
        for (var b = a + 1; b < 3; b++)
        {
          // Skewed transforms give axes that are not perpendicular, and these are rejected.
          if (Mathf.Abs(Dot(axes[a], axes[b])) > 0.00001f)
          {
            return false;
          }
        }
      }

      var vertical = -1;
      for (var i = 0; i < 3; i++)
      {
        if (Mathf.Abs(axes[i].y) > 0.99999f)
        {
          vertical = i;
        }
      }

      if (vertical < 0)
      {
        return false;
      }

      var first = (vertical + 1) % 3;
      var second = (vertical + 2) % 3;
      if (Mathf.Abs(axes[first].y) > 0.00001f || Mathf.Abs(axes[second].y) > 0.00001f)
      {
        return false;
      }

      // Floor means a slab at most 0.6 tall with both sides at least 0.6; for example, 2 x 0.2 x 3
      // qualifies. Ramp means taller than 0.6 with one side at most 0.65 and the other at least
      // 0.65; for example, 0.4 x 3 x 2 qualifies.
      var isFloor = lengths[vertical] <= 0.6f && Mathf.Min(lengths[first], lengths[second]) >= 0.6f;
      var isRamp = lengths[vertical] > 0.6f && Mathf.Min(lengths[first], lengths[second]) <= 0.65f &&
        Mathf.Max(lengths[first], lengths[second]) >= 0.65f;
      if (!isFloor && !isRamp)
      {
        return false;
      }

      // A ramp's yaw follows its longer horizontal side; a floor's follows either side.
      var along = isFloor
        ? first
        : (lengths[first] >= lengths[second] ? first : second);
      // Gives the Y rotation that turns +X onto the chosen axis. Because the axis sign does not
      // matter, the result is folded into [-90, 90), and for floors further into [-45, 45). For
      // example, an axis along +Z gives -90, which a floor turns into 0.
      var yaw = (float)(Math.Atan2(-axes[along].z, axes[along].x) * 180.0 / Math.PI);
      while (yaw >= 90f)
      {
        yaw -= 180f;
      }

      while (yaw < -90f)
      {
        yaw += 180f;
      }

      if (isFloor)
      {
        if (yaw >= 45f)
        {
          yaw -= 90f;
        }

        if (yaw < -45f)
        {
          yaw += 90f;
        }
      }

      // Sums each axis's absolute projection in the yaw frame, giving the box's axis-aligned size
      // after undoing the yaw.
      var inverseYaw = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
      var liftSize = Vector3.zero;
      for (var i = 0; i < 3; i++)
      {
        var local = inverseYaw * axes[i];
        liftSize += new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z)) * lengths[i];
      }

      result = new SurfaceBox { Center = origin, Size = liftSize, Yaw = yaw, Kind = isFloor ? 0 : 1 };
      if (!result.Valid)
      {
        result = null;
        return false;
      }

      return true;
    }

    private static float Dot(Vector3 a, Vector3 b)
    {
      return a.x * b.x + a.y * b.y + a.z * b.z;
    }
  }
}
