/*
 * Collects the extents of points around a lift and derives the smallest frame size, in
 * quarter-metre steps, that keeps them inside, for shape codes 0–2. Call Add for every point
 * before the size queries; a single non-finite point marks the whole fit invalid. Fits, Range and
 * Choose then check, bound or pick a width and depth, also consulting an optional LiftSupportFit.
 * Shape 1 keeps width and depth separate, while shapes 0 and 2 use one size for both.
 */
using System;
using UnityEngine;
using DynamicMotionShared;

namespace DynamicPlatforms
{
  internal sealed class LiftFrameFit
  {
    internal bool Valid = true;
    internal LiftSupportFit Support;
    float x, z, diagonal, lowY = float.PositiveInfinity,
      highY = float.NegativeInfinity;
    internal void Add(Vector3 point)
    {
      if (!MotionAuthority.Finite(point)) { Valid = false; return; }
      float ax = Math.Abs(point.x), az = Math.Abs(point.z);
      x = Math.Max(x, ax);
      z = Math.Max(z, az);
      // This is the point's reach along a 45° axis, which shape 2 also has to cover.
      diagonal = Math.Max(diagonal, (ax + az) / (float)Math.Sqrt(2D));
      lowY = Math.Min(lowY, point.y);
      highY = Math.Max(highY, point.y);
    }
    /// <summary>
    /// With no points, every height range fits; the 1e-5 margin absorbs float error at the bounds.
    /// </summary>
    internal bool FitsHeight(float bottom, float top) =>
      Valid && (float.IsPositiveInfinity(lowY)
        || lowY >= bottom - .00001F && highY <= top + .00001F);
    /// <summary>
    /// If radius minus allowance is 1.1, then 2.2 rounds up to 2.25; at exactly 1.0 the small
    /// subtraction keeps 2.0 from rounding up to 2.25. The result is never below 1.
    /// </summary>
    static float Dimension(float radius) =>
      Math.Max(1, (float)Math.Ceiling((2D * (radius - LiftPlatform.BuildAllowance) - .00001D) * 4D) / 4F);
    internal float MinimumWidth(int shape) =>
      Math.Max(Dimension(shape == 2 ? Math.Max(Math.Max(x, z), diagonal)
        : shape == 1 ? x : Math.Max(x, z)),
        shape != 1 && Support != null ? Support.MinimumWidth(shape, 0) : 1F);
    internal float MinimumDepth => Dimension(z);
    /// <summary>
    /// The signature changes whenever validity or any minimum changes.
    /// </summary>
    internal string Signature =>
      Valid + "|" + MinimumWidth(0) + "|" + MinimumWidth(1) + "|" + MinimumWidth(2)
      + "|" + MinimumDepth;
    internal bool Fits(int shape, float width, float depth)
    {
      if (!Valid || shape < 0 || shape > 2 || !MotionAuthority.Finite(width)
        || !MotionAuthority.Finite(depth)
        || width < MinimumWidth(shape)
        || (shape == 1 ? depth < MinimumDepth : width < MinimumDepth))
        return false;
      return Support == null || Support.Fits(shape, width, depth);
    }
    /// <summary>
    /// With current 2.3 and limit 4 the result is 4; with current 5.1 and limit 4 it is 5.0, so an
    /// existing oversize frame stays within range.
    /// </summary>
    static float Maximum(float current, float limit) =>
      (float)Math.Floor(Math.Max(current, limit) * 4D + .00001D) / 4F;
    internal void Range(int shape, float currentWidth, float currentDepth,
      float limit, out float minWidth, out float maxWidth,
      out float minDepth, out float maxDepth)
    {
      minWidth = MinimumWidth(shape);
      minDepth = MinimumDepth;
      if (shape == 1 && Support != null)
      {
        // For shape 1 with a support, each minimum depends on the other current dimension.
        minWidth = Math.Max(minWidth, Support.MinimumWidth(shape, currentDepth));
        minDepth = Math.Max(minDepth, Support.MinimumDepth(currentWidth));
      }
      maxWidth = Maximum(currentWidth, limit);
      maxDepth = Maximum(currentDepth, limit);
      // Shapes other than 1 share one maximum, the smaller of the two.
      if (shape != 1) { maxWidth = maxDepth = Math.Min(maxWidth, maxDepth); }
    }
    internal bool Choose(int shape, float currentWidth, float currentDepth,
      float limit, out float width, out float depth)
    {
      float minWidth, maxWidth, minDepth, maxDepth;
      Range(shape, currentWidth, currentDepth, limit, out minWidth, out maxWidth,
        out minDepth, out maxDepth);
      width = Math.Max(minWidth, Math.Min(currentWidth, maxWidth));
      depth = shape == 1 ? Math.Max(minDepth, Math.Min(currentDepth, maxDepth)) : width;
      if (shape == 1 && (!MotionAuthority.Finite(width)
        || !MotionAuthority.Finite(depth) || !Fits(shape, width, depth)))
      {
        // If the clamped shape 1 size fails, fall back to the square minimum, widened to cover x.
        float minimum = Math.Max(MinimumWidth(0), MinimumDepth);
        width = Math.Max(Dimension(x), minimum);
        depth = Math.Max(MinimumDepth, minimum);
      }
      // Succeeds only when the chosen size both fits and stays within the maxima.
      return shape >= 0 && shape <= 2 && Fits(shape, width, depth)
        && width <= maxWidth && depth <= maxDepth;
    }
  }
}
