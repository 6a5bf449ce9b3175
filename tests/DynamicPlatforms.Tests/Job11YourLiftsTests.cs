/*
 * Tests the "Your Lifts" list and lift dismantling. The list shows each lift the player placed;
 * after a confirmation, dismantling removes every attached block before the base. The server
 * refuses a delete when the block count, loading, container use, creator or rate limit does not
 * fit, and then removes nothing. MotionRemovalSequence is tested on its own: it asks one owner at
 * a time, checks a token and a phase on replies, and accepts removals only in order. Seen samples
 * LiftRegistry.Message at every frame end, so a test can check an invariant while the removal is
 * still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicMotionShared;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job11YourLiftsTests : WorldTest
    {
        /// <summary>
        /// A second lift's position, away from the lift at Spot, so the two lifts' pieces stay
        /// apart.
        /// </summary>
        static readonly Vector3 Beside = new Vector3(10f, 0f, 5f);

        /// <summary>
        /// A ZDO counts as saved while ZDOMan can still look up its id.
        /// </summary>
        static bool Saved(ZDO zdo) => ZDOMan.instance.GetZDO(zdo.m_uid) != null;

        /// <summary>A lift at Spot with a floor and two walls on it; returns the base's ZDO and the pieces' ZDOs.</summary>
        static (ZDO lift, List<ZDO> pieces) LiftWithPieces()
        {
            var lift = PlaceLiftWithFloorAndWall(out var floor, out var wall);
            // With the floor and wall from the helper, this back wall makes three blocks. That is
            // the "3 blocks" the list shows and the count a delete confirms.
            var back = Host.Place("wood_wall", Spot + new Vector3(0f, 0.4f, -0.9f));
            Assert.True(back);
            return (Zdo(lift), new[] { floor, wall, back }.Select(Zdo).ToList());
        }

        /// <summary>The "Open Your Lifts" config action, as the configuration manager sets it.</summary>
        static void OpenYourLifts() { Host.Plugin.Config["Lift Editor", "Open Your Lifts"].BoxedValue = true; Host.Frames(3); }

        /// <summary>Runs the player's actions; returns the list's status messages in the order they showed at frame ends.</summary>
        static List<string> Seen(Action act, Action eachFrame = null)
        {
            var seen = new List<string>();
            // eachFrame runs before the sample. A message is added only when it differs from the
            // last one, so a status held over many frames appears once.
            Action look = () => { eachFrame?.Invoke(); if (seen.LastOrDefault() != LiftRegistry.Message) seen.Add(LiftRegistry.Message); };
            EngineLoop.FrameEnded += look;
            // The finally unhooks the handler even when an action throws. Otherwise it would keep
            // running in later tests, because the engine loop is static.
            try { act(); } finally { EngineLoop.FrameEnded -= look; }
            return seen;
        }

        [Fact]
        public void Job11_YourLiftsListsBothLiftsAndDismantlingRemovesThePiecesThenTheBase()
        {
            var (lift, pieces) = LiftWithPieces();
            var other = Zdo(PlaceLift(Beside));

            OpenYourLifts();
            Host.Frames(2);
            var texts = Host.WindowTexts();
            Assert.Contains("Your Lifts", texts);
            Assert.Contains("1 floors | 3 blocks | build mode", texts);
            Assert.Contains("1 floors | 0 blocks | build mode", texts);
            Assert.Contains("2 of your placed lifts found.", texts);

            // The wait gets past the refresh throttle that the refusal test below runs into after
            // only one second.
            Host.Wait(2.1f);
            Host.Click("Delete lift… 1 floors | 3 blocks | build mode");
            Assert.Contains(Host.WindowTexts(), t => t.StartsWith("This will dismantle the lift base and all 3 attached blocks."));
            // The base goes last: while any piece is saved, the base is too.
            bool inOrder = true;
            // The invariant is checked at every frame end. The base may disappear only once no
            // piece is saved any more, so the base is always last.
            var seen = Seen(() => { Host.Click("Dismantle lift"); Host.Wait(5f); }, () => inOrder &= Saved(lift) || pieces.All(p => !Saved(p)));
            Assert.True(inOrder);

            Assert.Contains("Lift dismantled. Updating your lifts…", seen);
            Assert.False(Saved(lift));
            Assert.All(pieces, p => Assert.False(Saved(p)));
            Assert.True(Saved(other));
            // Only the untouched lift is left in the registry.
            Assert.Equal(other.GetString(LiftPlatform.KKey, ""), Assert.Single(LiftRegistry.Entries).Key);
            texts = Host.WindowTexts();
            Assert.Contains("1 of your placed lifts found.", texts);
            Assert.DoesNotContain("1 floors | 3 blocks | build mode", texts);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void OpenYourLiftsWaitsForAFreeScreenThenShowOnMapAndOpenEditorWork()
        {
            var lift = PlaceLift(Spot, 30f);
            Host.NewMessages();
            // An open inventory counts as a busy screen, so the list must not open.
            InventoryGui.SetVisible(true);
            OpenYourLifts();
            Assert.Contains("centre: Close the current window, then check Open Your Lifts again.", Host.NewMessages());
            Assert.Empty(Host.WindowTexts());
            Assert.False((bool)Host.Plugin.Config["Lift Editor", "Open Your Lifts"].BoxedValue);

            InventoryGui.SetVisible(false);
            OpenYourLifts();
            var entry = Assert.Single(LiftRegistry.Entries);
            // The entry title is "Lift " followed by the first 8 characters of the lift's key.
            Assert.Equal("Lift " + lift.Key.Substring(0, 8), entry.Title);
            Assert.True(entry.Loaded && entry.Ready && entry.Building);
            Host.Click("Show on map");
            var pin = Assert.Single(Minimap.instance.Pins);
            Assert.Equal(entry.Title, pin.m_name);
            Assert.Equal(0f, Vector3.Distance(Spot, pin.m_pos), 2);
            Assert.Equal(Minimap.MapMode.Large, Minimap.instance.Mode);
            Assert.Empty(Host.WindowTexts());

            OpenYourLifts();
            Host.Click("Show on map");
            // A second "Show on map" click leaves one pin, not two.
            Assert.Single(Minimap.instance.Pins);
            OpenYourLifts();
            Host.Click("Open editor");
            var texts = Host.WindowTexts();
            Assert.Contains("Lift Editor", texts);
            Assert.Contains(texts, t => t.StartsWith("Lift | BUILD MODE | 0/"));
            Assert.Empty(EngineLoop.Errors);
        }

        // Another player asks the server; what it is told is recorded as sent to it.
        static List<object[]> SentToOtherPeer(string method) =>
            ZRoutedRpc.instance.Sent.Where(s => s.Target == OtherPeer && s.Method == method).Select(s => s.Args).ToList();

        static void OtherPeerAsks(string method, params object[] args)
        {
            // The request is routed as if OtherPeer sent it to the server's session, with no
            // target object. The one-second wait lets the reply arrive.
            ZRoutedRpc.instance.InvokeAs(OtherPeer, ZDOMan.GetSessionID(), ZDOID.None, method, args);
            Host.Wait(1f);
        }

        [Theory]
        [InlineData("not the creator", "That lift is unavailable or does not belong to you.")]
        [InlineData("count changed", "The lift's block count changed. Refresh and confirm again.")]
        [InlineData("not loaded", "Visit the complete lift; all confirmed blocks must be loaded before dismantling.")]
        [InlineData("chest open", "Close the containers and check every block is removable. Nothing was removed.")]
        public void DismantlingIsRefusedAndNothingIsRemoved(string change, string refusal)
        {
            var (lift, pieces) = LiftWithPieces();
            AddOtherPeer();
            // Every case but "not the creator" makes the other peer the creator. In that case the
            // local player stays creator, so the other peer's list is empty.
            if (change != "not the creator") lift.Set(ZDOVars.s_creator, OtherPlayerId);
            if (change == "not loaded") GameWorld.ReloadArea(5.5f); // the wall at z 5.9 stays unloaded
            if (change == "chest open")
            {
                pieces.Add(Zdo(Host.Place("piece_chest_wood", Spot + new Vector3(0f, 0.4f, -1.3f))));
                Host.Look(Spot + new Vector3(0f, 0.6f, -1.3f));
                Host.Use();
            }
            OtherPeerAsks("DP_YourLifts_Request");
            var list = (ZPackage)Assert.Single(SentToOtherPeer("DP_YourLifts_Reply"))[0];
            list.SetPos(0);
            // The reply package begins with the number of listed lifts.
            Assert.Equal(change == "not the creator" ? 0 : 1, list.ReadInt());
            // A block added after the list was sent makes the confirmed count of 3 stale.
            if (change == "count changed") pieces.Add(Zdo(Host.Place("wood_wall", Spot + new Vector3(0.9f, 0.4f, 0f))));

            // This delete comes about one second after the list request and hits the refresh
            // throttle. The wait of 1.1 s below lets the next delete through.
            OtherPeerAsks("DP_YourLifts_Delete", lift.m_uid, 3);
            Assert.Equal("Wait a moment before refreshing.", SentToOtherPeer("DP_YourLifts_Notice").Last()[0]);
            Host.Wait(1.1f);
            OtherPeerAsks("DP_YourLifts_Delete", lift.m_uid, change == "chest open" ? 4 : 3);
            Assert.Contains(refusal, SentToOtherPeer("DP_YourLifts_Notice").Select(a => (string)a[0]));
            Assert.True(Saved(lift));
            Assert.All(pieces, p => Assert.True(Saved(p)));
            Assert.False(LiftRegistry.IsDismantling(lift.GetString(LiftPlatform.KKey, "")));
        }

        [Fact]
        public void RemovalSequenceAsksOneOwnerAtATimePieceByPieceThenTheBase()
        {
            string token = Guid.NewGuid().ToString("N");
            // The first ZDOID number is the owner's id: the base and piece a belong to owner 5,
            // and piece b belongs to owner 9.
            ZDOID root = new ZDOID(5, 1), a = new ZDOID(5, 2), b = new ZDOID(9, 3);
            var s = new MotionRemovalSequence(token, 5, root, new[] { a, b });
            Assert.False(s.Schedule(9));                       // before the base owner is ready, only it is asked
            Assert.True(s.Schedule(5));
            Assert.Equal(0, s.Phase);
            Assert.False(s.Schedule(5));                       // one request at a time
            Assert.False(s.BeginAcknowledged(9, token, 0));
            Assert.False(s.BeginAcknowledged(5, "other", 0));
            Assert.True(s.BeginAcknowledged(5, token, 0));
            Assert.Equal(a, s.Current);
            // Matching ignores order but not repeats: {b, a} matches the pieces, while {a, a} does
            // not.
            Assert.True(s.MatchesRemaining(new[] { b, a }));
            Assert.False(s.MatchesRemaining(new[] { a, a }));
            Assert.False(s.ObserveRemoved(a));                 // not asked for yet
            // The phase goes up by one with each request that is sent: 0 for the begin, 1 for
            // piece a, 2 for piece b, then the base.
            Assert.True(s.Schedule(5));
            Assert.Equal(1, s.Phase);
            Assert.False(s.AcceptReply(5, token, 0));          // a stale phase
            Assert.True(s.AcceptReply(5, token, 1));
            Assert.False(s.ObserveRemoved(b));                 // out of order
            Assert.True(s.ObserveRemoved(a));
            Assert.True(s.MatchesRemaining(new[] { b }));
            Assert.True(s.Schedule(9));
            Assert.Equal(2, s.Phase);
            Assert.True(s.ObserveRemoved(b));
            Assert.Equal(root, s.Current);                     // the base comes last
            Assert.True(s.Schedule(5));
            Assert.False(s.Finished);
            Assert.True(s.ObserveRemoved(root));
            Assert.True(s.Finished);
            Assert.False(s.Schedule(5));

            var handedOver = new MotionRemovalSequence(token, 5, root, new[] { a });
            // A change of the base's owner (5 to 6) stops the sequence. Turning back to 5 does not
            // resume it.
            Assert.False(handedOver.CheckOwner(6));
            Assert.False(handedOver.CheckOwner(5));            // a stop is for good
            Assert.False(handedOver.Schedule(5));
        }
    }
}
