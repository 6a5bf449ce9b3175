/*
 * Tests which pieces may join a lift and how that link survives. A piece placed touching a lift in
 * build mode stores the lift's key, its root id and a lift-relative position, and appears in the
 * lift's Members. Refusals go through Refused, which requires an invalid ghost and a failed
 * placement and returns the centre messages. The cases cover refused prefabs, the piece cap, the
 * lock, movement, dismantling, the size allowance, build mode, and a member loaded without its
 * lift.
 */
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job3BuildOnLiftTests : WorldTest
    {
        [Fact]
        public void Job3_PiecesTouchingALiftAttachRefusalsStopAndMembersReturnAfterReload()
        {
            var lift = PlaceLift(Spot);
            // The first wall stands on the lift 0.9 m off centre; the second is 7 m away and must
            // stay a world piece.
            var wall = Host.Place("wood_wall", Spot + new Vector3(0f, 0.4f, 0.9f));
            var beside = Host.Place("wood_wall", Spot + new Vector3(0f, 0f, 7f));
            Assert.True(wall && beside);
            var zdo = Zdo(wall);
            Assert.Equal(lift.Key, zdo.GetString(LiftAttachment.KLift, ""));
            Assert.Equal(lift.RootId, zdo.GetZDOID("motion_root_v1"));
            // A wall placed 0.4 m above Spot is saved with a local height of 0.2 m, so the stored
            // position is not the plain offset from Spot.
            Assert.Equal(0f, Vector3.Distance(new Vector3(0f, 0.2f, 0.9f), zdo.GetVec3(LiftAttachment.KLocalPos, Vector3.zero)), 3);
            Assert.Contains(wall.GetComponent<LiftAttachment>(), lift.Members);
            Assert.Equal("", Zdo(beside).GetString(LiftAttachment.KLift, ""));
            Assert.Single(lift.Members);

            Assert.Equal("centre: Bed can't be built on a lift.", Refused("bed", Spot + new Vector3(0f, 0.4f, 0f)));

            var wallId = zdo.m_uid;
            string key = lift.Key;
            // Reloading creates new objects, so the wall is found again by its ZDO id and the lift
            // by its saved key.
            Host.Reload();
            var again = ZNetScene.instance.FindInstance(wallId);
            var reloaded = LiftPlatform.ByKey[key];
            Assert.True(again && reloaded && reloaded != lift);
            Assert.Same(reloaded, again.GetComponent<LiftAttachment>().Lift);
            Assert.Single(reloaded.Members);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>Shows the ghost (it must be invalid), then tries to build; returns the centre messages.</summary>
        static string Refused(string prefab, Vector3 at, float yaw = 0f)
        {
            Host.Wait(1.1f); // the refusal message shows at most once a second
            Host.NewMessages();
            Assert.True(Host.Player.PreviewPiece(prefab, at, yaw));
            Assert.False(Host.Player.PlacementGhostValid);
            Host.Player.EndPlacement();
            Assert.Null(Host.Place(prefab, at, yaw));
            return string.Join("|", Host.NewMessages());
        }

        [Theory]
        [InlineData("portal_wood", "Portal can't be built on a lift.")]
        [InlineData("piece_workbench", "Workbench can't be built on a lift.")]
        [InlineData("Raft", "Raft can't be built on a lift.")]
        [InlineData(LiftPlatform.PrefabName, "Lift platforms can't be built inside another lift.")]
        public void PiecesThatMustNotRideAreRefused(string prefab, string message)
        {
            var lift = PlaceLift(Spot);
            Assert.Equal("centre: " + message, Refused(prefab, Spot + new Vector3(1f, 0.4f, 0f)));
            Assert.Empty(lift.Members);
        }

        [Fact]
        public void LiftStateRefusesPlacementUntilItClears()
        {
            var lift = PlaceLift(Spot);
            var zdo = Zdo(lift);
            var beside = Spot + new Vector3(2.4f, 0f, 0f); // on the ground, touching the lift's edge

            // Lowers the piece cap to 5: five walls 0.5 m apart fill it and the sixth piece is
            // refused. The cap then goes back to 60 so later steps are not blocked by it.
            PlatformLimits.MaxPieces.Entry.Value = 5f;
            for (int i = 0; i < 5; i++) Assert.True(Host.Place("wood_wall", Spot + new Vector3(i * 0.5f - 1f, 0.4f, 0f), 90f));
            Assert.Equal(5, lift.Members.Count);
            Assert.Equal("centre: This lift already has the maximum of 5 pieces.", Refused("wood_floor", beside));
            PlatformLimits.MaxPieces.Entry.Value = 60f;

            LockByAnotherBuilder(lift);
            Assert.Equal("centre: This lift is locked by its builder.", Refused("wood_floor", beside));
            zdo.Set(LiftPlatform.KLocked, false);

            // Puts the lift into a move: a tiny target height with a tiny speed, started now,
            // keeps it moving while the next placement is tried; setting the target back to 0 ends
            // it.
            zdo.Set(LiftPlatform.KTo, 0.001f);
            zdo.Set(LiftPlatform.KMoveSpeed, 0.0001f);
            zdo.Set(LiftPlatform.KStart, (long)(ZNet.instance.GetTimeSeconds() * 1000));
            Assert.Equal("centre: Wait for the lift to stop.", Refused("wood_floor", beside));
            zdo.Set(LiftPlatform.KTo, 0f);

            // Once the lift is clear, the floor joins as the sixth member; dismantling then
            // refuses further pieces and the count stays at 6.
            Assert.True(Host.Place("wood_floor", beside));
            lift.BeginDismantling();
            Assert.Equal("centre: This lift is being dismantled.", Refused("wood_floor", beside));
            Assert.Equal(6, lift.Members.Count);
        }

        [Fact]
        public void PiecesMustStayInsideTheAllowanceAndControlsNeedALiftInBuildMode()
        {
            var lift = PlaceLift(Spot);
            // A cabin limit of 2 m gives the allowance named in the message; a wall 4.4 m out and
            // one 3 m up both break it.
            PlatformLimits.MaxCabin.Entry.Value = 2f;
            Assert.True(Host.Place("wood_wall", Spot + new Vector3(2.4f, 0f, 0f)));
            Assert.True(Host.Place("wood_wall", Spot + new Vector3(0f, 0.4f, 0f)));
            Assert.Equal(2, lift.Members.Count);
            const string outside = "centre: Pieces on a lift must stay within 2 m beyond its base and below 2 m.";
            Assert.Equal(outside, Refused("wood_wall", Spot + new Vector3(4.4f, 0f, 0f)));
            Assert.Equal(outside, Refused("wood_wall", Spot + new Vector3(0f, 3f, 0f)));

            // Out of build mode, a touching wall becomes a plain world piece and Lift Controls
            // cannot be placed, leaving two members.
            Zdo(lift).Set(LiftPlatform.KBuild, false);
            var world = Host.Place("wood_wall", Spot + new Vector3(-2.4f, 0f, 0f));
            Assert.True(world);
            Assert.Equal("", Zdo(world).GetString(LiftAttachment.KLift, ""));
            Assert.Equal("centre: Lift Controls must be built on a lift in build mode.", Refused(LiftControls.PrefabName, Spot + new Vector3(0f, 0f, -1.6f)));
            Assert.Equal(2, lift.Members.Count);
        }

        [Fact]
        public void AMemberLoadedWithoutItsRootBringsTheRootAlong()
        {
            var lift = PlaceLift(Spot);
            var wall = Host.Place("wood_wall", Spot + new Vector3(0f, 0.4f, 1.4f));
            var wallId = Zdo(wall).m_uid;
            string key = lift.Key;
            // Unloading around the player removes the lift, so Find by its key fails.
            ZNetScene.instance.UnloadArea(Zdo(Host.Player.gameObject));
            Assert.False(LiftPlatform.Find(key));
            ZNetScene.instance.LoadArea(Spot + new Vector3(0f, 0f, 2.8f), 1.6f); // takes in the wall, not the lift
            // Two frames let the loaded wall bring its lift's root back, and Find then returns the
            // same lift the wall points to.
            Host.Frames(2);
            var again = ZNetScene.instance.FindInstance(wallId);
            Assert.True(again);
            Assert.True(LiftPlatform.Find(key));
            Assert.Same(LiftPlatform.Find(key), again.GetComponent<LiftAttachment>().Lift);
        }
    }
}
