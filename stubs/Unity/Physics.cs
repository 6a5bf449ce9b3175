// Stand-in for UnityEngine's physics: colliders as plain shapes read live from their transforms, Rigidbody without dynamics, layers by name, and the Physics queries (overlap, raycast, penetration, closest point).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Collide, which makes a query hit triggers whatever the global setting; this
    /// stub has no such member.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    /// <summary>
    /// Unity also has Extrapolate; here the value is only stored, as nothing is simulated.
    /// </summary>
    public enum RigidbodyInterpolation { None, Interpolate }

    /// <summary>
    /// Only the two static lookups exist here; Unity's LayerMask also carries a value field,
    /// converts to and from int and offers LayerToName.
    /// </summary>
    public struct LayerMask
    {
        // A fixed table of named layers: Unity's built-in ones, then those the plug-in and the game ask for.
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table, whereas Unity reads them from the project's
            // layer settings; a name missing here gives -1 from NameToLayer and adds no bit in
            // GetMask.
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[8] = "character"; names[9] = "piece"; names[10] = "piece_nonsolid"; names[11] = "terrain"; names[12] = "item";
            names[13] = "static_solid"; names[14] = "vehicle"; names[15] = "ghost";
        }

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            foreach (var name in layerNames ?? new string[0])
            {
                int layer = NameToLayer(name);
                if (layer >= 0) result |= 1 << layer;
            }
            return result;
        }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        [SerializeField] internal bool m_IsTrigger;

        public Collider() { Physics.Register(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        /// <summary>The nearest Rigidbody on this object or up its parents.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t; t = t.parentTransform)
                {
                    var body = t.gameObject.GetComponent<Rigidbody>();
                    if (body) return body;
                }
                return null;
            }
        }

        /// <summary>World axis-aligned bounds; empty when the collider is disabled or inactive, as in Unity.</summary>
        public Bounds bounds
        {
            get
            {
                if (!m_Enabled || !gameObject || !gameObject.activeInHierarchy) return default;
                return WorldBounds(transform.localToWorldMatrix);
            }
        }

        /// <summary>The point on the collider nearest to position; a point inside returns itself.</summary>
        public Vector3 ClosestPoint(Vector3 position) => ClosestPointAt(transform.localToWorldMatrix, position);

        internal bool Queryable => Alive(this) && m_Enabled && gameObject && gameObject.activeInHierarchy && !gameObject.building;

        // The shape in collider-local space as a box (center and size); for meshes their local bounds.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Bounds WorldBounds(Matrix4x4 m) => Obb.From(m, LocalBox).Aabb();
        internal virtual Vector3 ClosestPointAt(Matrix4x4 m, Vector3 p) => Obb.From(m, LocalBox).ClosestPoint(p);
        internal virtual bool Raycast(Matrix4x4 m, Vector3 origin, Vector3 dir, float max, out float t, out Vector3 normal) => Obb.From(m, LocalBox).Raycast(origin, dir, max, out t, out normal);
        internal virtual bool OverlapsBox(Matrix4x4 m, Obb query) => !Convex.Separated(Convex.FromObb(Obb.From(m, LocalBox)), Convex.FromObb(query));
        /// <summary>The convex shape used by ComputePenetration.</summary>
        internal virtual Convex PenetrationShape(Matrix4x4 m) => Convex.FromObb(Obb.From(m, LocalBox));
    }

    public class BoxCollider : Collider
    {
        [SerializeField] internal Vector3 m_Center;
        [SerializeField] internal Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Bounds LocalBox => new Bounds(m_Center, m_Size);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] internal Vector3 m_Center;
        [SerializeField] internal float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        /// <summary>
        /// SphereCollider overrides no PenetrationShape, so ComputePenetration treats a sphere as
        /// the cube around it, unlike Unity, which uses the true sphere.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(m_Center, Vector3.one * (2f * m_Radius));

        void World(Matrix4x4 m, out Vector3 c, out float r)
        {
            c = m.MultiplyPoint3x4(m_Center);
            var s = m.lossyScale;
            r = Mathf.Abs(m_Radius) * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
        internal override Bounds WorldBounds(Matrix4x4 m) { World(m, out var c, out var r); return new Bounds(c, Vector3.one * (2f * r)); }
        internal override Vector3 ClosestPointAt(Matrix4x4 m, Vector3 p)
        {
            World(m, out var c, out var r);
            var d = p - c;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }
        internal override bool Raycast(Matrix4x4 m, Vector3 origin, Vector3 dir, float max, out float t, out Vector3 normal)
        {
            World(m, out var c, out var r);
            return Shapes.RaySphere(origin, dir, max, c, r, out t, out normal);
        }
        internal override bool OverlapsBox(Matrix4x4 m, Obb query)
        {
            World(m, out var c, out var r);
            return (query.ClosestPoint(c) - c).sqrMagnitude <= r * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] internal Vector3 m_Center;
        [SerializeField] internal float m_Radius = 0.5f;
        [SerializeField] internal float m_Height = 2f;
        [SerializeField] internal int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }
        /// <summary>
        /// CapsuleCollider overrides neither Raycast, OverlapsBox nor PenetrationShape, so those
        /// treat the capsule as this box with square corners, while Unity tests the rounded
        /// capsule; only bounds and ClosestPoint use the true capsule here.
        /// </summary>
        internal override Bounds LocalBox
        {
            get
            {
                var size = Vector3.one * (2f * m_Radius);
                size[m_Direction] = Mathf.Max(m_Height, 2f * m_Radius);
                return new Bounds(m_Center, size);
            }
        }

        void World(Matrix4x4 m, out Vector3 a, out Vector3 b, out float r)
        {
            var s = m.lossyScale;
            int i1 = (m_Direction + 1) % 3, i2 = (m_Direction + 2) % 3;
            r = Mathf.Abs(m_Radius) * Mathf.Max(Mathf.Abs(s[i1]), Mathf.Abs(s[i2]));
            var axis = Vector3.zero;
            axis[m_Direction] = 1f;
            var worldAxis = m.MultiplyVector(axis);
            float half = Mathf.Max(0f, Mathf.Abs(m_Height * s[m_Direction]) * 0.5f - r);
            var c = m.MultiplyPoint3x4(m_Center);
            var u = worldAxis.sqrMagnitude > 0f ? worldAxis.normalized : Vector3.up;
            a = c - u * half; b = c + u * half;
        }
        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            World(m, out var a, out var b, out var r);
            var result = new Bounds(a, Vector3.one * (2f * r));
            result.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return result;
        }
        internal override Vector3 ClosestPointAt(Matrix4x4 m, Vector3 p)
        {
            World(m, out var a, out var b, out var r);
            var c = Shapes.ClosestOnSegment(a, b, p);
            var d = p - c;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] internal Mesh m_Mesh;
        [SerializeField] internal bool m_Convex;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get => m_Convex; set => m_Convex = value; }
        internal override Bounds LocalBox => m_Mesh ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        bool HasTriangles => m_Mesh && m_Mesh.m_Triangles.Length >= 3 && m_Mesh.m_Vertices.Length > 0;

        internal override Bounds WorldBounds(Matrix4x4 m)
        {
            if (!m_Mesh || m_Mesh.m_Vertices.Length == 0) return base.WorldBounds(m);
            var first = m.MultiplyPoint3x4(m_Mesh.m_Vertices[0]);
            var result = new Bounds(first, Vector3.zero);
            foreach (var v in m_Mesh.m_Vertices) result.Encapsulate(m.MultiplyPoint3x4(v));
            return result;
        }

        Vector3[] WorldVertices(Matrix4x4 m)
        {
            var src = m_Mesh.m_Vertices;
            var result = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++) result[i] = m.MultiplyPoint3x4(src[i]);
            return result;
        }

        internal override bool Raycast(Matrix4x4 m, Vector3 origin, Vector3 dir, float max, out float t, out Vector3 normal)
        {
            if (!HasTriangles) return base.Raycast(m, origin, dir, max, out t, out normal);
            var points = WorldVertices(m);
            var tris = m_Mesh.m_Triangles;
            // A convex collider is its hull: hits count only where the ray enters it (outward faces
            // judged from the centre). A concave one is hit on front faces only, as queriesHitBackfaces is off.
            var centre = Vector3.zero;
            if (m_Convex) { foreach (var p in points) centre += p; centre /= points.Length; }
            bool found = false;
            t = max; normal = Vector3.zero;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = points[tris[i]], b = points[tris[i + 1]], c = points[tris[i + 2]];
                var n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-20f) continue;
                n = n.normalized;
                if (m_Convex && Vector3.Dot(n, a - centre) < 0f) n = -n;
                if (Vector3.Dot(n, dir) >= 0f) continue;
                if (Shapes.RayTriangle(origin, dir, a, b, c, out float hit) && hit <= t)
                {
                    t = hit; normal = n; found = true;
                }
            }
            return found;
        }

        internal override bool OverlapsBox(Matrix4x4 m, Obb query)
        {
            if (!HasTriangles) return base.OverlapsBox(m, query);
            var box = Convex.FromObb(query);
            if (m_Convex) return !Convex.Separated(HullShape(m), box);
            var points = WorldVertices(m);
            var tris = m_Mesh.m_Triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
                if (!Convex.Separated(Convex.Triangle(points[tris[i]], points[tris[i + 1]], points[tris[i + 2]]), box)) return true;
            return false;
        }

        Convex HullShape(Matrix4x4 m)
        {
            var points = WorldVertices(m);
            var tris = m_Mesh.m_Triangles;
            var shape = new Convex(points);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = points[tris[i]], b = points[tris[i + 1]], c = points[tris[i + 2]];
                shape.AddAxis(Vector3.Cross(b - a, c - a));
                shape.AddEdge(b - a); shape.AddEdge(c - b); shape.AddEdge(a - c);
            }
            return shape;
        }

        /// <summary>
        /// A concave mesh, or a convex one without triangles, falls back to its bounds box here;
        /// Unity's ComputePenetration accepts a concave MeshCollider against a primitive or convex
        /// one and tests its triangles.
        /// </summary>
        internal override Convex PenetrationShape(Matrix4x4 m) => m_Convex && HasTriangles ? HullShape(m) : base.PenetrationShape(m);
    }

    /// <summary>
    /// Nothing is simulated: velocity and useGravity are only stored, and no physics step moves the
    /// body between frames as it would in Unity.
    /// </summary>
    public class Rigidbody : Component
    {
        [SerializeField] internal bool m_IsKinematic;
        [SerializeField] internal bool m_UseGravity = true;
        [SerializeField] internal RigidbodyInterpolation m_Interpolation;
        [SerializeField] internal Vector3 m_Velocity;

        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public RigidbodyInterpolation interpolation { get => m_Interpolation; set => m_Interpolation = value; }
        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Both moves write the transform at once, whereas Unity applies MovePosition and
        /// MoveRotation during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        static readonly List<Collider> colliders = new List<Collider>();

        static Physics() { EngineLoop.Resetting += () => colliders.Clear(); }

        internal static void Register(Collider collider) => colliders.Add(collider);

        /// <summary>Colliders a query may see: alive, enabled, on an active object, in the mask, triggers as asked.</summary>
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            colliders.RemoveAll(c => c.destroyed);
            var result = new List<Collider>();
            foreach (var c in colliders)
            {
                if (!c.Queryable || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // UseGlobal always lets triggers through here, whereas Unity follows
                // Physics.queriesHitTriggers, which is true by default.
                if (c.m_IsTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// The body is empty because each query reads transforms live through localToWorldMatrix,
        /// so there is nothing to push; Unity copies pending transform changes into the physics
        /// scene here.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>The nearest hit along the ray; colliders the ray starts inside are not hit, as in Unity.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f || float.IsNaN(maxDistance)) return false;
            var dir = direction.normalized;
            bool found = false;
            float best = maxDistance;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.Raycast(c.transform.localToWorldMatrix, origin, dir, best, out float t, out var normal) || t > best) continue;
                if (found && t == best) continue;
                best = t; found = true;
                hitInfo = new RaycastHit { m_Point = origin + dir * t, m_Normal = normal, m_Distance = t, m_Collider = c };
            }
            return found;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            var query = Obb.From(Matrix4x4.TRS(center, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f));
            int count = 0;
            foreach (var c in Candidates(mask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if (c.OverlapsBox(c.transform.localToWorldMatrix, query)) results[count++] = c;
            }
            return count;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = Obb.From(Matrix4x4.TRS(center, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f));
            return Candidates(layerMask, queryTriggerInteraction).FindAll(c => c.OverlapsBox(c.transform.localToWorldMatrix, query)).ToArray();
        }

        /// <summary>
        /// Separating-axis test of the two shapes at the given poses; when they overlap, direction and distance
        /// give the shortest move of colliderA that separates them. Touching shapes do not count.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!colliderA || !colliderB) return false;
            var a = colliderA.PenetrationShape(Matrix4x4.TRS(positionA, rotationA, colliderA.transform.lossyScale));
            var b = colliderB.PenetrationShape(Matrix4x4.TRS(positionB, rotationB, colliderB.transform.lossyScale));
            return Convex.Penetration(a, b, out direction, out distance);
        }
    }

    /// <summary>An oriented box: centre and three half-extent vectors.</summary>
    internal struct Obb
    {
        internal Vector3 Center, X, Y, Z;

        internal static Obb From(Matrix4x4 m, Bounds local)
        {
            var e = local.extents;
            return new Obb
            {
                Center = m.MultiplyPoint3x4(local.center),
                X = m.MultiplyVector(new Vector3(e.x, 0f, 0f)),
                Y = m.MultiplyVector(new Vector3(0f, e.y, 0f)),
                Z = m.MultiplyVector(new Vector3(0f, 0f, e.z)),
            };
        }

        internal Vector3 Half(int i) => i == 0 ? X : i == 1 ? Y : Z;

        internal Vector3[] Corners()
        {
            var result = new Vector3[8];
            for (int i = 0; i < 8; i++)
                result[i] = Center + ((i & 1) == 0 ? -X : X) + ((i & 2) == 0 ? -Y : Y) + ((i & 4) == 0 ? -Z : Z);
            return result;
        }

        internal Bounds Aabb()
        {
            var ext = new Vector3(Mathf.Abs(X.x) + Mathf.Abs(Y.x) + Mathf.Abs(Z.x), Mathf.Abs(X.y) + Mathf.Abs(Y.y) + Mathf.Abs(Z.y), Mathf.Abs(X.z) + Mathf.Abs(Y.z) + Mathf.Abs(Z.z));
            return new Bounds(Center, ext * 2f);
        }

        internal Vector3 ClosestPoint(Vector3 p)
        {
            var d = p - Center;
            var result = Center;
            for (int i = 0; i < 3; i++)
            {
                var h = Half(i);
                float len = h.magnitude;
                if (len < 1e-12f) continue;
                var u = h / len;
                result += u * Mathf.Clamp(Vector3.Dot(d, u), -len, len);
            }
            return result;
        }

        /// <summary>Slab test in the box's frame; a ray starting inside does not hit.</summary>
        internal bool Raycast(Vector3 origin, Vector3 dir, float max, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            var d = origin - Center;
            for (int i = 0; i < 3; i++)
            {
                var h = Half(i);
                float len = h.magnitude;
                if (len < 1e-12f) return false;
                var u = h / len;
                float o = Vector3.Dot(d, u), v = Vector3.Dot(dir, u);
                if (Mathf.Abs(v) < 1e-12f)
                {
                    if (o < -len || o > len) return false;
                    continue;
                }
                float t1 = (-len - o) / v, t2 = (len - o) / v;
                var n = -u;
                if (t1 > t2) { (t1, t2) = (t2, t1); n = u; }
                if (t1 > tMin) { tMin = t1; normal = n; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (tMin < 0f || tMin > max) return false;
            t = tMin;
            return true;
        }
    }

    /// <summary>A convex point set with its candidate separating axes (face normals and edge directions).</summary>
    internal sealed class Convex
    {
        internal readonly Vector3[] Points;
        internal readonly List<Vector3> Axes = new List<Vector3>();
        internal readonly List<Vector3> Edges = new List<Vector3>();

        internal Convex(Vector3[] points) { Points = points; }

        static void AddUnique(List<Vector3> list, Vector3 v)
        {
            if (v.sqrMagnitude < 1e-16f) return;
            v = v.normalized;
            foreach (var existing in list) if (Mathf.Abs(Vector3.Dot(existing, v)) > 0.99999f) return;
            list.Add(v);
        }
        internal void AddAxis(Vector3 v) => AddUnique(Axes, v);
        internal void AddEdge(Vector3 v) => AddUnique(Edges, v);

        internal static Convex FromObb(Obb box)
        {
            var shape = new Convex(box.Corners());
            shape.AddAxis(Vector3.Cross(box.Y, box.Z)); shape.AddAxis(Vector3.Cross(box.Z, box.X)); shape.AddAxis(Vector3.Cross(box.X, box.Y));
            shape.AddEdge(box.X); shape.AddEdge(box.Y); shape.AddEdge(box.Z);
            // A flat box still separates along its own axes.
            shape.AddAxis(box.X); shape.AddAxis(box.Y); shape.AddAxis(box.Z);
            return shape;
        }

        internal static Convex Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            var shape = new Convex(new[] { a, b, c });
            shape.AddAxis(Vector3.Cross(b - a, c - a));
            shape.AddEdge(b - a); shape.AddEdge(c - b); shape.AddEdge(a - c);
            return shape;
        }

        static void Project(Vector3[] points, Vector3 axis, out float min, out float max)
        {
            min = float.PositiveInfinity; max = float.NegativeInfinity;
            foreach (var p in points)
            {
                float d = Vector3.Dot(p, axis);
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }

        IEnumerable<Vector3> AxesWith(Convex other)
        {
            foreach (var a in Axes) yield return a;
            foreach (var a in other.Axes) yield return a;
            foreach (var e in Edges)
                foreach (var f in other.Edges)
                {
                    var n = Vector3.Cross(e, f);
                    if (n.sqrMagnitude > 1e-10f) yield return n.normalized;
                }
        }

        /// <summary>True when some axis separates the shapes (touching counts as overlapping).</summary>
        internal static bool Separated(Convex a, Convex b)
        {
            foreach (var axis in a.AxesWith(b))
            {
                Project(a.Points, axis, out float minA, out float maxA);
                Project(b.Points, axis, out float minB, out float maxB);
                if (maxA < minB - 1e-6f || maxB < minA - 1e-6f) return true;
            }
            return false;
        }

        /// <summary>Minimum translation of a out of b; false when they are apart or only touching.</summary>
        internal static bool Penetration(Convex a, Convex b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            float best = float.PositiveInfinity;
            Vector3 bestDir = Vector3.zero;
            foreach (var axis in a.AxesWith(b))
            {
                Project(a.Points, axis, out float minA, out float maxA);
                Project(b.Points, axis, out float minB, out float maxB);
                float pushPositive = maxB - minA, pushNegative = maxA - minB;
                if (pushPositive <= 1e-5f || pushNegative <= 1e-5f) return false;
                if (pushPositive < best) { best = pushPositive; bestDir = axis; }
                if (pushNegative < best) { best = pushNegative; bestDir = -axis; }
            }
            if (float.IsInfinity(best)) return false;
            direction = bestDir; distance = best;
            return true;
        }
    }

    internal static class Shapes
    {
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        internal static bool RaySphere(Vector3 origin, Vector3 dir, float max, Vector3 c, float r, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            var m = origin - c;
            float b = Vector3.Dot(m, dir), cc = m.sqrMagnitude - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f || b > 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > max) return false;
            normal = (origin + dir * t - c).normalized;
            return true;
        }

        /// <summary>Möller–Trumbore, both sides; the caller picks the faces.</summary>
        internal static bool RayTriangle(Vector3 origin, Vector3 dir, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            var p = Vector3.Cross(dir, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            var s = origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < -1e-6f || u > 1f + 1e-6f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(dir, q) * inv;
            if (v < -1e-6f || u + v > 1f + 1e-6f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
    }
}
