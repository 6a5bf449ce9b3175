/*
 * Collects flat, vertex-coloured overlay shapes in three parallel lists and turns them into a
 * single Unity mesh. Polygon, Line and Square append vertices at a caller-given height, with
 * triangle indices offset by the current vertex count, so any number of shapes can share one mesh.
 * Build copies the lists into a new Mesh but does not clear them, so a later Build also includes
 * every earlier shape.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DynamicPlatforms
{
    /// <summary>Tiny builder for the flat authoring/warning meshes</summary>
    internal sealed class OverlayMeshBuilder
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color> colours = new List<Color>();
        private readonly List<int> triangles = new List<int>();

        /// <summary>
        /// Fans the outline around a vertex at the local origin, not the outline's centroid, so it
        /// fills correctly only for convex outlines around the origin. The order centre, next,
        /// current reverses a counter-clockwise outline so the triangles face +Y.
        /// </summary>
        internal void Polygon(List<Vector2> outline, float y, Color colour)
        {
            int centre = vertices.Count;
            vertices.Add(new Vector3(0f, y, 0f));
            colours.Add(colour);
            foreach (var p in outline)
            {
                vertices.Add(new Vector3(p.x, y, p.y));
                colours.Add(colour);
            }
            for (int i = 0; i < outline.Count; i++)
            {
                triangles.Add(centre);
                triangles.Add(centre + 1 + (i + 1) % outline.Count);
                triangles.Add(centre + 1 + i);
            }
        }

        internal void Line(Vector2 a, Vector2 b, float y, float width, Color colour)
        {
            // Side is the direction turned a quarter left and scaled to half the width; if a
            // equals b the direction is zero and the quad collapses to a point.
            var dir = (b - a).normalized;
            var side = new Vector2(-dir.y, dir.x) * (width * 0.5f);
            Quad(a + side, b + side, b - side, a - side, y, colour);
        }

        /// <summary>Square mark, diamond=true gives a snap point their distinct shape</summary>
        internal void Square(Vector2 c, float size, float y, Color colour, bool diamond)
        {
            float h = size * 0.5f;
            if (diamond)
                Quad(c + new Vector2(0f, h), c + new Vector2(h, 0f), c + new Vector2(0f, -h), c + new Vector2(-h, 0f), y, colour);
            else
                Quad(c + new Vector2(-h, h), c + new Vector2(h, h), c + new Vector2(h, -h), c + new Vector2(-h, -h), y, colour);
        }

        /// <summary>
        /// Corners come in clockwise order seen from above, and the two triangles split the quad
        /// along a to c so both face +Y.
        /// </summary>
        private void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float y, Color colour)
        {
            int start = vertices.Count;
            vertices.Add(new Vector3(a.x, y, a.y));
            vertices.Add(new Vector3(b.x, y, b.y));
            vertices.Add(new Vector3(c.x, y, c.y));
            vertices.Add(new Vector3(d.x, y, d.y));
            for (int i = 0; i < 4; i++) colours.Add(colour);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
        }

        internal Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit before any data
            // is set.
            if (vertices.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
