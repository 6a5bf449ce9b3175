/*
 * Tests resizing Lift Controls and call buttons that have no saved profile, where a peer's
 * "resize" request scales the board from its stored width and height factors. LegacyControls
 * builds the control, Resize packs the request body, RequestAs delivers it as another peer, and
 * RepliesTo reads back the notices sent to that peer. A saved size must persist through a reload
 * and still leave the profile key empty. Each refusal must leave the width and height keys
 * unwritten and the board size unchanged.
 */
using System.Linq;
using DynamicMotionShared;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job10LegacyResizeTests : WorldTest
    {
        /// <summary>A lift in build mode with a floor, a wall and Lift Controls saved before profiles existed.</summary>
        static GameObject LegacyControls()
        {
            // The control is placed at z 5.5, beside the wall this helper builds, so the control
            // has the lift to link to.
            PlaceLiftWithFloorAndWall(out _, out _);
            var controls = Host.Place("DP_LiftControls", new Vector3(0f, 0.4f, 5.5f));
            Zdo(controls).Set(LiftControlProfile.Key, "");
            // The half-second wait runs frames after the profile key is blanked, so callers start
            // from a control that has already settled.
            Host.Wait(0.5f);
            return controls;
        }


        /// <summary>
        /// Field order is fixed: command, player id, width, height, lift key. The "padded" case
        /// appends an extra int after these and is refused, so trailing bytes count as a mismatched
        /// body.
        /// </summary>
        static ZPackage Resize(float width, float height, string lift, long player = 0L)
        {
            var body = new ZPackage();
            body.Write("resize"); body.Write(player); body.Write(width); body.Write(height); body.Write(lift);
            return body;
        }

        /// <summary>What the server and the owner sent back to a peer: notices and control messages.</summary>
        static string[] RepliesTo(long peer) => ZRoutedRpc.instance.Sent.Where(s => s.Target == peer).Select(s => (string)s.Args[0]).ToArray();

        [Fact]
        public void Job10_AnotherClientsResizeOfALegacyControlIsSavedAndRedrawn()
        {
            var controls = LegacyControls();
            var zdo = Zdo(controls);
            // The unscaled board is 1.2 by 0.55, the base that the size factors below multiply.
            Assert.Equal(new Vector3(1.2f, 0.55f, 0.05f), BoardSize(controls));
            long peer = AddOtherPeer();

            RequestAs(peer, zdo.m_uid, "DP_ControlCmd",
                Resize(1.5f, 1.2f, zdo.GetString("dp_lift", "")));
            Host.Frames(2);

            Assert.Equal(new[] { "Control size saved." }, RepliesTo(peer));
            Assert.Equal(1.5f, zdo.GetFloat(LiftControlPresentation.KWidth, 0f));
            Assert.Equal(1.2f, zdo.GetFloat(LiftControlPresentation.KHeight, 0f));
            Assert.Equal("", zdo.GetString(LiftControlProfile.Key, ""));
            // Factors scale the unscaled board: 1.2 × 1.5 = 1.8 wide and 0.55 × 1.2 = 0.66 high.
            Assert.Equal(1.8f, BoardSize(controls).x, 4);
            Assert.Equal(0.66f, BoardSize(controls).y, 4);

            // The saved size is what the control is drawn with when it loads again.
            Host.Reload();
            var reloaded = ZNetScene.instance.FindInstance(zdo).gameObject;
            Assert.Equal(1.8f, BoardSize(reloaded).x, 4);
            Assert.Equal(0.66f, BoardSize(reloaded).y, 4);
            Assert.Empty(EngineLoop.Errors);
        }

        [Theory]
        [InlineData("profile", "Use the Display settings to resize this control.")]
        [InlineData("range", "Control size must be between 25% and 300%.")]
        [InlineData("padded", "The control attachment changed. Reopen its settings.")]
        [InlineData("relinked", "The control attachment changed. Reopen its settings.")]
        [InlineData("ward", "You need ward access to resize this control.")]
        [InlineData("finished", "Visit the complete lift in build mode before resizing its controls.")]
        [InlineData("support", "That control size leaves the building limit or breaks support. Enlarge the lift or add support first.")]
        [InlineData("nan", null)]
        public void ResizeIsRefusedWithoutChangingTheControl(string case_, string refusal)
        {
            var controls = LegacyControls();
            var zdo = Zdo(controls);
            string lift = zdo.GetString("dp_lift", "");
            // The 0.25 factors are the lower bound of the 25% to 300% range. Cases without a
            // switch arm, such as "support", send this body unchanged.
            var body = Resize(0.25f, 0.25f, lift);
            switch (case_)
            {
                case "profile": zdo.Set(LiftControlProfile.Key, new LiftControlProfile().Encode()); Host.Wait(0.5f); body = Resize(1.5f, 1.2f, lift); break;
                // A factor of 3.5 is above the 300% ceiling.
                case "range": body = Resize(3.5f, 1f, lift); break;
                case "padded": body = Resize(1.5f, 1.2f, lift); body.Write(0); break;
                // An empty lift key no longer matches the key stored on the control.
                case "relinked": body = Resize(1.5f, 1.2f, ""); break;
                // A NaN width gets no reply at all, which is why its expected refusal is null.
                case "nan": body = Resize(float.NaN, 1f, lift); break;
                case "ward":
                    AddOthersWard(new Vector3(3f, 0f, 5f));
                    body = Resize(1.5f, 1.2f, lift);
                    break;
                // Turning the lift's build flag off stands for a lift that is no longer in build
                // mode.
                case "finished": LiftPlatform.Loaded.Single().Send("build", p => p.Write(false)); Host.Frames(2); body = Resize(1.5f, 1.2f, lift); break;
            }
            var board = BoardSize(controls);
            // Earlier traffic is cleared so that RepliesTo only sees what this one request
            // produced.
            ZRoutedRpc.instance.Sent.Clear();
            long peer = AddOtherPeer();
            RequestAs(peer, zdo.m_uid, "DP_ControlCmd", body);
            Host.Frames(2);

            Assert.Equal(refusal == null ? new string[0] : new[] { refusal }, RepliesTo(peer));
            // A -1 default shows the width key was never written, not just that it still holds an
            // earlier size.
            Assert.Equal(-1f, zdo.GetFloat(LiftControlPresentation.KWidth, -1f));
            Assert.Equal(-1f, zdo.GetFloat(LiftControlPresentation.KHeight, -1f));
            Assert.Equal(board, BoardSize(controls));
        }

        [Fact]
        public void CallButtonResizeAnswersOnlyItsBuilderWhileUnlinked()
        {
            var button = Host.Place("DP_LiftCallButton", new Vector3(5f, 0f, 5f));
            var zdo = Zdo(button);
            Assert.Equal("", zdo.GetString(LiftCallButton.KLift, ""));
            zdo.Set(LiftControlProfile.Key, "");
            Host.Wait(0.5f);

            long peer = AddOtherPeer();
            RequestAs(peer, zdo.m_uid, "DP_CallSizeCmd", Resize(2f, 2f, ""));
            Host.Frames(2);
            // While the button is unlinked, a request from any other player is refused.
            Assert.Equal(new[] { "Only the builder can resize this unlinked control." }, RepliesTo(peer));
            Assert.Equal(-1f, zdo.GetFloat(LiftControlPresentation.KWidth, -1f));

            // Draining pending messages makes the later Contains check see only what this resize
            // caused.
            Host.NewMessages();
            MotionAuthority.Send(button.GetComponent<ZNetView>(), "DP_CallSizeCmd", Resize(2f, 2f, "", LiftPlatform.LocalPlayerId));
            Host.Frames(2);
            Assert.Contains("centre: Control size saved.", Host.NewMessages());
            Assert.Equal(2f, zdo.GetFloat(LiftControlPresentation.KWidth, 0f));
            // The call button has the same 1.2 by 0.55 base, so factors of 2 give 2.4 by 1.1.
            Assert.Equal(new Vector3(2.4f, 1.1f, 0.05f), BoardSize(button));
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
