/*
 * Drives a lift through its floor editor and the host's simulated frames to check travel between
 * floors, the floor-table rules and the motion curve. Most tests start from BuildLift. It places a
 * lift with a floor and a wall, adds a Roof floor at 6 m through the editor and leaves it on the
 * FLOORS page. Clicks, waits and direct sends then act on the lift, and the assertions read its
 * transforms, its networked state through Zdo, the hover text and the editor window. The last
 * tests call LiftFloors directly, checking Parse and TryEdit without any world.
 */
using System.Collections.Generic;
using System.Linq;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job5FloorsTravelTests : WorldTest
    {
        /// <summary>A lift with a floor, a wall and a Roof floor at 6 m, its editor open on FLOORS (in build mode unless finished).</summary>
        static LiftPlatform BuildLift(out GameObject wall, bool finish = true)
        {
            var lift = PlaceLiftWithFloorAndWall(out _, out wall);
            OpenEditorAndAddFloors(Spot + Vector3.up * 0.1f, finish, ("Roof", 6f));
            if (finish) Host.Click("FLOORS");
            return lift;
        }

        /// <summary>
        /// Only the second line of the hover text is read below, which names the current floor or
        /// the trip in progress.
        /// </summary>
        static string Hover => Plain(Host.HoverText);

        [Fact]
        public void Job5_GoingToAFloorCarriesTheCabinItsRiderAndLooseBodies()
        {
            var lift = BuildLift(out GameObject wall);
            Host.Stand(Spot + new Vector3(0f, 0.4f, 0f));
            var wood = GameWorld.Spawn("Wood", Spot + new Vector3(0.8f, 0.4f, -0.5f));
            // Starting heights are recorded so each body's rise can be compared with the cabin's 6
            // m climb.
            float wallY = wall.transform.position.y, playerY = Host.Player.transform.position.y, woodY = wood.transform.position.y;

            Host.Click("Go Roof");
            Host.Wait(1f);
            // After 1 s of the 6 m trip the cabin must be strictly between floors, and the rider
            // must have risen by the same amount, to two decimals.
            float midway = lift.transform.position.y;
            Assert.InRange(midway, 0.05f, 5.9f);
            Assert.Equal("moving to Roof", Hover.Split('\n')[1]);
            Assert.Contains("Now: moving to Roof", Window);
            Assert.Equal(midway, Host.Player.transform.position.y - playerY, 2);

            Host.Wait(4f);
            Assert.False(lift.Moving);
            Assert.Equal(6f, lift.transform.position.y, 3);
            Assert.Equal(wallY + 6f, wall.transform.position.y, 3);
            Assert.Equal(playerY + 6f, Host.Player.transform.position.y, 2);
            // The rider is still parented to the cabin when it stops.
            Assert.Same(lift.transform, Host.Player.transform.parent);
            Assert.Equal(woodY + 6f, wood.transform.position.y, 2);
            // The networked positions of the cabin and the wall must show the 6 m rise too, not
            // only the local transforms.
            Assert.Equal(6f, Zdo(lift).GetPosition().y, 3);
            Assert.Equal(wallY + 6f, Zdo(wall).GetPosition().y, 3);
            Assert.Equal("Roof", Hover.Split('\n')[1]);
            Assert.Contains("Now: Roof | height 6.00 m", Window);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void FloorPageRenamesDeletesNudgesAndAddsHereKeepingIds()
        {
            var lift = BuildLift(out _);
            // The Roof id is kept so it can be checked twice: a rename keeps it, and after the
            // delete it can no longer be found.
            string roofId = lift.Floors[1].Id;
            Host.Set("Roof", "Attic");
            Assert.Equal(new[] { "Ground", "Attic" }, lift.Floors.Select(f => f.Name));
            Assert.Equal(roofId, lift.Floors[1].Id);

            // Set finds a field by its current text, so the height field is addressed as "6" and
            // then as "5.5". A height of 0.1 m lies within the 0.25 m minimum spacing from Ground,
            // so the whole table is refused and 5.5 stays.
            Host.Set("6", "5.5");
            Assert.Equal(5.5f, lift.Floors[1].Height);
            Host.Set("5.5", "0.1");
            Assert.Contains("Invalid floor table. No changes were saved.", Window);
            Assert.Equal(5.5f, lift.Floors[1].Height);

            // At Ground there is nowhere lower to go, so the offset stays 0, and adding a floor
            // there collides with Ground.
            Host.Click("▼ Down 1 m");
            Host.Wait(1f);
            Assert.Equal(0f, lift.CurrentOffset);
            Host.Click("Add floor at current height");
            Assert.Contains("There is already a floor at this height.", Window);
            Host.Click("▲ Up 1 m");
            Host.Wait(0.4f);
            // While the lift moves, an addhere request sent straight to it is refused. Once the
            // trip ends at 1 m the add is allowed, and the new floor is sorted between Ground and
            // Attic.
            Assert.True(lift.Moving);
            lift.Send("addhere", p => p.Write("Mid"));
            Assert.Contains("Stop at a valid height before adding a floor.", Window);
            Host.Wait(2f);
            Assert.Equal(1f, lift.CurrentOffset, 3);
            Host.Set("New floor name", "Mezzanine");
            Host.Click("Add floor at current height");
            Assert.Equal(new[] { "Ground", "Mezzanine", "Attic" }, lift.Floors.Select(f => f.Name));
            Assert.Equal(1f, lift.Floors[1].Height);

            Host.Click("× Attic");
            Assert.Equal(new[] { "Ground", "Mezzanine" }, lift.Floors.Select(f => f.Name));
            Assert.Equal(-1, LiftFloors.IndexById(lift.Floors, roofId));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TravelIsRefusedInBuildModeAndFloorEditsNeedTheCurrentTable()
        {
            // Unfinished, the lift is still in build mode, where goto and nudge are both refused
            // and the cabin stays at 0 m.
            var lift = BuildLift(out _, finish: false);
            var zdo = Zdo(lift);
            lift.SendGotoId(lift.Floors[1].Id);
            Assert.Contains("The lift is in build mode.", Window);
            lift.Send("nudge", p => p.Write(1f));
            Assert.Contains("Finish building before moving the lift.", Window);
            Host.Frames(5);
            Assert.False(lift.Moving);
            Assert.Equal(0f, lift.transform.position.y, 3);

            // A floors request carrying a table that does not match the lift's current two-floor
            // table is refused, and the table is left as it was.
            string stale = "ground|Ground|0";
            lift.Send("floors", p => { p.Write(stale); p.Write(stale); });
            Assert.Contains("Floors changed. Reopen the floor list before editing.", Window);
            Assert.Equal(2, lift.Floors.Count);

            Host.Click("THIS LIFT");
            Host.Click("Finish building");
            // After finishing, a well-formed id that matches no floor is refused, and no accepted
            // floor is recorded.
            lift.SendGotoId("0123456789abcdef0123456789abcdef");
            Assert.Contains("That floor no longer exists.", Window);
            Assert.Equal("", zdo.GetString(LiftPlatform.KAcceptedFloor, ""));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void RidersAndBodiesBesideTheCabinStayOnTheGround()
        {
            var lift = BuildLift(out _);
            // Inside the 2 m build allowance but off the cabin, on the terrain.
            Host.Stand(Spot + new Vector3(2.5f, 0f, 0f));
            var wood = GameWorld.Spawn("Wood", Spot + new Vector3(-2.5f, 0f, 0f));
            Host.Click("Go Roof");
            Host.Wait(5f);
            Assert.Equal(6f, lift.transform.position.y, 3);
            // The player stands off the cabin and so is never parented. Both the player and the
            // wood stay at ground level while the cabin rises 6 m.
            Assert.Null(Host.Player.transform.parent);
            Assert.Equal(0f, Host.Player.transform.position.y, 3);
            Assert.Equal(0f, wood.transform.position.y, 3);

            // A rider who walks off the raised cabin is let go.
            Host.Stand(lift.transform.position + Vector3.up * 0.4f);
            Assert.Same(lift.transform, Host.Player.transform.parent);
            // Moving the player 6 m away from the raised cabin must clear the parent within a few
            // frames.
            Host.Player.transform.position = Spot + new Vector3(6f, 0f, 0f);
            Host.Frames(3);
            Assert.Null(Host.Player.transform.parent);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TravelEasesWithSmoothstepAtThePeakSpeed()
        {
            var lift = BuildLift(out _);
            var zdo = Zdo(lift);
            // Started writes a trip from 0 to 6 m at the given peak speed that began ago seconds
            // before now, stored in milliseconds. This lets CurrentOffset and Moving be read at
            // any point on the curve.
            void Started(double ago, float speed)
            {
                zdo.Set(LiftPlatform.KFrom, 0f); zdo.Set(LiftPlatform.KTo, 6f); zdo.Set(LiftPlatform.KMoveSpeed, speed);
                zdo.Set(LiftPlatform.KStart, (long)((LiftPlatform.Now - ago) * 1000d));
            }
            // 6 m at 2 m/s peak takes 1.5 * 6 / 2 = 4.5 s.
            Started(1.125, 2f);
            // 1.125 s is a quarter of 4.5 s. Smoothstep 3t² − 2t³ at t = 0.25 gives 0.1875 −
            // 0.03125 = 0.15625, putting the cabin at 0.9375 m. The 1.5 factor is smoothstep's
            // peak slope, reached at mid-trip.
            Assert.Equal(6f * 0.15625f, lift.CurrentOffset, 2);
            Assert.True(lift.Moving);
            // 4.6 s is past the 4.5 s trip, so it has ended at the target.
            Started(4.6, 2f);
            Assert.False(lift.Moving);
            Assert.Equal(6f, lift.CurrentOffset);
            // A zero peak speed does not count as a trip in progress, and the cabin is reported at
            // its target.
            Started(0.5, 0f);
            Assert.False(lift.Moving);
            Assert.Equal(6f, lift.CurrentOffset);
            // A start one second in the future leaves the cabin at its origin.
            Started(-1.0, 2f);
            Assert.Equal(0f, lift.CurrentOffset);

            // The stored speed is clamped on read; Go uses it.
            zdo.Set(LiftPlatform.KSpeed, 1000f);
            Assert.Equal(PlatformLimits.MaxSpeed.Value, lift.Speed);
        }

        [Fact]
        public void FloorTableParsingKeepsGroundAndSpacing()
        {
            string a = new string('a', 32), b = new string('b', 32), c = new string('c', 32);
            // Top (6 m), Ground named Lobby (0 m) and the legacy row Old (2 m) survive, sorted by
            // height. Low at 0.1 m and Near at 6.2 m each lie within 0.25 m of a kept floor and
            // are dropped, as is the row with id bad.
            var parsed = LiftFloors.Parse(b + "|Top|6;" + a + "|Low|0.1;ground|Lobby|0;" + c + "|Near|6.2;bad|X|3;Old|2");
            Assert.Equal(new[] { "Lobby", "Old", "Top" }, parsed.Select(f => f.Name));
            Assert.Equal(new[] { 0f, 2f, 6f }, parsed.Select(f => f.Height));
            Assert.Equal("ground", parsed[0].Id);
            Assert.Equal(b, parsed[2].Id);
            // A legacy name|height row maps to the same id on every load.
            Assert.Equal(parsed[1].Id, LiftFloors.Parse("Old|2")[1].Id);
            Assert.Equal(32, parsed[1].Id.Length);
            Assert.Equal(LiftFloors.GroundName, LiftFloors.Parse("")[0].Name);
            // Clean trims spaces and strips the '|' and ';' separators from a name.
            Assert.Equal("Topfloor", LiftFloors.Clean("  Top|floor; "));

            var many = Enumerable.Range(1, 40).Select(i => "Floor" + i + "|" + i);
            // Forty rows are cut to the configured maximum floor count.
            Assert.Equal(Mathf.RoundToInt(PlatformLimits.MaxFloors.Max), LiftFloors.Parse(string.Join(";", many)).Count);
            // IndexOf ignores case. When two floors differ only in case, the name is ambiguous and
            // the result is -1.
            Assert.Equal(2, LiftFloors.IndexOf(parsed, "top"));
            Assert.Equal(-1, LiftFloors.IndexOf(LiftFloors.Parse("A|1;a|2"), "A"));
            // At 4.1 m, Top at 6 m is 1.9 m away and Old at 2 m is 2.1 m away, so index 2 is
            // nearest.
            Assert.Equal(2, LiftFloors.Nearest(parsed, 4.1f));
        }

        [Theory]
        [InlineData("ground|G|0;{a}|A|3;{b}|B|3.2", "Floors must be at least 0.25 m apart.")]
        [InlineData("ground|G|0;{a}|A|60", "That changed height exceeds the server limit.")]
        [InlineData("ground|G|0.5;{a}|A|3", "Invalid floor table. No changes were saved.")]
        [InlineData("{a}|A|3", "Invalid floor table. No changes were saved.")]
        [InlineData("ground|G|0;{a}|A|3;{a}|B|4", "Invalid floor table. No changes were saved.")]
        [InlineData("ground|G|0;{a}| |3", "Invalid floor table. No changes were saved.")]
        [InlineData("ground|G|0;{a}|A|3;{b}|B|4", "The server floor limit has been reached.")]
        public void FloorEditsAreRefused(string edit, string error)
        {
            // Each edit starts from Ground 0, A 3 and C 55 and is judged against a 50 m height
            // limit and a limit of 2 floors. The refusals: B at 3.2 is only 0.2 m from A, and A
            // moved to 60 passes 50. Ground must be present and stay at 0, ids must be unique and
            // names not blank. Adding a new id B once past the limit is also refused.
            var previous = new List<LiftFloor> { new LiftFloor("G", 0f), new LiftFloor("A", 3f, new string('a', 32)), new LiftFloor("C", 55f, new string('c', 32)) };
            edit = edit.Replace("{a}", new string('a', 32)).Replace("{b}", new string('b', 32)).Replace("{c}", new string('c', 32));
            Assert.False(LiftFloors.TryEdit(edit, previous, 50f, 2, out _, out string problem));
            Assert.Equal(error, problem);
        }

        [Fact]
        public void FloorEditsKeepIdsSortAndToleratePastLimits()
        {
            string a = new string('a', 32), c = new string('c', 32);
            var previous = new List<LiftFloor> { new LiftFloor("G", 0f), new LiftFloor("A", 3f, a), new LiftFloor("C", 55f, c) };
            // Over both lowered limits, a rename that keeps the high floor's height passes, sorted by height.
            Assert.True(LiftFloors.TryEdit(c + "|Sky|55;ground|G|0;" + a + "|Attic|3.004", previous, 50f, 2, out var edited, out string error));
            Assert.Equal("", error);
            Assert.Equal(new[] { "G", "Attic", "Sky" }, edited.Select(f => f.Name));
            Assert.Equal(new[] { "ground", a, c }, edited.Select(f => f.Id));
            // The Attic height of 3.004 m comes back as exactly 3 m, and each id follows its row,
            // not its place in the edit string.
            Assert.Equal(3f, edited[1].Height);
        }
    }
}
