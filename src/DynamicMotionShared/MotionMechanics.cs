/*
 * ColliderVisibility hides one object's renderers and turns off its solid colliders while it is
 * hidden or traveling. It remembers exactly what it turned off so that only those are restored,
 * and Maintain must keep being called because it refreshes the collider list every half second.
 * CollisionProfile gathers colliders, measured in a reference transform's local space by
 * TryLocalBounds, into a floor box held near a base box and up to four side wall boxes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicMotionShared
{
    internal sealed class ColliderVisibility
    {
        readonly GameObject root;
        /// <summary>
        /// Colliders this instance turned off; a true value means the collider is turned back on
        /// when it is released.
        /// </summary>
        readonly Dictionary<Collider, bool> masked = new Dictionary<Collider, bool>();
        readonly List<Renderer> renderers = new List<Renderer>();
        Collider[] colliders = new Collider[0];
        bool hidden, traveling, keepInteractive;
        Func<Collider, bool> travelCoverage;
        float nextDiscovery;

        internal ColliderVisibility(GameObject owner)
        {
            root = owner;
            Discover();
        }

        /// <summary>
        /// Includes inactive children. keepInteractive is set by any child Container or Door, or by
        /// a root-level component implementing Interactable.
        /// </summary>
        void Discover()
        {
            colliders = root ? root.GetComponentsInChildren<Collider>(true) : new Collider[0];
            keepInteractive = root && (root.GetComponentInChildren<Container>(true) ||
                root.GetComponentInChildren<Door>(true));
            if (root)
                foreach (var behaviour in root.GetComponents<MonoBehaviour>())
                    if (behaviour is Interactable) { keepInteractive = true; break; }
            nextDiscovery = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// coverage picks which colliders to mask while traveling; null masks every solid collider.
        /// </summary>
        internal void Travel(bool value, Func<Collider, bool> coverage = null)
        {
            traveling = value;
            travelCoverage = value ? coverage : null;
            Discover();
            Maintain();
        }

        /// <summary>
        /// Records only the renderers it turned off, so showing again leaves alone any that were
        /// already off.
        /// </summary>
        internal void Hide(bool value)
        {
            if (hidden == value) return;
            hidden = value;
            if (hidden)
            {
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                    if (renderer && renderer.enabled) { renderers.Add(renderer); renderer.enabled = false; }
            }
            else
            {
                foreach (var renderer in renderers) if (renderer) renderer.enabled = true;
                renderers.Clear();
            }
            Discover();
            Maintain();
        }

        /// <summary>
        /// With neither flag set, everything masked is restored. While traveling, an interactive
        /// object keeps its colliders so doors and containers stay usable; hiding always masks.
        /// </summary>
        internal void Maintain()
        {
            if (!hidden && !traveling)
            {
                // Restore only entries this mechanic masked.  Another system may own a collider's enabled value
                // after the mechanic touches it; unconditional restoration would overwrite that ownership.
                foreach (var pair in masked) if (pair.Key && pair.Value) pair.Key.enabled = true;
                masked.Clear();
                return;
            }
            if (Time.unscaledTime >= nextDiscovery) Discover();
            if (!(hidden || (traveling && !keepInteractive)))
            {
                foreach (var pair in masked) if (pair.Key && pair.Value) pair.Key.enabled = true;
                masked.Clear();
                return;
            }
            foreach (var collider in colliders)
            {
                if (!collider || collider.isTrigger) continue;
                var mask = hidden || travelCoverage == null || travelCoverage(collider);
                if (mask && collider.enabled)
                {
                    // A collider is recorded only once, when first masked; later passes just keep
                    // it off.
                    if (!masked.ContainsKey(collider)) masked[collider] = true;
                    collider.enabled = false;
                }
                else if (!mask && masked.TryGetValue(collider, out var wasEnabled))
                {
                    if (wasEnabled) collider.enabled = true;
                    masked.Remove(collider);
                }
            }
        }

        /// <summary>
        /// Colliders masked here still count, so callers see the object's real solid geometry even
        /// while it travels; triggers and inactive objects are left out.
        /// </summary>
        internal IEnumerable<Collider> Solids()
        {
            Discover();
            foreach (var collider in colliders)
                if (collider && !collider.isTrigger && collider.gameObject.activeInHierarchy &&
                    (collider.enabled || masked.ContainsKey(collider)))
                    yield return collider;
        }

        /// <summary>
        /// Hide(false) already runs Maintain, but traveling is cleared first so that pass restores
        /// every masked collider.
        /// </summary>
        internal void Restore()
        {
            traveling = false;
            Hide(false);
            Maintain();
        }
    }

    [Serializable]
    internal sealed class CollisionProfile
    {
        /// <summary>
        /// Wall indices: 0 is the -x side, 1 the +x side, 2 the -z end and 3 the +z end.
        /// </summary>
        public Vector3 FloorMin, FloorMax;
        public Vector3[] WallMin = new Vector3[4], WallMax = new Vector3[4];
        public bool[] Walls = new bool[4];
        public bool Complete = true;
        /// <summary>
        /// Set only by Base; the floor may grow at most margin beyond this box on x and z.
        /// </summary>
        Vector3 floorBaseMin, floorBaseMax;

        /// <summary>
        /// Complete turns false as soon as any collider cannot be measured, which invalidates the
        /// whole profile.
        /// </summary>
        internal bool Valid =>
            Complete && ValidBox(FloorMin, FloorMax) && WallMin != null && WallMin.Length == 4 &&
            WallMax != null && WallMax.Length == 4 && Walls != null && Walls.Length == 4 &&
            ValidWalls();

        bool ValidWalls()
        {
            for (var i = 0; i < 4; i++)
                if (Walls[i] && !ValidBox(WallMin[i], WallMax[i])) return false;
            return true;
        }

        /// <summary>
        /// Needs a positive extent on every axis and a diagonal shorter than 1000 units (squared
        /// length below 1e6).
        /// </summary>
        static bool ValidBox(Vector3 min, Vector3 max)
        {
            return MotionAuthority.Finite(min) && MotionAuthority.Finite(max) && max.x > min.x &&
                max.y > min.y && max.z > min.z && (max - min).sqrMagnitude < 1e6f;
        }

        internal static CollisionProfile Base(Vector3 min, Vector3 max) =>
            new CollisionProfile { FloorMin = min, FloorMax = max, floorBaseMin = min, floorBaseMax = max };

        internal void Include(Collider collider, Transform space, float margin, bool endWalls)
        {
            if (!TryLocalBounds(collider, space, out var measured)) { Complete = false; return; }
            var min = measured.min;
            var max = measured.max;
            if (!MotionAuthority.Finite(min) || !MotionAuthority.Finite(max)) { Complete = false; return; }
            var height = max.y - min.y;
            // Example: base x in [-2, 2] with margin 0.5 and a foundation spanning x [-4, 1] gives
            // FloorMin.x = max(-2.5, -4) = -2.5; the floor's y extent is not clamped.
            if (height <= 1f && max.y <= 0.6f && min.y >= -1f) // foundation
            {
                FloorMin = new Vector3(Mathf.Max(floorBaseMin.x - margin, Mathf.Min(FloorMin.x, min.x)),
                    Mathf.Min(FloorMin.y, min.y), Mathf.Max(floorBaseMin.z - margin, Mathf.Min(FloorMin.z, min.z)));
                FloorMax = new Vector3(Mathf.Min(floorBaseMax.x + margin, Mathf.Max(FloorMax.x, max.x)),
                    Mathf.Max(FloorMax.y, max.y), Mathf.Min(floorBaseMax.z + margin, Mathf.Max(FloorMax.z, max.z)));
                return;
            }
            // Keep low or oddly-oriented geometry conservative: it can extend the floor, but it is never guessed
            // as a side wall.
            if (height < 1f || max.y <= 0.6f) return;
            var measuredCenter = measured.center;
            // Offsets are fractions of the base half-extent, at least 0.5. Example: half-width 2
            // and center x 1.5 give 0.75, which is at least 0.6, so it is a wall on side 1. The
            // lateral offset is measured from x = 0, the end offset from the base's z center.
            var halfX = Mathf.Max(0.5f, (floorBaseMax.x - floorBaseMin.x) * 0.5f);
            var halfZ = Mathf.Max(0.5f, (floorBaseMax.z - floorBaseMin.z) * 0.5f);
            var centerZ = (floorBaseMax.z + floorBaseMin.z) * 0.5f;
            var lateral = Mathf.Abs(measuredCenter.x) / halfX;
            var end = Mathf.Abs(measuredCenter.z - centerZ) / halfZ;
            if (Mathf.Max(lateral, endWalls ? end : 0f) < 0.6f) return;
            var side = endWalls && end > lateral ? (measuredCenter.z < centerZ ? 2 : 3) :
                (measuredCenter.x < 0 ? 0 : 1);
            if (!Walls[side])
            {
                WallMin[side] = min;
                WallMax[side] = max;
                Walls[side] = true;
            }
            else
            {
                WallMin[side] = Vector3.Min(WallMin[side], min);
                WallMax[side] = Vector3.Max(WallMax[side], max);
            }
        }

        /// <summary>
        /// Handles box, mesh with a shared mesh, sphere, and capsule, whose axis is at least one
        /// diameter long; any other collider returns false. All eight corners go through the
        /// collider's world matrix and then into space's local frame, so rotated colliders are
        /// fully enclosed.
        /// </summary>
        internal static bool TryLocalBounds(Collider collider, Transform space, out Bounds result)
        {
            result = default(Bounds);
            Bounds bounds;
            if (collider is BoxCollider box) bounds = new Bounds(box.center, box.size);
            else if (collider is MeshCollider mesh && mesh.sharedMesh) bounds = mesh.sharedMesh.bounds;
            else if (collider is SphereCollider sphere) bounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
            else if (collider is CapsuleCollider capsule)
            {
                var size = Vector3.one * capsule.radius * 2f;
                size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                bounds = new Bounds(capsule.center, size);
            }
            else return false;
            var matrix = space.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                var point = matrix.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, point); max = Vector3.Max(max, point);
            }
            result.SetMinMax(min, max);
            return true;
        }
    }
}
