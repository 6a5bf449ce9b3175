/*
 * Describes a platform footprint centred on the local origin: Octagon is a regular octagon
 * measured flat side to flat side, and every other kind is a half-width by half-Z box, with Depth
 * used only for Rectangle. Outline yields the counter-clockwise corners that the snap-point,
 * grid-line and slab builders all start from, and Clip depends on that winding. Contains is the
 * matching point test, with a margin that grows or shrinks the shape. Grid settings are clamped
 * first, and the bounding radius sizes the lattice that is rotated and then clipped or filtered.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicPlatforms
{
    /// <summary>Authored polygon platform footprint</summary>
    internal struct PlatformFootprint
    {
        internal PlatformShapeKind Shape;
        internal float Width, Depth;

        internal PlatformFootprint(PlatformShapeKind shape, float width, float depth)
        {
            this.Shape = shape;
            this.Width = Mathf.Max(0.5f, width);
            // Both sizes are at least 0.5, and a non-rectangle ignores the depth argument and
            // copies the width.
            this.Depth = shape == PlatformShapeKind.Rectangle ? Mathf.Max(0.5f, depth) : this.Width;
        }

        internal float HalfX => Width * 0.5f;
        internal float HalfZ => (Shape == PlatformShapeKind.Rectangle ? Depth : Width) * 0.5f;

        /// <summary>
        /// Grows each side by margin, so width 4 with margin 0.25 gives 4.5; the constructor's 0.5
        /// floor still applies when a negative margin shrinks it.
        /// </summary>
        internal PlatformFootprint Expanded(float margin) =>
            new PlatformFootprint(Shape, Width + margin * 2f, Depth + margin * 2f);

        private static readonly float Root2 = Mathf.Sqrt(2f);

        /// <summary>
        /// Side length is twice the half width times tan 22.5°, so width 4 gives about 1.66.
        /// </summary>
        internal float OctagonSide => Width * Mathf.Tan(Mathf.PI / 8f);

        internal bool Contains(float x, float z, float margin)
        {
            float ax = Mathf.Abs(x);
            float az = Mathf.Abs(z);
            if (Shape == PlatformShapeKind.Octagon)
            {
                // all eight half-planes |x| <= s, |z| <= s, |x| + |z| <= s*sqrt(2)
                float s = HalfX + margin;
                // When a negative margin uses up the half width, s > 0 rejects every point.
                // Example: width 4 gives s = 2, and (1.5, 1.5) passes both axis tests, but 3
                // exceeds 2.83, so it lies outside a diagonal side.
                return s > 0f && ax <= s && az <= s && ax + az <= s * Root2;
            }
            return ax <= HalfX + margin && az <= HalfZ + margin;
        }

        /// <summary>Outline vertices, counter-clockwise from +X</summary>
        internal List<Vector2> Outline()
        {
            var points = new List<Vector2>();
            if (Shape == PlatformShapeKind.Octagon)
            {
                float r = HalfX / Mathf.Cos(Mathf.PI / 8f);   // circumradius, flat sides parallel to X and Z
                for (int i = 0; i < 8; i++)
                {
                    // Vertices at 22.5°, 67.5° and so on put each edge's midpoint on an axis or a
                    // diagonal, which matches the half-planes tested in Contains.
                    float a = (22.5f + 45f * i) * Mathf.Deg2Rad;
                    points.Add(new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r));
                }
                return points;
            }

            // Rectangle corners also run counter-clockwise, starting from the -X, -Z corner.
            points.Add(new Vector2(-HalfX, -HalfZ));
            points.Add(new Vector2(HalfX, -HalfZ));
            points.Add(new Vector2(HalfX, HalfZ));
            points.Add(new Vector2(-HalfX, HalfZ));
            return points;
        }

        /// <summary>
        /// The half diagonal also encloses the octagon's corners: its circumradius is about 1.08
        /// times the half width, while the half diagonal is 1.41 times.
        /// </summary>
        private float BoundingRadius => Mathf.Sqrt(HalfX * HalfX + HalfZ * HalfZ) + 0.01f;

        /// <summary>Marks acceptable for the grid placement preview, already rotated and clipped</summary>
        internal List<Vector2> SnapPoints(PlatformGrid grid, out List<bool> isEdge, out bool capped)
        {
            grid = grid.Clamped();
            var points = new List<Vector2>();
            isEdge = new List<bool>();
            capped = false;
            var outline = Outline();

            if (grid.Edges)
            {
                for (int i = 0; i < outline.Count; i++)
                {
                    Vector2 a = outline[i];
                    Vector2 b = outline[(i + 1) % outline.Count];
                    float length = Vector2.Distance(a, b);
                    // Each edge adds its start corner, points every Spacing along it stopping 0.05
                    // short of the end, and its midpoint. For example, length 3 with spacing 1
                    // adds t = 0, 1, 2 and 1.5. The end corner arrives as the next edge's start.
                    AddUnique(points, isEdge, a, true, ref capped);
                    for (float t = grid.Spacing; t < length - 0.05f; t += grid.Spacing)
                        AddUnique(points, isEdge, Vector2.Lerp(a, b, t / length), true, ref capped);
                    AddUnique(points, isEdge, (a + b) * 0.5f, true, ref capped);
                }
            }

            if (grid.Inner)
            {
                var rot = Quaternion.Euler(0f, 0f, grid.Angle);
                // For example, radius 2.84 with spacing 1 gives 4 steps, so up to 9 by 9 lattice
                // candidates are tested.
                int steps = Mathf.CeilToInt(BoundingRadius / grid.Spacing) + 1;
                for (int i = -steps; i <= steps && !capped; i++)
                    for (int j = -steps; j <= steps && !capped; j++)
                    {
                        // Offsets shift the lattice before the Z rotation turns it by Angle
                        // degrees within the footprint plane.
                        Vector2 p = rot * new Vector2(i * grid.Spacing + grid.OffsetX, j * grid.Spacing + grid.OffsetZ);
                        // The -0.02 margin keeps only lattice points at least 0.02 inside the
                        // outline.
                        if (Contains(p.x, p.y, -0.02f))
                            AddUnique(points, isEdge, p, false, ref capped);
                    }
            }
            return points;
        }

        private static void AddUnique(List<Vector2> points, List<bool> isEdge, Vector2 p, bool edge, ref bool capped)
        {
            // A point within 0.1 of an existing one is dropped without affecting capped. A new
            // point past MaxSnapPoints sets capped, which ends the lattice loops, while the edge
            // loop keeps running and every further new point is refused. Each call scans the whole
            // list.
            foreach (var existing in points)
                if ((existing - p).sqrMagnitude < 0.01f) return;
            if (points.Count >= PlatformGrid.MaxSnapPoints)
            {
                capped = true;
                return;
            }
            points.Add(p);
            isEdge.Add(edge);
        }

        /// <summary>Grid lines clipped to the footprint, for the authoring overlay</summary>
        internal List<GridLine> GridLines(PlatformGrid grid)
        {
            grid = grid.Clamped();
            var lines = new List<GridLine>();
            var outline = Outline();
            var rot = Quaternion.Euler(0f, 0f, grid.Angle);
            // Lines run one spacing past the bounding radius in each direction, so after rotation
            // they still cross the whole outline before clipping.
            float reach = BoundingRadius + grid.Spacing;
            int steps = Mathf.CeilToInt(reach / grid.Spacing) + 1;
            for (int axis = 0; axis < 2; axis++)
                for (int s = -steps; s <= steps; s++)
                {
                    // Axis 0 gives lines of constant x running along z, axis 1 gives lines of
                    // constant z; the offset is added before rotation.
                    float across = s * grid.Spacing + (axis == 0 ? grid.OffsetX : grid.OffsetZ);
                    var from = axis == 0 ? new Vector2(across, -reach) : new Vector2(-reach, across);
                    var to = axis == 0 ? new Vector2(across, reach) : new Vector2(reach, across);
                    from = rot * from;
                    to = rot * to;
                    if (!Clip(outline, from, to, out var a, out var b)) continue;
                    float metres = s * grid.Spacing / 2f;
                    // Major depends only on the lattice index: s times spacing must lie within
                    // 0.02 of a multiple of 2. With spacing 0.5, s = 4 is major and s = 2 is
                    // minor, whatever the offset.
                    bool major = Mathf.Abs(metres - Mathf.Round(metres)) < 0.01f;
                    lines.Add(new GridLine { A = a, B = b, Major = major });
                }
            return lines;
        }

        // Liang-Barsky clip of a segment to a convex polygon
        private static bool Clip(List<Vector2> polygon, Vector2 p0, Vector2 p1, out Vector2 a, out Vector2 b)
        {
            float t0 = 0f, t1 = 1f;
            var delta = p1 - p0;
            for (int i = 0; i < polygon.Count; i++)
            {
                var one = polygon[i];
                var two = polygon[(i + 1) % polygon.Count];
                var inward = new Vector2(-(two.y - one.y), two.x - one.x);   // outline is CCW, so this points inwards
                // Distance is positive when p0 is inside this edge. A positive facing means the
                // segment enters across the edge, so t raises the start; otherwise it leaves, and
                // t lowers the end.
                float distance = Vector2.Dot(inward, p0 - one);
                float facing = Vector2.Dot(inward, delta);
                if (Mathf.Abs(facing) < 1e-6f)
                {
                    if (distance < 0f) { b = a = Vector2.zero; return false; }   // parallel and outside
                    continue;
                }
                float t = -distance / facing;
                if (facing > 0f) t0 = Mathf.Max(t0, t);
                else t1 = Mathf.Min(t1, t);
                if (t0 > t1) { b = a = Vector2.zero; return false; }
            }
            a = p0 + delta * t0;
            b = p0 + delta * t1;
            // Clipped pieces shorter than 0.01 are discarded.
            return (b - a).sqrMagnitude > 0.0001f;
        }

        /// <summary>Top slab, local Y 0..-thickness</summary>
        internal Mesh BuildSlab(float thickness)
        {
            var outline = Outline();
            int n = outline.Count;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();

            vertices.Add(new Vector3(0f, 0f, 0f));           // centroid top
            foreach (var p in outline)
                vertices.Add(new Vector3(p.x, 0f, p.y));
            vertices.Add(new Vector3(0f, -thickness, 0f));   // centroid bottom
            foreach (var p in outline)
                vertices.Add(new Vector3(p.x, -thickness, p.y));

            // Vertex layout is 0 top centre, 1..n top ring, n+1 bottom centre and n+2..2n+1 bottom
            // ring, so centreB plus a top ring index gives the vertex directly below.
            int centreB = n + 1;
            for (int i = 0; i < n; i++)
            {
                int t0 = 1 + i;
                int t1 = 1 + (i + 1) % n;
                triangles.Add(0); triangles.Add(t1); triangles.Add(t0);                 // top
                triangles.Add(centreB); triangles.Add(centreB + t0); triangles.Add(centreB + t1); // underside
                triangles.Add(t0); triangles.Add(t1); triangles.Add(centreB + t1);      // side
                triangles.Add(t0); triangles.Add(centreB + t1); triangles.Add(centreB + t0);
            }

            var mesh = new Mesh { name = "DP_PlatformSlab" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // Top and side triangles share the ring vertices, so recalculated normals are averaged
            // across the rim and the edges shade smoothly.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
