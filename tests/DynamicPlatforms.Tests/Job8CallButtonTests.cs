/*
 * Tests for lift call buttons: a placed button linking to a lift and floor, calling the lift from
 * a landing, cabin buttons in build mode, the range and button limits, relinking from the settings
 * page, and the server's and owner's refusals of bad link and call requests. Each test builds a
 * lift through the shared editor helpers and places buttons with Host.Place. It then reads the
 * button's ZDO keys, the hover text, the notices from Host.NewMessages and the lift's state. Link
 * requests travel the "DP_CallCmd" route in a body from LinkBody, and calls go through
 * lift.SendCall. Some tests change PlatformLimits entries partway through.
 */
using System.Linq;
using DynamicMotionShared;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job8CallButtonTests : WorldTest
    {
        /// <summary>A lift at Spot with a floor piece; floors (name, height) are added on the FLOORS tab.</summary>
        static LiftPlatform BuildLift(bool finish, params (string name, float height)[] floors)
        {
            // The lift's own floor list starts with Ground at 0 m, so the floors given here follow
            // it from index 1 on.
            var lift = PlaceLift(Spot);
            Host.Place("wood_floor", Spot + Vector3.up * 0.2f);
            // The aim 0.1 m above Spot is on the lift itself, so P opens the lift's editor rather
            // than a piece's settings.
            OpenEditorAndAddFloors(Spot + Vector3.up * 0.1f, finish, floors);
            // OpenEditorAndAddFloors leaves the editor open, and this closes it before the caller
            // places anything.
            Host.Key("Escape");
            return lift;
        }

        /// <summary>A landing beside the lift: stacked walls with a floor on top at that height.</summary>
        static void Landing(float height)
        {
            // Walls go every 2 m from the ground up to just below the height. For a height of 4
            // the walls are at y 0 and 2 and the floor at 4; for 6 they are at 0, 2 and 4.
            for (float y = 0f; y < height; y += 2f) Host.Place("wood_wall", new Vector3(0f, y, 9.2f));
            Host.Place("wood_floor", new Vector3(0f, height, 9.2f));
        }

        /// <summary>
        /// Direction is 1 for the Up face and -1 for Down; Single throws unless exactly one face
        /// has that direction.
        /// </summary>
        static LiftControlHit Face(LiftCallButton button, int direction) =>
            button.GetComponentsInChildren<LiftControlHit>().Single(h => h.Direction == direction);
        /// <summary>
        /// The lamp is the "ActiveButton" transform (searched including inactive ones) whose local
        /// position is within 0.05 of the face's; the face counts as lit when that object is
        /// active.
        /// </summary>
        static bool Lit(LiftControlHit face) => face.transform.parent.GetComponentsInChildren<Transform>(true)
            .Single(t => t.name == "ActiveButton" && Vector3.Distance(t.localPosition, face.transform.localPosition) < 0.05f).gameObject.activeSelf;

        [Fact]
        public void Job8_ButtonAtALandingLinksToItsFloorAndCallsTheLiftThere()
        {
            // Floors become Ground (0 m, index 0), Mid (index 1) and Top (index 2), and the lift
            // finishes building so it can travel.
            var lift = BuildLift(true, ("Mid", 4f), ("Top", 8f));
            Landing(4f);
            // The button stands 0.3 m above the 4 m landing floor, so it links on placement to
            // Mid, the floor at that height, as the notice confirms.
            var button = Host.Place(LiftCallButton.PrefabName, new Vector3(0f, 4.3f, 8.5f)).GetComponent<LiftCallButton>();
            Assert.Contains("top left: Call button link requested for Mid.", Host.NewMessages());
            var mid = lift.Floors[1];
            // The link is saved on the button's ZDO as the lift key, the floor id and the floor
            // name.
            Assert.Equal(lift.Key, Zdo(button).GetString(LiftCallButton.KLift, ""));
            Assert.Equal(mid.Id, Zdo(button).GetString(LiftCallButton.KFloorId, ""));
            Assert.Equal("Mid", Zdo(button).GetString(LiftCallButton.KFloor, ""));

            Host.Stand(new Vector3(0f, 4.2f, 9.6f));
            Host.Wait(0.3f);
            // Aimed at the board above the Up face, the nearest face on the board's plane decides.
            Host.Look(Face(button, 1).transform.position + Vector3.up * 0.2f);
            // The aim misses every face collider, yet the hover text still names the Up face.
            Assert.Null(Host.Player.GetHoverObject().GetComponent<LiftControlHit>());
            Assert.Contains("Call lift · Up", Host.HoverText);
            var down = Face(button, -1);
            Host.Look(down.transform.position);
            Assert.Contains("Call lift · Down", Host.HoverText);
            // Pressing Down at Mid starts the lift, which is below at Ground. The accepted
            // direction is the pressed face's -1 even though the lift climbs from 0 to 4 m.
            Host.Use();
            Assert.Contains("centre: Requesting lift to Mid…", Host.NewMessages());
            Assert.True(lift.Moving);
            Assert.Equal(mid.Id, lift.AcceptedFloorId);
            Assert.Equal(-1, lift.AcceptedDirection);
            // After 0.3 s only the pressed face's lamp is lit.
            Host.Wait(0.3f);
            Assert.True(Lit(down));
            Assert.False(Lit(Face(button, 1)));

            // About 3.8 s after the press the lift has stopped at an offset of 4 m (to two
            // decimals), and the lamp has gone out with the call.
            Host.Wait(3.5f);
            Assert.False(lift.Moving);
            Assert.Equal(4f, lift.CurrentOffset, 2);
            Assert.False(Lit(down));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void CabinButtonBuildModeRangeAndButtonLimit()
        {
            // Not finished, so the lift stays in build mode with Ground and Top (6 m).
            var lift = BuildLift(false, ("Top", 6f));
            // In build mode a button on the cabin attaches and links to its own lift at the cabin's floor.
            var cabin = Host.Place(LiftCallButton.PrefabName, Spot + new Vector3(0.5f, 0.4f, 0f)).GetComponent<LiftCallButton>();
            // A cabin button records its lift both as its cabin and as its link, at the Ground
            // floor.
            Assert.Equal(lift.Key, cabin.CabinKey);
            Assert.Equal(lift.Key, cabin.LiftKey);
            Assert.Equal(lift.Floors[0].Id, cabin.FloorId);
            // Clears earlier notices so the next check sees only the refusal.
            Host.NewMessages();
            Host.Look(cabin.transform.position + Vector3.up * 0.45f);
            Host.Use();
            // Using the button in build mode refuses with exactly one notice and leaves the lift
            // still.
            Assert.Equal(new[] { "centre: The lift is not ready to travel." }, Host.NewMessages());
            Assert.False(lift.Moving);

            // 65 m from the base (flat) is out of the 60 m range.
            var far = Host.Place(LiftCallButton.PrefabName, new Vector3(0f, 0f, 65f + Spot.z)).GetComponent<LiftCallButton>();
            // An empty LiftKey means the button stayed unlinked.
            Assert.Equal("", far.LiftKey);
            Assert.Equal(new[] { "top left: No editable lift in range with room for this button." }, Host.NewMessages());

            // Room for two: the cabin's button and one landing button fill the lift.
            PlatformLimits.MaxButtons.Entry.Value = 2f;
            // With a limit of 2, the cabin button plus this landing button at ground level fill
            // the lift. The far button does not count, since it never linked.
            Assert.Equal(lift.Key, Host.Place(LiftCallButton.PrefabName, new Vector3(0f, 0f, 8.5f)).GetComponent<LiftCallButton>().LiftKey);
            Host.NewMessages();
            // A second landing button finds no room, so it stays unlinked with the same notice.
            Assert.Equal("", Host.Place(LiftCallButton.PrefabName, new Vector3(2f, 0f, 8.5f)).GetComponent<LiftCallButton>().LiftKey);
            Assert.Equal(new[] { "top left: No editable lift in range with room for this button." }, Host.NewMessages());
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void CallButtonPageRelinksAndLockedLiftKeepsItClosed()
        {
            // Finished lift with Ground and Top at 6 m.
            var lift = BuildLift(true, ("Top", 6f));
            Landing(6f);
            // Placed just above the 6 m landing, the button links to Top, Floors[1].
            var button = Host.Place(LiftCallButton.PrefabName, new Vector3(0f, 6.3f, 8.5f)).GetComponent<LiftCallButton>();
            Host.Stand(new Vector3(0f, 6.2f, 9.6f));
            Host.Look(button.transform.position + Vector3.up * 0.45f);
            // P on the hovered button opens its settings, and the CALL BUTTON page lists the
            // linked lift and floor as dropdowns.
            Host.Key("P");
            Host.Click("CALL BUTTON");
            Assert.Contains("Lift  <Lift 1 | 4 m | 2 floors v>", Window);
            Assert.Contains("Floor  <Top  (6 m) v>", Window);
            // Picking dropdown entry 0 relinks to Ground at once, updating both the floor id and
            // the name on the ZDO.
            Host.Set("Floor", "0");
            Assert.Equal(lift.Floors[0].Id, Zdo(button).GetString(LiftCallButton.KFloorId, ""));
            Assert.Equal("Ground", Zdo(button).GetString(LiftCallButton.KFloor, ""));
            Assert.Contains("Floor  <Ground  (0 m) v>", Window);
            // Linking to the nearest lift picks the floor at the button's height again, Top.
            Host.Click("Link to nearest lift");
            Assert.Equal(lift.Floors[1].Id, button.FloorId);
            Host.Key("Escape");
            Assert.Empty(Host.WindowTexts());

            // Locked by another builder: the button's settings do not open and its hover offers none.
            LockByAnotherBuilder(lift);
            // With the lift locked, P opens no window at all.
            Host.Key("P");
            Assert.Empty(Host.WindowTexts());
            Assert.DoesNotContain("button settings", Host.HoverText);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>A link request as Link writes it (command, player, old lift, new lift, floor), plus any extra bytes.</summary>
        static ZPackage LinkBody(string command, string oldKey, string liftKey, string floorId, bool extra = false)
        {
            // The order of the writes has to match what the route reads. One extra trailing value
            // is enough to trigger the "Unexpected button command data" refusal.
            var body = new ZPackage();
            body.Write(command); body.Write(Host.Player.GetPlayerID()); body.Write(oldKey); body.Write(liftKey); body.Write(floorId);
            if (extra) body.Write(true);
            return body;
        }

        /// <summary>Sends a link request straight to the server's route, past the client's own checks; returns its notices.</summary>
        static string[] Request(LiftCallButton button, ZPackage body)
        {
            Host.NewMessages();
            // The body goes out on the route directly, so the client's checks before sending never
            // run.
            MotionAuthority.Send(button.GetComponent<ZNetView>(), "DP_CallCmd", body);
            // One frame lets the request be handled and its notice be posted before the notices
            // are collected.
            Host.Frames(1);
            return Host.NewMessages().ToArray();
        }

        [Fact]
        public void ServerAndOwnerRefuseLinksTheClientShouldNotHaveSent()
        {
            // Lift a, finished, with Ground and Top, at z 5.
            var lift = BuildLift(true, ("Top", 6f));
            // Linked to lift a at Ground.
            var button = Host.Place(LiftCallButton.PrefabName, new Vector3(0f, 0f, 8.5f)).GetComponent<LiftCallButton>();
            // A second lift 15 m away, still in build mode, with a button in its cabin and one at its side.
            var other = Host.Place(LiftPlatform.PrefabName, new Vector3(0f, 0f, 20f)).GetComponent<LiftPlatform>();
            Host.Place("wood_floor", new Vector3(0f, 0.2f, 20f));
            var onOther = Host.Place(LiftCallButton.PrefabName, new Vector3(0.5f, 0.4f, 20f)).GetComponent<LiftCallButton>();
            // This side button gives the second lift a second saved button besides its cabin one,
            // which the limit checks below count on.
            Host.Place(LiftCallButton.PrefabName, new Vector3(0f, 0f, 23.5f));
            string a = lift.Key, b = other.Key, ground = lift.Floors[0].Id, top = lift.Floors[1].Id, otherGround = other.Floors[0].Id;
            Assert.Equal(a, button.LiftKey);
            Assert.Equal(b, onOther.CabinKey);
            // Each bad request must produce exactly one notice, which is returned for comparison.
            string Refusal(LiftCallButton target, ZPackage body) => Assert.Single(Request(target, body));

            // Only "link" is a known command.
            Assert.Equal("centre: Unknown call-button command.", Refusal(button, LinkBody("unlink", a, b, otherGround)));
            // The old key must equal the button's current link, a; an empty old key fails.
            Assert.Equal("centre: The button's link changed. Reopen its settings.", Refusal(button, LinkBody("link", "", b, otherGround)));
            // onOther sits in b's cabin, so it may not be linked to lift a.
            Assert.Equal("centre: An attached floor button must control its own lift.", Refusal(onOther, LinkBody("link", b, a, ground)));
            // top is a floor of lift a, not of b.
            Assert.Equal("centre: That floor no longer exists.", Refusal(button, LinkBody("link", a, b, top)));
            Assert.Equal("centre: Unexpected button command data.", Refusal(button, LinkBody("link", a, b, otherGround, extra: true)));
            PlatformLimits.MaxButtons.Entry.Value = 2f;
            // With the limit at 2, lift b already holds two buttons.
            Assert.Equal("centre: That lift has the maximum number of saved buttons.", Refusal(button, LinkBody("link", a, b, otherGround)));
            PlatformLimits.MaxButtons.Entry.Value = 3f;
            PlatformLimits.CallRange.Entry.Value = 10f;
            // The button at z 8.5 is 11.5 m from b at z 20, beyond a 10 m range.
            Assert.Equal("centre: The button is outside this lift's linking range.", Refusal(button, LinkBody("link", a, b, otherGround)));
            PlatformLimits.CallRange.Entry.Value = 60f;
            LockByAnotherBuilder(other);
            // Locked by another builder, b is refused as a target.
            Assert.Equal("centre: The target lift is unavailable or locked.", Refusal(button, LinkBody("link", a, b, otherGround)));
            // onOther's current link is the locked b, so its request is refused on the linked lift
            // instead.
            Assert.Equal("centre: The linked lift is unavailable or locked.", Refusal(onOther, LinkBody("link", b, b, otherGround)));
            // Only the lock is cleared; b keeps the other creator.
            Zdo(other).Set(LiftPlatform.KLocked, false);
            // After every refusal the button is still linked to a.
            Assert.Equal(a, button.LiftKey);

            // The owner checks the range again itself.
            var relink = LinkBody("link", a, b, otherGround);
            // A trailing false is appended at the body's end. In this form the owner's handler
            // accepts it, delivered straight to the owner with the server skipped.
            relink.SetPos(relink.Size()); relink.Write(false);
            PlatformLimits.CallRange.Entry.Value = 10f;
            // Delivery succeeds, but with the range at 10 m the owner keeps link a.
            Assert.True(MotionAuthority.DeliverOwner(ZDOMan.GetSessionID(), Host.Player.GetPlayerID(), Zdo(button), "DP_CallCmd", relink));
            Assert.Equal(a, button.LiftKey);
            PlatformLimits.CallRange.Entry.Value = 60f;
            // With the range back at 60 m the same body relinks the button to b.
            Assert.True(MotionAuthority.DeliverOwner(ZDOMan.GetSessionID(), Host.Player.GetPlayerID(), Zdo(button), "DP_CallCmd", relink));
            Assert.Equal(b, button.LiftKey);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ServerRefusesStaleOrWrongCalls()
        {
            var lift = BuildLift(false, ("Top", 6f));
            // Placed in build mode so it attaches to the cabin.
            var cabin = Host.Place(LiftCallButton.PrefabName, Spot + new Vector3(0.5f, 0.4f, 0f)).GetComponent<LiftCallButton>();
            // The lift is finished afterwards through its editor, so the cabin button stays
            // attached while the lift can take calls.
            Host.Look(Spot + Vector3.up * 0.1f);
            Host.Key("P");
            Host.Click("Finish building");
            Host.Key("Escape");
            // A ground-level landing button linked to Ground.
            var button = Host.Place(LiftCallButton.PrefabName, new Vector3(0f, 0f, 8.5f)).GetComponent<LiftCallButton>();
            ZDO zdo = Zdo(button);
            ZDOID id = zdo.m_uid;
            // Each call carries the button's saved profile, which must equal the stored one.
            string ground = lift.Floors[0].Id, top = lift.Floors[1].Id, profile = zdo.GetString(LiftControlProfile.Key, "");
            Assert.Equal(ground, button.FloorId);
            // Clears notices, runs the send, gives it one frame and returns what it posted.
            string[] Call(System.Action send) { Host.NewMessages(); send(); Host.Frames(1); return Host.NewMessages().ToArray(); }
            string Refusal(ZDOID source, string floor, int direction, string appearance) =>
                Assert.Single(Call(() => lift.SendCall(source, floor, direction, appearance)));

            // The source is the lift's own ZDO, not a button.
            Assert.Equal("centre: The call button is unavailable.", Refusal(Zdo(lift).m_uid, ground, 1, profile));
            // A profile that differs by one character counts as a changed display mode.
            Assert.Equal("centre: The display mode changed. Try again.", Refusal(id, ground, 1, profile + "|"));
            // The floor sent must be the button's own floor.
            Assert.Equal("centre: The button's floor changed. Reopen its settings.", Refusal(id, top, -1, profile));
            // At Ground only Up (1) is offered, so -1 and 0 are both refused.
            Assert.Equal("centre: That direction is unavailable at this floor.", Refusal(id, ground, -1, profile));
            Assert.Equal("centre: That direction is unavailable at this floor.", Refusal(id, ground, 0, profile));
            Assert.Equal("centre: An onboard floor button must control its own lift.", Refusal(Zdo(cabin).m_uid, ground, 1, Zdo(cabin).GetString(LiftControlProfile.Key, "")));
            // A correct call followed by an extra 0.
            Assert.Equal("centre: Unexpected call data.", Assert.Single(Call(() => lift.Send("call", body =>
                { body.Write(id); body.Write(ground); body.Write(1); body.Write(profile); body.Write(0); }))));
            // Points the button's saved link elsewhere for one call, then restores it.
            zdo.Set(LiftCallButton.KLift, "elsewhere");
            Assert.Equal("centre: The button is no longer linked to this lift.", Refusal(id, ground, 1, profile));
            zdo.Set(LiftCallButton.KLift, lift.Key);
            Zdo(lift).Set(LiftPlatform.KBuild, true);
            Assert.Equal("centre: The lift is in build mode.", Refusal(id, ground, 1, profile));
            Zdo(lift).Set(LiftPlatform.KBuild, false);
            // Both the stored and the sent profile are the display form, so only the display check
            // can refuse.
            LiftControlProfile.TryParse(profile, out var display);
            display.Display = true;
            zdo.Set(LiftControlProfile.Key, display.Encode());
            Assert.Equal("centre: This piece is a display, not a call button.", Refusal(id, ground, 1, display.Encode()));
            Assert.False(lift.Moving);
            zdo.Set(LiftControlProfile.Key, profile);
            // With everything restored, a valid call is accepted with a single notice.
            Assert.Equal(new[] { "centre: Lift travelling to Ground." }, Call(() => lift.SendCall(id, ground, 1, profile)));
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
