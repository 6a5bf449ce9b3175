/*
 * Checks how a lift swaps its cabin members' colliders for measured boxes while it travels. On the
 * editor's COLLISION page a lift is measured, which stores a SurfaceProfile string in the lift's
 * networked state. During a trip the DP_TripCollision boxes built from that string are enabled and
 * the members' box colliders disabled; at rest it is the reverse, and window status lines say
 * which applies. Other tests call SurfaceProfile.TryBox, Build, Covers, Serialize and Read and
 * LiftCollisionPolicy directly with hand-made boxes.
 */
using System.Collections.Generic;
using System.Linq;
using DynamicMotionShared;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job6TravelCollisionTests : WorldTest
    {
        /// <summary>Adds a Roof floor at 6 m to the lift in build mode and opens its editor on COLLISION.</summary>
        static void OpenCollisionPage()
        {
            OpenEditorAndAddFloors(Spot + Vector3.up * 0.1f, false, ("Roof", 6f));
            Host.Click("COLLISION");
        }

        /// <summary>
        /// Finishing is done from the THIS LIFT page, so the editor is sent back to COLLISION
        /// afterwards.
        /// </summary>
        static void Finish()
        {
            Host.Click("THIS LIFT");
            Host.Click("Finish building");
            Host.Click("COLLISION");
        }

        /// <summary>What a ray straight down onto the cabin floor hits first.</summary>
        static string FloorHit(LiftPlatform lift) =>
            Physics.Raycast(lift.transform.position + new Vector3(0.5f, 2f, -0.5f), Vector3.down, out RaycastHit hit, 3f) ? hit.collider.name : "";

        [Fact]
        public void Job6_MeasuredBoxesReplaceTheCabinCollidersDuringATrip()
        {
            var lift = PlaceLiftWithFloorAndWall(out _, out _);
            OpenCollisionPage();
            var zdo = Zdo(lift);
            // One box collider per cabin member is kept, to check that each is disabled during a
            // measured trip and restored afterwards.
            var members = lift.Members.Select(m => m.GetComponentInChildren<BoxCollider>()).ToList();
            Assert.Contains("Next trip: full collision (measure first).", Window);

            Host.Click("Measure cabin collision");
            // Read needs the same input signature the profile was built with. The two boxes, of
            // kinds 0 and 1, come from the floor and the wall.
            var saved = SurfaceProfile.Read(zdo.GetString(LiftPlatform.KCollision, ""), "0|3|3");
            Assert.NotNull(saved);
            Assert.Equal(2, saved.MemberCount);
            Assert.Equal(new[] { 0, 1 }, saved.Boxes.Select(b => b.Kind).OrderBy(k => k));
            Assert.Contains("Next trip: finish build mode to travel.", Window);
            // The outline toggle enables a LineRenderer on each trip box, on this client only.
            Host.Click("Show collision outlines (this client)");
            Assert.Contains("Orange: saved floor/wall sections", Window);
            var boxes = lift.GetComponentsInChildren<BoxCollider>(true).Where(b => b.name.StartsWith("DP_TripCollision")).ToList();
            Assert.Equal(2, boxes.Count);
            Assert.All(boxes, b => Assert.True(b.GetComponent<LineRenderer>().enabled));

            Finish();
            Assert.Contains("STOPPED: full original collision. Next trip: estimated boxes.", Window);
            // At rest the downward ray hits the member's own collider, named new, rather than a
            // trip box.
            Assert.Equal("new", FloorHit(lift));
            lift.SendGotoId(lift.Floors[1].Id);
            Host.Wait(1.5f);
            Assert.True(lift.Moving);
            // Mid-trip both measured boxes are on and every member collider is off, so the ray now
            // hits a trip box.
            Assert.Contains("MOVING: estimated collision ACTIVE | 2 boxes.", Window);
            Assert.All(boxes, b => Assert.True(b.enabled));
            Assert.All(members, c => Assert.False(c.enabled));
            Assert.StartsWith("DP_TripCollision", FloorHit(lift));

            Host.Wait(4f);
            Assert.False(lift.Moving);
            Assert.Contains("STOPPED: full original collision. Next trip: estimated boxes.", Window);
            Assert.All(boxes, b => Assert.False(b.enabled));
            Assert.All(members, c => Assert.True(c.enabled));
            Assert.Equal("new", FloorHit(lift));

            // Turning the travel setting off is stored as false. The next trip then keeps every
            // member collider on even though a valid measurement exists.
            Host.Set("Use measured collision during travel", "off");
            Assert.False(zdo.GetBool(LiftPlatform.KSimpleCollision, true));
            lift.SendGotoId(lift.Floors[0].Id);
            Host.Wait(1.5f);
            Assert.Contains("MOVING: full original collision | estimated mode disabled.", Window);
            Assert.All(members, c => Assert.True(c.enabled));
            Assert.Equal("new", FloorHit(lift));
            Host.Click("Show collision outlines (this client)");
            Assert.Contains("Outlines hidden.", Window);
            Assert.All(boxes, b => Assert.False(b.GetComponent<LineRenderer>().enabled));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void CabinsWithoutSupportedSectionsKeepFullCollision()
        {
            var lift = PlaceLift(Spot);
            // A chest alone gives no floor or wall section. Measuring therefore stores an empty
            // string, and the lift keeps full collision, during travel too.
            Assert.True(Host.Place("piece_chest_wood", Spot + new Vector3(0f, 0.2f, 0f)));
            OpenCollisionPage();
            var chest = lift.Members.Single().GetComponentInChildren<BoxCollider>();
            Host.Click("Measure cabin collision");
            Assert.Contains("Incomplete cabin, no supported sections or too many collision boxes: keeping full collision.", Window);
            Assert.Contains("No supported surfaces or measurement budget exceeded.", Window);
            Assert.Equal("", Zdo(lift).GetString(LiftPlatform.KCollision, "x"));

            Finish();
            lift.SendGotoId(lift.Floors[1].Id);
            Host.Wait(1f);
            Assert.Contains("MOVING: full original collision | no valid measurement.", Window);
            Assert.True(chest.enabled);
            // While travelling, measure and collision requests sent straight to the lift are
            // refused, and the travel collision setting stays on.
            lift.Send("measure", null);
            Assert.Contains("Stop and unlock the lift before measuring collision.", Window);
            lift.Send("collision", p => p.Write(false));
            Assert.Contains("Stop and unlock the lift before changing travel collision.", Window);
            Assert.True(lift.SimplifiedCollision);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>
        /// Builds a box at (1, 2, 3) with the given size, rotation and uniform scale, so TryBox
        /// results can be compared against that centre.
        /// </summary>
        static BoxCollider Box(Vector3 size, Quaternion rotation, Vector3 scale)
        {
            var go = new GameObject("box");
            go.transform.SetPositionAndRotation(new Vector3(1f, 2f, 3f), rotation);
            go.transform.localScale = scale;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        [Theory]
        [InlineData(1.5f, 0.2f, 1.5f, 0f, 0f, 2f, 0, 0f, 3f, 0.4f, 3f)]  // a floor, measured with its scale
        [InlineData(2f, 0.2f, 4f, 0f, 100f, 1f, 0, 10f, 4f, 0.2f, 2f)]   // floor yaw folds into [-45, 45)
        [InlineData(0.5f, 2f, 4f, 0f, 30f, 1f, 1, -60f, 4f, 2f, 0.5f)]   // a wall or ramp follows its long side
        [InlineData(4f, 2f, 0.5f, 0f, 120f, 1f, 1, -60f, 4f, 2f, 0.5f)]  // ramp yaw folds into [-90, 90)
        [InlineData(0.5f, 0.5f, 3f, 0f, 0f, 1f, -1, 0f, 0f, 0f, 0f)]     // a low beam: too narrow for a floor
        [InlineData(1f, 2f, 1f, 0f, 0f, 1f, -1, 0f, 0f, 0f, 0f)]         // a pillar: too thick for a wall
        [InlineData(2f, 0.2f, 2f, 30f, 0f, 1f, -1, 0f, 0f, 0f, 0f)]      // tilted
        [InlineData(2f, 0f, 2f, 0f, 0f, 1f, -1, 0f, 0f, 0f, 0f)]         // flat to nothing
        public void TryBoxSortsFloorsAndRamps(float x, float y, float z, float tilt, float yaw, float scale, int kind, float outYaw, float sx, float sy, float sz)
        {
            // A 1.5 × 0.2 × 1.5 floor at scale 2 measures 3 × 0.4 × 3. A floor yawed 100° folds to
            // 10°, swapping its 2 m and 4 m sides. A wall yawed 30° is turned so its 4 m side runs
            // along x, which gives −60°, and a wall at 120° folds by 180° to the same −60°.
            // Refused boxes come back null.
            var collider = Box(new Vector3(x, y, z), Quaternion.Euler(tilt, yaw, 0f), Vector3.one * scale);
            bool ok = SurfaceProfile.TryBox(collider, collider.transform.localToWorldMatrix, out SurfaceBox box);
            Assert.Equal(kind >= 0, ok);
            if (!ok) { Assert.Null(box); return; }
            Assert.Equal(kind, box.Kind);
            Assert.Equal(outYaw, box.Yaw, 3);
            Assert.Equal(new Vector3(sx, sy, sz), box.Size, new Vec3Comparer());
            Assert.Equal(new Vector3(1f, 2f, 3f), box.Center, new Vec3Comparer());
        }

        [Fact]
        public void TryBoxSkipsTriggersAndOtherShapes()
        {
            var trigger = Box(new Vector3(2f, 0.2f, 2f), Quaternion.identity, Vector3.one);
            trigger.isTrigger = true;
            // Triggers, non-box colliders and a sheared matrix all fail TryBox.
            Assert.False(SurfaceProfile.TryBox(trigger, Matrix4x4.identity, out _));
            var sphere = new GameObject("ball").AddComponent<SphereCollider>();
            Assert.False(SurfaceProfile.TryBox(sphere, Matrix4x4.identity, out _));
            var skew = Box(new Vector3(2f, 0.2f, 2f), Quaternion.identity, Vector3.one);
            var sheared = Matrix4x4.identity; sheared.m01 = 0.5f;
            Assert.False(SurfaceProfile.TryBox(skew, sheared, out _));
        }

        /// <summary>
        /// A 2 × 0.2 × 2 m floor square centred at (x, 0.3, z).
        /// </summary>
        static SurfaceBox Floor(float x, float z) => new SurfaceBox { Center = new Vector3(x, 0.3f, z), Size = new Vector3(2f, 0.2f, 2f) };

        [Fact]
        public void ProfilesMergeRoundTripAndRejectWhatDoesNotFit()
        {
            var inputs = new List<SurfaceBox> { Floor(1f, 0f), Floor(-1f, 0f), Floor(3f, 0f), Floor(1f, 5f) };
            // The squares at x = −1, 1 and 3 touch edge to edge and merge into one 6 m box
            // spanning −2 to 4, centred at x = 1. The square at z = 5 stays apart, so there are
            // two boxes.
            var profile = SurfaceProfile.Build("0|6|6", inputs);
            Assert.Equal(2, profile.Boxes.Length);
            Assert.Contains(profile.Boxes, b => b.Size == new Vector3(6f, 0.2f, 2f) && b.Center == new Vector3(1f, 0.3f, 0f));
            Assert.True(profile.Covers(Floor(-1f, 0f)));
            // A square at z = 2.5 spans 1.5 to 3.5 in z, outside both boxes, so it is not covered.
            Assert.False(profile.Covers(Floor(0f, 2.5f)));
            // Reversed inputs must give identical serialized text, so the order boxes are measured
            // in does not change the profile.
            inputs.Reverse();
            Assert.Equal(profile.Serialize(), SurfaceProfile.Build("0|6|6", inputs).Serialize());

            profile.MemberCount = 3;
            string text = profile.Serialize();
            var read = SurfaceProfile.Read(text, "0|6|6");
            Assert.Equal(3, read.MemberCount);
            Assert.Equal(profile.InputSignature, read.InputSignature);
            Assert.Equal(profile.Boxes.Select(b => b.Signature), read.Boxes.Select(b => b.Signature));
            // Read returns null for another input signature, truncated text, version 1, a yaw
            // outside its folded range, or text padded with 64000 spaces. Build returns null for
            // no boxes or only zero-height ones.
            Assert.Null(SurfaceProfile.Read(text, "0|6|5"));
            Assert.Null(SurfaceProfile.Read(text.Substring(0, text.Length / 2), "0|6|6"));
            Assert.Null(SurfaceProfile.Read(text.Replace("\"Version\":2", "\"Version\":1"), "0|6|6"));
            Assert.Null(SurfaceProfile.Read(text.Replace("\"Yaw\":0", "\"Yaw\":95"), "0|6|6"));
            Assert.Null(SurfaceProfile.Read(text + new string(' ', 64000), "0|6|6"));
            Assert.Null(SurfaceProfile.Build("0|6|6", new List<SurfaceBox>()));
            Assert.Null(SurfaceProfile.Build("0|6|6", new List<SurfaceBox> { new SurfaceBox { Size = new Vector3(1f, 0f, 1f) } }));
        }

        [Theory]
        [InlineData(true, true, false, true, true, 0, "MOVING: full original collision | estimated boxes inactive.")]
        [InlineData(true, true, true, true, false, 0, "MOVING: full original collision | build mode.")]
        public void StatusLinesTellWhichCollisionApplies(bool moving, bool measured, bool building, bool enabled, bool active, int boxes, string line)
        {
            // Both rows keep full collision: the first because the estimated boxes are inactive,
            // the second because of build mode. ShouldSimplify must equal moving, not building,
            // enabled and measured all together.
            Assert.StartsWith(line, LiftCollisionPolicy.Status(moving, building, enabled, measured, active, boxes));
            Assert.Equal(moving && !building && enabled && measured, LiftCollisionPolicy.ShouldSimplify(moving, building, enabled, measured));
        }

        sealed class Vec3Comparer : IEqualityComparer<Vector3>
        {
            /// <summary>
            /// Vectors less than 1 mm apart count as equal. Every hash is 0, so hashing never
            /// separates two vectors this comparer calls equal.
            /// </summary>
            public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.001f;
            public int GetHashCode(Vector3 v) => 0;
        }
    }
}
