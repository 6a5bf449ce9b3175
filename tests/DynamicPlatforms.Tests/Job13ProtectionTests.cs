/*
 * Tests how lift pieces are protected. Outside build mode, pieces of a lift cannot be removed and
 * take no damage. Hammer removal is refused on a locked lift, on a lift being dismantled, and on
 * another builder's empty base. Once dismantling begins, damage stops and attached chests will not
 * open. Remove reports both whether the hammer removed something and the centre messages it
 * caused, and an empty string means no message was shown.
 */
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job13ProtectionTests : WorldTest
    {
        /// <summary>
        /// Offsets from Spot: the wall stands 0.9 m along z from the floor's centre.
        /// </summary>
        static readonly Vector3 WallAt = new Vector3(0f, 0.4f, 0.9f), FloorAt = new Vector3(0f, 0.2f, 0f);

        /// <summary>
        /// The ZDO has no health entry until the piece has been damaged, so the piece's starting
        /// m_health is the fallback.
        /// </summary>
        static float Health(GameObject go) => Zdo(go).GetFloat(ZDOVars.s_health, go.GetComponent<WearNTear>().m_health);
        static void Hit(GameObject go, float damage) { go.GetComponent<WearNTear>().Damage(new HitData { m_damage = damage }); Host.Frames(1); }

        /// <summary>Looks at a point and removes what is there with the hammer; returns the centre messages.</summary>
        static string Remove(Vector3 at, bool removed)
        {
            Host.Look(at);
            Host.NewMessages();
            Assert.Equal(removed, Host.Remove());
            // Messages are joined with "|", so one or more messages fit one equality check and
            // none gives "".
            return string.Join("|", Host.NewMessages());
        }

        [Fact]
        public void Job13_LiftPiecesAreProtectedOutsideBuildModeAndTheEmptyBaseGoes()
        {
            var lift = PlaceLiftWithFloorAndWall(out var floor, out var wall);
            Host.Stand(Spot + new Vector3(0f, 0.4f, -0.5f)); // on the lift's floor, to ride it up
            // The player stands on the floor, so the floor move to 4 m carries them up with the
            // lift.
            OpenEditorAndAddFloors(Spot + new Vector3(0f, 0.1f, -1.3f), true, ("Top", 4f));
            Host.Click("FLOORS");
            Host.Click("Go Top");
            Host.Key("Escape");
            Host.Wait(4f);
            var up = new Vector3(0f, 4f, 0f);
            Assert.Equal(4f, lift.CurrentOffset, 2);
            Assert.True(floor && wall, "a raised lift's pieces keep their support");
            // After the lift rises 4 m, the wall's y is Spot.y plus its own 0.4 m offset plus 4 m.
            Assert.Equal(Spot.y + 4.4f, wall.transform.position.y, 2);

            Assert.Equal("centre: Turn on the lift's build mode to remove its pieces.", Remove(Spot + up + WallAt + Vector3.up, false));
            float health = Health(wall);
            Hit(wall, 30f);
            Assert.True(wall);
            // Health is unchanged: pieces of a lift outside build mode ignore damage.
            Assert.Equal(health, Health(wall));

            Host.Look(Spot + up + new Vector3(0f, 0.4f, 0.5f)); // the frame is hidden: the editor opens from the floor
            Host.Key("P");
            Host.Click("THIS LIFT");
            Host.Click("Enter build mode");
            Host.Key("Escape");
            Assert.True(lift.BuildMode);
            Assert.Equal("", Remove(Spot + up + WallAt + Vector3.up, true));
            // The base refuses removal while the floor is still attached.
            Assert.Equal("centre: Use Your lifts to dismantle this platform safely, including its saved pieces.",
                Remove(Spot + up + new Vector3(0f, 0.1f, -1.3f), false));
            Assert.Equal("", Remove(Spot + up + FloorAt + new Vector3(0f, 0.1f, 0f), true));
            Host.Frames(2);
            Assert.False(wall || floor);
            var rootId = lift.RootId;
            // With nothing attached, the hammer call reports false, but two frames later the base
            // and its ZDO are gone.
            Assert.Equal("", Remove(Spot + up + new Vector3(0f, 0.1f, -1.3f), false));
            Host.Frames(2);
            Assert.False(lift);
            Assert.Null(ZDOMan.instance.GetZDO(rootId));
            Assert.Empty(EngineLoop.Errors);
        }

        [Theory]
        [InlineData("locked", "centre: This lift is locked by its builder.")]
        [InlineData("dismantling", "centre: This lift is being dismantled.")]
        [InlineData("someone else's empty base", "centre: Only the builder can remove this empty lift.")]
        public void RemovalIsRefusedOnALockedOrDismantlingLiftAndForAnotherBuildersBase(string state, string message)
        {
            LiftPlatform lift;
            GameObject target;
            Vector3 aim;
            if (state == "someone else's empty base")
            {
                lift = PlaceLift(Spot);
                target = lift.gameObject;
                aim = Spot + new Vector3(0f, 0.1f, -1.3f);
            }
            else
            {
                lift = PlaceLiftWithFloorAndWall(out _, out target);
                aim = Spot + WallAt + Vector3.up;
            }
            if (state == "dismantling") lift.BeginDismantling();
            else if (state == "locked") LockByAnotherBuilder(lift);
            else Zdo(lift).Set(ZDOVars.s_creator, Host.Player.GetPlayerID() + 1);

            Assert.Equal(message, Remove(aim, false));
            Host.Frames(3);
            Assert.True(target);
            // A refused removal leaves the target in place and the lift still in build mode.
            Assert.True(lift.BuildMode);
        }

        [Fact]
        public void DamageAndChestsFollowBuildModeAndDismantling()
        {
            var lift = PlaceLiftWithFloorAndWall(out _, out var wall);
            var beside = Host.Place("wood_wall", Spot + new Vector3(0f, 0f, 3f));
            var chest = Host.Place("piece_chest_wood", Spot + new Vector3(0f, 0.4f, -0.4f));
            // The chest on the lift's floor becomes a member of the lift. The wall 3 m away gets
            // no lift key.
            Assert.Contains(chest.GetComponent<LiftAttachment>(), lift.Members);
            Assert.Equal("", Zdo(beside).GetString(LiftAttachment.KLift, ""));

            float full = Health(wall);
            Hit(wall, 30f);
            // In build mode, a lift's wall takes damage the same way as an unrelated wall.
            Assert.Equal(full - 30f, Health(wall), 3);
            Hit(beside, 30f);
            Assert.Equal(full - 30f, Health(beside), 3);
            Host.Look(chest.transform.position + Vector3.up * 0.3f);
            Host.Use();
            Assert.True(chest.GetComponent<Container>().IsInUse());
            chest.GetComponent<Container>().Close();

            lift.BeginDismantling();
            // Once dismantling has begun, the hit changes nothing: health stays at full minus the
            // first 30.
            Hit(wall, 30f);
            Assert.Equal(full - 30f, Health(wall), 3);
            Host.NewMessages();
            // The look target is still the chest, so this Use tries to open it again.
            Host.Use();
            Assert.False(chest.GetComponent<Container>().IsInUse());
            Assert.Contains("centre: This lift is being dismantled.", Host.NewMessages());
        }
    }
}
