/*
 * Tests for the board profile of lift controls and call buttons. Edits on the LABELS and DISPLAY
 * pages, or direct SendProfile calls, ask to save a new profile. The server and owner then refuse
 * what is too small, outside the build limits, a geometry change outside build mode, display-only
 * on Lift Controls, stale, padded, warded or from another player on a locked lift. A saved profile
 * is an encoded string on the piece's ZDO under LiftControlProfile.Key, and every copy redraws its
 * board from it. The checks use the board collider's size, the label texts and the notices. The
 * last test covers encoding, parsing, presets, geometry comparison and legacy sizes.
 */
using System.Linq;
using DynamicMotionShared;
using StandInHost;
using TMPro;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job9DisplayLabelsTests : WorldTest
    {
        /// <summary>
        /// 0.5 m past the lift at Spot, between the player at z 4 and the wall at z 5.9.
        /// </summary>
        static readonly Vector3 ControlsAt = new Vector3(0f, 0.4f, 5.5f);

        /// <summary>A lift in build mode with a floor, a wall and Lift Controls; the player stands in front of them.</summary>
        static GameObject LiftWithControls()
        {
            PlaceLiftWithFloorAndWall(out _, out _);
            var controls = Host.Place("DP_LiftControls", ControlsAt);
            Host.Stand(new Vector3(0f, 0.4f, 4f));
            return controls;
        }

        /// <summary>
        /// Returns null when the ZDO has no profile or it does not parse.
        /// </summary>
        static LiftControlProfile Saved(GameObject piece) =>
            LiftControlProfile.TryParse(Zdo(piece).GetString(LiftControlProfile.Key, ""), out var p) ? p : null;

        /// <summary>Adds a floor "Top" at 4 m and finishes building, through the lift's editor.</summary>
        static void AddTopFloorAndFinish()
        {
            // Aimed at the lift, so P opens the lift's editor.
            OpenEditorAndAddFloors(Spot + Vector3.up * 0.1f, true, ("Top", 4f));
            Host.Key("Escape");
        }

        [Fact]
        public void Job9_LabelsAndDisplayPagesSaveTheProfileAndTheBoardIsRedrawn()
        {
            var controls = LiftWithControls();
            Host.Look(ControlsAt + new Vector3(0f, 0.3f, 0f));
            Host.Key("P");
            Host.Click("LABELS");
            Host.Set("Text colour (hex)", "#ffffff");
            Host.Set("Lift title", "HALL");
            Host.Click("Sans");
            // The second's wait lets the edits reach the owner and be saved before the page
            // changes.
            Host.Wait(1f);
            Host.Click("DISPLAY");
            // A choice still waiting for its frame when the dropdown is hidden is dropped; the next choice applies.
            var style = Object.FindObjectsOfType<UnityEngine.UI.Dropdown>().Single();
            // Index 3 is chosen and then hidden before its frame runs, so it must not be applied.
            style.value = 3;
            style.gameObject.SetActive(false);
            Host.Frames(1);
            style.gameObject.SetActive(true);
            Host.Set("Style", "Classic");
            Host.Wait(1f);

            var saved = Saved(controls);
            // Only the later "Classic" choice took effect.
            Assert.Equal(LiftControlLayout.Classic, saved.Layout);
            Assert.Equal(0xFFFFFFu, saved.TextColour);
            Assert.Equal("HALL", saved.Title);
            Assert.Equal(2, saved.Font);
            Assert.True(saved.ShowName);
            // The Classic board with its title shown is 0.72 by 1.1 m.
            Assert.Equal(new Vector3(0.72f, 1.1f, 0.05f), BoardSize(controls));
            var title = controls.GetComponentsInChildren<Transform>().Single(t => t.name == "LiftName").GetComponentInChildren<TextMeshPro>();
            Assert.Equal("HALL", title.text);
            Assert.Equal(Color.white, title.color);
            Assert.Contains("Display settings saved.", Host.WindowTexts());
            Assert.Contains("<Classic v>", string.Join("\n", Host.WindowTexts()));

            // Another peer's saved profile is drawn by every copy of the control.
            var other = saved.Clone();
            // A side-by-side, non-display profile is written straight to the ZDO, as another
            // peer's save would arrive.
            other.Preset(LiftControlLayout.SideBySide, false);
            Zdo(controls).Set(LiftControlProfile.Key, other.Encode());
            Host.Wait(0.5f);
            // Half a second later the board has been rebuilt to 1.1 by 0.8 m.
            Assert.Equal(new Vector3(1.1f, 0.8f, 0.05f), BoardSize(controls));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void LiftSettingsOpenedFromACabinButtonGiveTheGameItsCursorBackOnClose()
        {
            PlaceLift(Spot);
            Host.Place("wood_floor", Spot + Vector3.up * 0.2f);
            var cabin = Host.Place(LiftCallButton.PrefabName, Spot + new Vector3(0.5f, 0.4f, 0f));
            OpenEditorAndAddFloors(Spot + Vector3.up * 0.1f, true);
            Host.Key("Escape");
            // The game's play state, with the cursor hidden and locked.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Host.Look(cabin.transform.position + Vector3.up * 0.45f);
            Host.Key("P");
            // From the cabin button's settings the linked lift's editor opens, on THIS LIFT.
            Host.Click("Open linked lift settings");
            Assert.Contains("THIS LIFT", Window);
            Host.Key("Escape");
            Assert.Empty(Host.WindowTexts());
            // Closing it must restore the hidden, locked cursor rather than leave the UI cursor.
            Assert.Equal((false, CursorLockMode.Locked), (Cursor.visible, Cursor.lockState));
        }

        [Fact]
        public void DisplayOnlyCallButtonShowsTravelArrowsAndCallsNothing()
        {
            LiftWithControls();
            AddTopFloorAndFinish();
            // A call button 5 m to the side, linked to the finished lift.
            var button = Host.Place("DP_LiftCallButton", new Vector3(5f, 0f, 5f));
            Host.Stand(new Vector3(5f, 0f, 6.5f));
            Host.Look(new Vector3(5f, 0.3f, 5f));
            Assert.StartsWith("Lift Call Button", Host.HoverText);
            Host.Key("P");
            Host.Click("DISPLAY");
            Host.Set("Style", "Overhead display only");
            Host.Wait(1f);
            Host.Key("Escape");

            var saved = Saved(button);
            Assert.True(saved.Display);
            // The display-only board is 1.35 by 0.43 m and has no ButtonTarget child.
            Assert.Equal(new Vector3(1.35f, 0.43f, 0.05f), BoardSize(button));
            Assert.DoesNotContain(button.GetComponentsInChildren<Transform>(), t => t.name == "ButtonTarget");
            Host.Look(new Vector3(5f, 0.3f, 5f));
            // Tags are stripped because the hover text carries rich-text markup.
            Assert.StartsWith("Lift Display\nGround", Plain(Host.HoverText));

            // Use on a display calls nothing.
            var lift = LiftPlatform.Loaded.Single();
            Host.Use();
            Host.Wait(0.5f);
            Assert.False(lift.Moving);
            Assert.DoesNotContain(Host.NewMessages(), m => m.Contains("travelling"));

            // Sends the lift to Top (index 1), up from Ground, so the up arrow should light.
            lift.SendGoto(1);
            Host.Wait(0.5f);
            Assert.True(lift.Moving);
            // A display shows two arrows, with the up arrow at positive x and the down arrow at
            // negative x.
            var lit = button.GetComponentsInChildren<Transform>(true).Where(t => t.name == "ActiveButton").ToList();
            Assert.Equal(2, lit.Count);
            Assert.True(lit.Single(t => t.localPosition.x > 0f).gameObject.activeSelf, "the up arrow lights while the lift rises");
            Assert.False(lit.Single(t => t.localPosition.x < 0f).gameObject.activeSelf);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void OwnerRefusesABoardTooSmallAndGeometryOutsideBuildModeButKeepsLabelEdits()
        {
            var controls = LiftWithControls();
            var presentation = controls.GetComponent<LiftControlPresentation>();
            string before = Zdo(controls).GetString(LiftControlProfile.Key, "");
            Host.Look(ControlsAt + new Vector3(0f, 0.3f, 0f));
            Host.Key("P");
            // At 0.3 m the layout does not fit, so the save is refused.
            Host.Set("Backplate height (m)", "0.3");
            Host.Wait(1f);
            Assert.Contains("The layout does not fit. Enlarge the board or reduce text/button size.", Host.WindowTexts());
            Assert.Equal(before, Zdo(controls).GetString(LiftControlProfile.Key, ""));
            // The stored profile and the 0.72 by 0.82 m board stay as they were.
            Assert.Equal(new Vector3(0.72f, 0.82f, 0.05f), BoardSize(controls));
            // A 3 m board reaches below the lift's floor.
            Host.Set("Backplate height (m)", "3");
            Host.Wait(1f);
            Assert.Contains("That size leaves the building limit or breaks support. Enlarge the lift or add support.", Host.WindowTexts());
            Assert.Equal(before, Zdo(controls).GetString(LiftControlProfile.Key, ""));
            Assert.Equal(new Vector3(0.72f, 0.82f, 0.05f), BoardSize(controls));
            Host.Key("Escape");

            // After this the lift is out of build mode.
            AddTopFloorAndFinish();
            Host.NewMessages();
            var classic = presentation.Profile;
            // A preset changes geometry, which the owner refuses outside build mode.
            classic.Preset(LiftControlLayout.Classic, false);
            presentation.SendProfile(classic);
            Host.Frames(2);
            Assert.Contains("centre: Visit the stopped lift in build mode before changing control geometry.", Host.NewMessages());
            Assert.Equal(before, Zdo(controls).GetString(LiftControlProfile.Key, ""));

            var labels = presentation.Profile;
            // Colour and alias are labels, not geometry, so this edit is accepted outside build
            // mode.
            labels.TextColour = 0x102030; labels.Alias = "Lobby";
            presentation.SendProfile(labels);
            Host.Frames(2);
            Assert.Equal(0x102030u, Saved(controls).TextColour);
            // The alias replaces the text on the "Floor" label, and the board keeps its size.
            Assert.Equal("Lobby", controls.GetComponentsInChildren<Transform>().Single(t => t.name == "Floor").GetComponentInChildren<TextMeshPro>().text);
            Assert.Equal(new Vector3(0.72f, 0.82f, 0.05f), BoardSize(controls));
        }

        [Fact]
        public void ServerRefusesDisplayOnControlsStaleRequestsWardsAndOtherPlayersOnALockedLift()
        {
            var controls = LiftWithControls();
            var view = controls.GetComponent<ZNetView>();
            var zdo = Zdo(controls);
            string before = zdo.GetString(LiftControlProfile.Key, "");
            var presentation = controls.GetComponent<LiftControlPresentation>();
            Host.NewMessages();

            var display = presentation.Profile;
            // Display-only is refused on Lift Controls; only Call Button pieces may be displays.
            display.Preset(LiftControlLayout.Minimal, true);
            presentation.SendProfile(display);
            Assert.Equal(new[] { "centre: Display only is available on Call Button pieces." }, Host.NewMessages());

            ZPackage Body(string old, LiftControlProfile next)
            {
                var body = new ZPackage();
                body.Write("appearance"); body.Write(LiftPlatform.LocalPlayerId); body.Write(old);
                body.Write(next.Encode()); body.Write(zdo.GetString("dp_lift", "")); body.Write("");
                return body;
            }
            var white = presentation.Profile;
            white.TextColour = 0xFFFFFF;
            // An old profile that differs from the stored one is refused as stale.
            MotionAuthority.Send(view, "DP_ControlStyleCmd", Body("", white));
            Assert.Equal(new[] { "centre: The control changed. Reopen its settings." }, Host.NewMessages());
            var padded = Body(before, white);
            // The right old profile plus one trailing int is refused the same way.
            padded.Write(0);
            MotionAuthority.Send(view, "DP_ControlStyleCmd", padded);
            Assert.Equal(new[] { "centre: The control changed. Reopen its settings." }, Host.NewMessages());

            // A ward of someone else covering the control.
            var ward = AddOthersWard(ControlsAt + new Vector3(4f, 0f, 0f));
            presentation.SendProfile(white);
            Assert.Equal(new[] { "centre: You need ward access to edit this control." }, Host.NewMessages());
            // Disabled so the lock checks below are not blocked by the ward.
            ward.Set(ZDOVars.s_enabled, false);

            // The builder locks the lift; another player's request is refused, the builder's is not.
            var lift = LiftPlatform.Loaded.Single();
            // The builder locks the lift; two frames let the lock land.
            lift.Send("lock", p => p.Write(true));
            Host.Frames(2);
            Assert.True(lift.Locked);
            long peer = AddOtherPeer();
            // Clears earlier routed sends so only this request's reply is seen.
            ZRoutedRpc.instance.Sent.Clear();
            RequestAs(peer, zdo.m_uid, "DP_ControlStyleCmd", Body(before, white));
            // The refusal is a single notice routed back to that peer, and the profile is
            // unchanged.
            var notice = Assert.Single(ZRoutedRpc.instance.Sent);
            Assert.Equal((peer, AuthorityNotice), (notice.Target, notice.Method));
            Assert.Equal("The linked lift is unavailable or locked.", notice.Args[0]);
            Assert.Equal(before, zdo.GetString(LiftControlProfile.Key, ""));
            // The builder who locked the lift can still save.
            presentation.SendProfile(white);
            Assert.Equal(0xFFFFFFu, Saved(controls).TextColour);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ProfileEncodingRoundTripsAndPresetsAndLegacySizesFollowTheRules()
        {
            // The title holds '|', the field separator, and non-ASCII letters, yet it survives
            // encoding and parsing.
            var p = new LiftControlProfile { Title = "A|B ÄÖ", Alias = "x", TextColour = 0x0A0B0C, Width = 1.23f };
            Assert.True(LiftControlProfile.TryParse(p.Encode(), out var back));
            Assert.Equal(p.Encode(), back.Encode());
            Assert.Equal("A|B ÄÖ", back.Title);

            string good = new LiftControlProfile().Encode();
            string[] Fields() => good.Split('|');
            string With(int index, string value) { var f = Fields(); f[index] = value; return string.Join("|", f); }
            // Each string must fail to parse: an empty string, an extra field, out-of-range or
            // unparsable values in single fields, bad Base64 or bad contents in fields 17 and 18,
            // and an over-long whole. The failing string is shown in the assertion message.
            foreach (var bad in new[] { "", good + "|1", With(0, "2"), With(1, "2"), With(2, "4"), With(3, "0.3"), With(4, "NaN"),
                         With(5, "0.3"), With(6, "0.5"), With(7, "3"), With(8, "-1"), With(14, "1000000"), With(16, "1.5"),
                         With(17, "!!"), With(17, System.Convert.ToBase64String(new byte[] { 0xFF })),
                         With(18, System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(new string('a', 49)))),
                         With(18, System.Convert.ToBase64String(new byte[] { 9 })), good + new string(' ', 513) })
                Assert.False(LiftControlProfile.TryParse(bad, out var none), bad);

            var display = new LiftControlProfile();
            display.Preset(LiftControlLayout.Classic, true);
            // The display preset hides both the name and the status.
            Assert.True(display.Display && !display.ShowName && !display.ShowStatus);
            Assert.Equal((1.35f, 0.43f, 0.18f, 0.1f), (display.Width, display.Height, display.ButtonSize, display.TextSize));
            var basic = new LiftControlProfile();
            basic.Preset(LiftControlLayout.Basic, false);
            Assert.Equal((0.78f, 0.96f, 0.22f, 0.1f, false, false), (basic.Width, basic.Height, basic.ButtonSize, basic.TextSize, basic.ShowName, basic.ShowStatus));

            // The geometry still matches although TextColour differs, so colour is not part of the
            // comparison.
            Assert.True(basic.GeometryEquals(new LiftControlProfile { Layout = LiftControlLayout.Basic, Width = 0.78f, Height = 0.96f, ButtonSize = 0.22f, TextColour = 1 }));
            Assert.False(basic.GeometryEquals(display));

            // Legacy sizes: 1.2 and 0.55 times the old scale, held within the board's limits; a size out of range takes the default.
            var legacy = LiftControlProfile.Legacy(3f, 3f);
            Assert.Equal((LiftControlLayout.SideBySide, 3f), (legacy.Layout, legacy.Width));
            Assert.Equal(1.65f, legacy.Height, 4);
            // NaN and 5 both take the default of 1, giving 1.2 and 0.55.
            Assert.Equal((1.2f, 0.55f), (LiftControlProfile.Legacy(float.NaN, 5f).Width, LiftControlProfile.Legacy(float.NaN, 5f).Height));
        }
    }
}
