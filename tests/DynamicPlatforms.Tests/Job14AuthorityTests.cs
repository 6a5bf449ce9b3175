/*
 * Checks how the server vets routed lift requests before any lift changes. The sending peer must
 * be ready and have a known player character of its own, and the route and target prefab must
 * match. Each sender gets at most 60 handled requests a second. A locked lift refuses edits but
 * still travels, and a command for a lift owned elsewhere is forwarded to that owner. Requests are
 * built by Body and injected through Ask as if a given peer sent them; outcomes are read from the
 * lift's ZDO and from the recorded routed calls, where refusals appear as AuthorityNotice calls
 * carrying their text.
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
    public class Job14AuthorityTests : WorldTest
    {
        /// <summary>
        /// Session id of this host, which answers as the server; requests sent as Self are answered
        /// with centre messages on this host's screen.
        /// </summary>
        static long Self => ZDOMan.GetSessionID();
        /// <summary>
        /// The routed calls this host has sent, in order; tests filter them by target peer and
        /// method to see what was forwarded or refused.
        /// </summary>
        static List<(long Target, ZDOID Zdo, string Method, object[] Args)> Sent => ZRoutedRpc.instance.Sent;

        /// <summary>
        /// Lays out a request body in the order the server reads it: the command name, a long
        /// written as 0, then the command's own arguments from write. The forwarding test reads it
        /// back in that order and skips the long.
        /// </summary>
        static ZPackage Body(string command, Action<ZPackage> write = null)
        {
            var body = new ZPackage();
            body.Write(command);
            body.Write(0L);
            write?.Invoke(body);
            return body;
        }

        /// <summary>A routed request to the server (this host), as the given peer sends it.</summary>
        static void Ask(long sender, ZDOID target, string route, string command, Action<ZPackage> write = null) =>
            RequestAs(sender, target, route, Body(command, write));

        /// <summary>
        /// Texts of the AuthorityNotice calls sent to peer, in send order; each refused request
        /// adds one entry, so the count also counts handled requests.
        /// </summary>
        static List<string> NoticesTo(long peer) => Sent.Where(s => s.Target == peer && s.Method == AuthorityNotice).Select(s => (string)s.Args[0]).ToList();

        [Fact]
        public void Job14_ARoutedLiftCommandIsCheckedOnTheServerAndHandedToTheOwner()
        {
            var lift = PlaceLift(Spot);
            var zdo = Zdo(lift);
            Host.Look(Spot + new Vector3(0f, 0.1f, 0f));
            Host.Key("P");
            Host.Set("Lift speed (m/s)", "3");
            Host.Key("Escape");
            // While this host owns the lift, the edit from the editor window lands in the ZDO
            // directly.
            Assert.Equal(3f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));

            // Another peer owns the lift now: the server hands it the command in an envelope naming the checked sender and player.
            AddOtherPeer();
            zdo.SetOwner(OtherPeer);
            Host.Key("P");
            Host.Set("Lift speed (m/s)", "1.5");
            Host.Key("Escape");
            var sent = Sent.Single(s => s.Method == "DP_LiftCmd");
            Assert.Equal((OtherPeer, zdo.m_uid), (sent.Target, sent.Zdo));
            // The envelope is read in the order it was written: caller session id, the caller's
            // player id, then the original body as a byte array.
            var envelope = new ZPackage(((ZPackage)sent.Args[0]).GetArray());
            Assert.Equal(Self, envelope.ReadLong());
            Assert.Equal(Host.Player.GetPlayerID(), envelope.ReadLong());
            var body = new ZPackage(envelope.ReadByteArray());
            Assert.Equal("speed", body.ReadString());
            body.ReadLong();
            Assert.Equal(1.5f, body.ReadSingle());
            // The server only forwarded the change, so its copy still holds the earlier speed of
            // 3.
            Assert.Equal(3f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void OnlyAReadyPeerWhoseOwnPlayerCharacterIsKnownMayCommand()
        {
            var zdo = Zdo(PlaceLift(Spot));
            // The peers differ in one way each: peer 1 has no character, peer 2 is not ready and
            // has none, peer 3's character has owner 99, peer 4's character uses the wood_floor
            // prefab, and peer 5 is complete.
            AddOtherPeer(1L, 0L, character: false);
            AddOtherPeer(2L, 0L, ready: false, character: false);
            AddOtherPeer(3L, 300L, characterOwner: 99L);
            AddOtherPeer(4L, 400L, prefab: "wood_floor");
            AddOtherPeer(5L, 500L);
            // Requests run from peer 5 down to 1, each asking for speed peer × 0.5, so the stored
            // value shows which request was accepted.
            for (long peer = 5; peer >= 1; peer--) Ask(peer, zdo.m_uid, "DP_LiftCmd", "speed", p => p.Write(peer * 0.5f));

            foreach (long refused in new[] { 1L, 3L, 4L }) Assert.Equal(new[] { MotionAuthority.PlayerNotReady }, NoticesTo(refused));
            // Peer 2, not ready, gets no reply at all, and peer 5's accepted request sends no
            // notice either.
            Assert.DoesNotContain(Sent, s => s.Target == 2L || s.Target == 5L);
            Assert.Equal(2.5f, zdo.GetFloat(LiftPlatform.KSpeed, 0f)); // peer 5's, sent first
        }

        [Fact]
        public void RequestsRunOnlyOnTheirRouteAndPrefabAtMost60ASecondASender()
        {
            var lift = PlaceLift(Spot);
            var button = ZDOMan.instance.CreateNewZDO(Spot, "DP_LiftCallButton".GetStableHashCode());
            Host.NewMessages();
            // An unknown command on the lift's own route and prefab reaches the handler, which
            // answers the host.
            Ask(Self, lift.RootId, "DP_LiftCmd", "fly");
            Assert.Equal(new[] { "centre: Unknown lift command." }, Host.NewMessages());
            // A lift command aimed at the call button, and an unknown route, are both dropped
            // without any reply.
            Ask(Self, button.m_uid, "DP_LiftCmd", "fly");
            Ask(Self, lift.RootId, "DP_Unknown", "fly");
            Assert.Empty(Host.NewMessages());

            // This peer has no player character, so each handled request yields one notice, making
            // the notice count a counter for the rate cap.
            AddOtherPeer(playerId: 0L, character: false);
            for (int i = 0; i < 61; i++) Ask(OtherPeer, lift.RootId, "DP_LiftCmd", "speed", p => p.Write(3f));
            // 61 requests in one instant give 60 notices: the 61st is over the cap and is dropped
            // silently; the host's own request right after is still answered because the cap is
            // per sender.
            Assert.Equal(60, NoticesTo(OtherPeer).Count);
            Ask(Self, lift.RootId, "DP_LiftCmd", "fly");
            Assert.Single(Host.NewMessages());
            // Waiting just over a second frees the sender's window, so the next request is handled
            // again.
            Host.Wait(1.05f);
            Ask(OtherPeer, lift.RootId, "DP_LiftCmd", "speed", p => p.Write(3f));
            Assert.Equal(61, NoticesTo(OtherPeer).Count);
        }

        [Fact]
        public void ALockedLiftRefusesEditsButTravelsAndAnOwnerlessOneAsksForAVisit()
        {
            var lift = PlaceLift(Spot);
            var zdo = Zdo(lift);
            var top = new LiftFloor("Top", 4f);
            // Two stops, Ground at 0 m and Top at 4 m; the goto below names Top by its Id.
            zdo.Set(LiftPlatform.KFloors, LiftFloors.Serialize(new List<LiftFloor> { new LiftFloor("Ground", 0f), top }));
            zdo.Set(LiftPlatform.KBuild, false);
            zdo.Set(LiftPlatform.KLocked, true);
            AddOtherPeer();

            Ask(OtherPeer, lift.RootId, "DP_LiftCmd", "speed", p => p.Write(3f));
            Assert.Equal(new[] { "This lift is locked by its builder." }, NoticesTo(OtherPeer));
            Assert.Equal(2f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));
            Ask(OtherPeer, lift.RootId, "DP_LiftCmd", "goto", p => p.Write(top.Id));
            Assert.True(lift.Moving);
            Assert.Contains(Sent, s => s.Target == OtherPeer && s.Method == "DP_LiftMsg" && (string)s.Args[0] == "Lift travelling to Top.");

            // With no owner the server cannot hand the command on, so the peer is told to visit
            // the lift instead.
            zdo.SetOwner(0L);
            Ask(OtherPeer, lift.RootId, "DP_LiftCmd", "goto", p => p.Write("ground"));
            Assert.Equal("Visit the structure so its owner can receive this change.", NoticesTo(OtherPeer).Last());
        }

        [Fact]
        public void OwnersTakeEnvelopesAndPlayersNoticesOnlyFromTheServer()
        {
            var lift = PlaceLift(Spot);
            var zdo = Zdo(lift);
            // Builds the envelope the server sends to an owner: caller session id, caller player
            // id, then a body asking for speed 3.
            ZPackage Envelope(long caller, long player)
            {
                var envelope = new ZPackage();
                envelope.Write(caller);
                envelope.Write(player);
                envelope.Write(Body("speed", p => p.Write(3f)).GetArray());
                return envelope;
            }
            // An envelope arriving from another peer rather than the server is ignored, and so is
            // a server envelope naming player 0; only the third, from the server with a real
            // player, sets the speed.
            ZRoutedRpc.instance.InvokeAs(OtherPeer, Self, lift.RootId, "DP_LiftCmd", Envelope(OtherPeer, OtherPlayerId));
            ZRoutedRpc.instance.InvokeAs(Self, Self, lift.RootId, "DP_LiftCmd", Envelope(OtherPeer, 0L));
            Assert.Equal(2f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));
            ZRoutedRpc.instance.InvokeAs(Self, Self, lift.RootId, "DP_LiftCmd", Envelope(OtherPeer, OtherPlayerId));
            Assert.Equal(3f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));

            Host.NewMessages();
            // A notice arriving from another peer instead of the server shows nothing.
            ZRoutedRpc.instance.InvokeAs(OtherPeer, Self, ZDOID.None, AuthorityNotice, "forged");
            Assert.Empty(Host.NewMessages());
        }
    }
}
