/*
 * Drives the Lift Editor window by keys, clicks and slider values, and sends raw commands with
 * lift.Send, then checks the lift's ZDO, its scene objects and the window text. Clicking or
 * setting a control that is not shown throws InvalidOperationException, which proves a button or
 * slider is hidden. Slider edits wait in a 0.2 s debounce, so the tests wait 0.3 s before reading
 * the ZDO; raw sends get two frames for the reply to reach the window. The owner clamps or refuses
 * values, only the builder may lock the lift, and a locked lift is read only for others.
 */
using System;
using System.Linq;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job4LiftEditorTests : WorldTest
    {
        /// <summary>A lift at Spot with wood floors at the given points, and the Lift Editor opened on it with P.</summary>
        static LiftPlatform OpenEditorOnLift(params Vector3[] floors)
        {
            // Looking 0.1 m above Spot aims at the lift, so P opens the editor on it.
            var lift = PlaceLift(Spot);
            foreach (var at in floors) Assert.True(Host.Place("wood_floor", at));
            Host.Look(Spot + new Vector3(0f, 0.1f, 0f));
            Host.Key("P");
            return lift;
        }

        [Fact]
        public void Job4_ThisLiftPageFinishesBuildingAndEditsFrameGridPositionSpeedAndLock()
        {
            var lift = OpenEditorOnLift(Spot + new Vector3(0f, 0.2f, 0f));
            var zdo = Zdo(lift);
            var member = lift.Members.Single();
            foreach (var tab in new[] { "THIS LIFT", "FLOORS", "COLLISION", "YOUR LIFTS" }) Assert.Contains(tab, Window);
            // The header shows the mode and the member count against its cap.
            Assert.Contains("Lift | BUILD MODE | 1/", Window);

            // Finishing turns build mode off, hides the outline, saves collision data and readies
            // the lift's collision; the page then offers the reverse button.
            Host.Click("Finish building");
            Assert.False(zdo.GetBool(LiftPlatform.KBuild, true));
            Assert.False(lift.transform.Find("DP_FrameOutline").GetComponent<LineRenderer>().enabled);
            Assert.NotEqual("", zdo.GetString(LiftPlatform.KCollision, ""));
            Assert.True(lift.CollisionReady);
            Assert.Contains("Enter build mode", Window);
            Host.Click("Enter build mode");
            Assert.True(zdo.GetBool(LiftPlatform.KBuild, false));
            Assert.True(lift.transform.Find("DP_FrameOutline").GetComponent<LineRenderer>().enabled);

            // Rectangle stores shape 1; changing only the width leaves the 3 m default depth.
            Host.Click("Rectangle");
            Host.Wait(0.3f);
            Host.Set("Width (m)", "4.5");
            Host.Wait(0.3f);
            Assert.Equal(1, zdo.GetInt(LiftPlatform.KShape, -1));
            Assert.Equal(4.5f, zdo.GetFloat(LiftPlatform.KWidth, 0f));
            Assert.Equal(3f, zdo.GetFloat(LiftPlatform.KDepth, 0f));
            Assert.Equal(4.5f, lift.Footprint.Width);

            // A finer 0.5 m grid has to give more snap points than the spacing before it.
            int snaps = lift.SnapCount;
            Host.Set("Grid spacing (m)", "0.5");
            Host.Wait(0.3f);
            Assert.Equal(0.5f, zdo.GetFloat(LiftPlatform.KGridSpacing, 0f));
            Assert.True(lift.SnapCount > snaps, lift.SnapCount + " snap points after " + snaps);
            var overlay = lift.transform.Find("DP_BlueprintGrid").GetComponent<MeshFilter>();
            Assert.NotEmpty(overlay.sharedMesh.vertices);
            // The overlay switch is a client setting rather than lift state, and it empties the
            // grid mesh.
            Host.Click("Show grid overlay (this client)");
            Assert.False(DynamicPlatformsPlugin.ShowGridOverlay);
            Assert.Empty(overlay.sharedMesh.vertices);

            Vector3 memberBefore = member.transform.position;
            // Moving the lift 1 m along x moves its member by the same metre.
            Host.Set("Move left / right (m)", "1");
            Host.Wait(0.3f);
            Assert.Equal(1f, zdo.GetVec3(LiftPlatform.KOffset, Vector3.zero).x);
            Assert.Equal(1f, lift.transform.position.x - Spot.x, 3);
            Assert.Equal(1f, member.transform.position.x - memberBefore.x, 3);

            // The second speed is still in the 0.2 s debounce when the lock's echo rebuilds the page; the rebuild sends it.
            Host.Set("Lift speed (m/s)", "3");
            Host.Set("Lift speed (m/s)", "4");
            Host.Click("Lock lift changes");
            Assert.True(zdo.GetBool(LiftPlatform.KLocked, false));
            Assert.Contains("| locked", Window);
            Host.Wait(0.3f);
            // Of 3 and 4, the last speed set is the one stored.
            Assert.Equal(4f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));

            // The last slider value is still in the 0.2 s debounce when Escape closes the window; closing sends it.
            Host.Set("Grid offset X (m)", "0.1");
            Host.Set("Lift speed (m/s)", "3");
            Host.Key("Escape");
            Assert.Empty(Host.WindowTexts());
            Assert.Equal(0.1f, zdo.GetFloat(LiftPlatform.KGridOffsetX, 0f));
            Assert.Equal(3f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void FinishingIsRefusedWithoutPiecesOrWithSavedPiecesThatAreNotLoaded()
        {
            var lift = OpenEditorOnLift();
            var zdo = Zdo(lift);
            // With no members the Finish button is hidden; the raw build command is then refused
            // by the owner, with the reason shown in the window.
            Assert.Throws<InvalidOperationException>(() => Host.Click("Finish building"));
            lift.Send("build", p => p.Write(false));
            Host.Frames(2);
            Assert.Contains("Build at least one piece on the lift before finishing", Window);
            Assert.True(zdo.GetBool(LiftPlatform.KBuild, false));

            // One piece loaded, and a second one saved with the lift's key that is not loaded here.
            Assert.True(Host.Place("wood_floor", Spot + new Vector3(0f, 0.2f, 0f)));
            // This ZDO carries the lift's key under dp_lift but has no instance here, so finishing
            // asks for the whole lift to be visited and no collision data is saved.
            ZDOMan.instance.CreateNewZDO(Spot + new Vector3(0f, 0.4f, 0f), "wood_floor".GetStableHashCode()).Set("dp_lift", lift.Key);
            Host.Click("Finish building");
            Assert.Contains("Visit the complete lift before finishing building.", Window);
            Assert.True(zdo.GetBool(LiftPlatform.KBuild, false));
            Assert.Equal("", zdo.GetString(LiftPlatform.KCollision, ""));
        }

        [Fact]
        public void FrameSizesAreLimitedByThePiecesAndTheServer()
        {
            // A floor hanging over the right edge (x 1..3 against the base's 1.5) needs a base at least 2 m wide.
            var lift = OpenEditorOnLift(Spot + new Vector3(2f, 0.2f, 0f));
            var zdo = Zdo(lift);
            Assert.Single(lift.Members);
            Assert.Contains("Minimum width: 2 m", Window);
            Host.Set("Width (m)", "1");
            Host.Wait(0.3f);
            // A width of 1 is raised to the 2 m minimum.
            Assert.Equal(2f, zdo.GetFloat(LiftPlatform.KWidth, 0f));

            // Sends a raw frame command as shape, width, depth and gives the reply two frames to
            // reach the window.
            void Frame(int shape, float width, float depth)
            {
                lift.Send("frame", p => { p.Write(shape); p.Write(width); p.Write(depth); });
                Host.Frames(2);
            }
            // 1.5 m is refused because the overhanging floor would end up outside; 6.5 m breaks
            // the server limit; both leave the width at 2 m.
            Frame(0, 1.5f, 1.5f);
            Assert.Contains("would leave a block outside the building limit or disconnect it from the base", Window);
            Frame(0, 6.5f, 6.5f);
            Assert.Contains("That changed size exceeds the server limit.", Window);
            Assert.Equal(2f, zdo.GetFloat(LiftPlatform.KWidth, 0f));
            // Sizes snap to quarter metres; a square keeps its depth equal to its width.
            Frame(0, 2.37f, 5f);
            // 2.37 lands on 2.25, and the 5 m depth is replaced by the width.
            Assert.Equal(2.25f, zdo.GetFloat(LiftPlatform.KWidth, 0f));
            Assert.Equal(2.25f, zdo.GetFloat(LiftPlatform.KDepth, 0f));
            // The server takes exactly the frame's fields: one more value is refused before it reaches the lift.
            Host.NewMessages();
            // A fourth value after shape, width and depth makes the whole request fail with a
            // centre message.
            lift.Send("frame", p => { p.Write(0); p.Write(3f); p.Write(3f); p.Write(1); });
            Host.Frames(2);
            Assert.Contains("centre: Unexpected lift frame data.", Host.NewMessages());
            Assert.Equal(2.25f, zdo.GetFloat(LiftPlatform.KWidth, 0f));
        }

        [Fact]
        public void OwnerClampsPositionSpeedAndGridAndRefusesThemOutsideBuildMode()
        {
            var lift = OpenEditorOnLift(Spot + new Vector3(0f, 0.2f, 0f));
            var zdo = Zdo(lift);
            // Out-of-range values in one go: offset (5, -4, 0.5) is kept to (3, -3, 0.5), yaw 270
            // returns as -90, speed 1.26 as 1.3, grid spacing 1.13 as 1.25, grid offset X 2 as
            // 0.625 (half that spacing), and grid rotation 5 as 2.
            lift.Send("offset", p => { p.Write(new Vector3(5f, -4f, 0.5f)); p.Write(270f); });
            lift.Send("speed", p => p.Write(1.26f));
            lift.Send("grid", p => { p.Write(1.13f); p.Write(2f); p.Write(-0.1f); p.Write(5); p.Write(false); p.Write(true); });
            Host.Wait(0.3f);
            Assert.Equal(new Vector3(3f, -3f, 0.5f), zdo.GetVec3(LiftPlatform.KOffset, Vector3.zero));
            Assert.Equal(-90f, zdo.GetFloat(LiftPlatform.KYawOffset, 0f));
            Assert.Equal(0f, Vector3.Distance(Spot + new Vector3(3f, -3f, 0.5f), lift.transform.position), 3);
            Assert.Equal(1.3f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));
            Assert.Equal(1.25f, zdo.GetFloat(LiftPlatform.KGridSpacing, 0f));
            Assert.Equal(0.625f, zdo.GetFloat(LiftPlatform.KGridOffsetX, 0f));
            Assert.Equal(2, zdo.GetInt(LiftPlatform.KGridRotation, 0));
            Assert.False(zdo.GetBool(LiftPlatform.KGridInner, true));
            // No wait here: a speed of 9 is stored as the 4 m/s maximum by the time Send returns.
            lift.Send("speed", p => p.Write(9f));
            Assert.Equal(4f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));

            // Once building is finished, the position slider is gone, and raw offset, grid and
            // frame commands are each refused with their own message.
            Host.Click("Finish building");
            Assert.Throws<InvalidOperationException>(() => Host.Set("Move left / right (m)", "1"));
            foreach (var (command, refusal) in new[] { ("offset", "Turn on build mode to move the lift."),
                ("grid", "Turn on build mode to change the snap grid."), ("frame", "Turn on build mode to change the frame.") })
            {
                lift.Send(command, p =>
                {
                    if (command == "offset") { p.Write(Vector3.zero); p.Write(0f); }
                    else if (command == "grid") { p.Write(1f); p.Write(0f); p.Write(0f); p.Write(0); p.Write(true); p.Write(true); }
                    else { p.Write(0); p.Write(4f); p.Write(4f); }
                });
                Host.Frames(2);
                Assert.Contains(refusal, Window);
            }
            // The refused commands left the offset, spacing and width as before.
            Assert.Equal(3f, zdo.GetVec3(LiftPlatform.KOffset, Vector3.zero).x);
            Assert.Equal(1.25f, zdo.GetFloat(LiftPlatform.KGridSpacing, 0f));
            Assert.Equal(3f, zdo.GetFloat(LiftPlatform.KWidth, 0f));
        }

        [Fact]
        public void OnlyTheBuilderLocksAndALockedLiftIsReadOnlyForOthers()
        {
            var lift = OpenEditorOnLift(Spot + new Vector3(0f, 0.2f, 0f));
            var zdo = Zdo(lift);
            // P with the window open closes it.
            Host.Key("P");
            Assert.Empty(Host.WindowTexts());
            // Someone else built this lift.
            zdo.Set(ZDOVars.s_creator, Host.Player.GetPlayerID() + 1);
            Host.Key("P");
            // Others see the lock box and its state but cannot change it, and the owner refuses
            // their lock command.
            Assert.Contains("[ ] Lock lift changes (locked)", Host.WindowTexts());
            Assert.Contains("Only the lift's builder can lock or unlock it.", Window);
            Host.NewMessages();
            lift.Send("lock", p => p.Write(true));
            Host.Frames(2);
            Assert.Contains("centre: Only the builder can change the lift lock.", Host.NewMessages());
            Assert.False(zdo.GetBool(LiftPlatform.KLocked, false));

            // Its builder locked it: the page is read only.
            zdo.Set(LiftPlatform.KLocked, true);
            Host.Frames(2);
            // Locked by its builder, the page is read only, so the finish and speed controls are
            // hidden.
            Assert.Contains("| locked | read only", Window);
            Assert.Throws<InvalidOperationException>(() => Host.Click("Finish building"));
            Assert.Throws<InvalidOperationException>(() => Host.Set("Lift speed (m/s)", "3"));
        }
    }
}
