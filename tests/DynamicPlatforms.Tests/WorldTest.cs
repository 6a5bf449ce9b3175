using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    /// <summary>Each test gets a fresh world with the plug-in loaded, torn down afterwards; the set-ups the jobs share.</summary>
    public abstract class WorldTest : IDisposable
    {
        protected WorldTest() { Host.Boot(); }
        public void Dispose() { Host.Teardown(); }

        /// <summary>Where the tests build their lift, in front of the player.</summary>
        protected static readonly Vector3 Spot = new Vector3(0f, 0f, 5f);
        const string AuthorizedCommand = DynamicPlatformsPlugin.PluginGuid + "_AuthorizedCommand";
        protected const string AuthorityNotice = DynamicPlatformsPlugin.PluginGuid + "_AuthorityNotice";
        /// <summary>The connection and player id of another player (see AddOtherPeer).</summary>
        protected const long OtherPeer = 4242L, OtherPlayerId = 777L;

        protected static ZDO Zdo(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO();
        protected static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();
        /// <summary>A text without its rich-text tags.</summary>
        protected static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");
        /// <summary>The open windows' lines, one text.</summary>
        protected static string Window => string.Join("\n", Host.WindowTexts());
        /// <summary>The size of a control's or call button's board collider.</summary>
        protected static Vector3 BoardSize(GameObject control) => control.GetComponentsInChildren<BoxCollider>().Single(b => b.name == "Board").size;

        protected static LiftPlatform PlaceLift(Vector3 at, float yaw = 0f) => Host.Place(LiftPlatform.PrefabName, at, yaw).GetComponent<LiftPlatform>();

        /// <summary>A lift in build mode at Spot with a wood floor on it and a wood wall at its far edge.</summary>
        protected static LiftPlatform PlaceLiftWithFloorAndWall(out GameObject floor, out GameObject wall)
        {
            var lift = PlaceLift(Spot);
            floor = Host.Place("wood_floor", Spot + new Vector3(0f, 0.2f, 0f));
            wall = Host.Place("wood_wall", Spot + new Vector3(0f, 0.4f, 0.9f));
            Assert.Equal(2, lift.Members.Count);
            return lift;
        }

        /// <summary>Looks at the aim and presses P (the Lift Editor), adds the floors on the FLOORS page and, when asked,
        /// finishes building on THIS LIFT; the editor stays open.</summary>
        protected static void OpenEditorAndAddFloors(Vector3 aim, bool finish, params (string name, float height)[] floors)
        {
            Host.Look(aim);
            Host.Key("P");
            Host.Click("FLOORS");
            foreach (var (name, height) in floors)
            {
                Host.Set("New floor name", name);
                Host.Set("height", height.ToString(CultureInfo.InvariantCulture));
                Host.Click("Add");
            }
            if (finish) { Host.Click("THIS LIFT"); Host.Click("Finish building"); }
        }

        /// <summary>Another player's connection; its character is a Player object owned by that connection unless told otherwise.</summary>
        protected static long AddOtherPeer(long uid = OtherPeer, long playerId = OtherPlayerId, bool ready = true, bool character = true,
            long characterOwner = 0L, string prefab = "Player")
        {
            var peer = new ZNetPeer { m_uid = uid, m_ready = ready, m_playerName = "Other" };
            if (character)
            {
                var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 0f, -20f), prefab.GetStableHashCode());
                zdo.SetOwner(characterOwner != 0L ? characterOwner : uid);
                zdo.Set("playerID", playerId);
                peer.m_characterID = zdo.m_uid;
            }
            ZNet.instance.AddPeer(peer);
            return uid;
        }

        /// <summary>A routed command to the server (this host) as that peer sends it.</summary>
        protected static void RequestAs(long sender, ZDOID target, string route, ZPackage body) =>
            ZRoutedRpc.instance.InvokeAs(sender, ZDOMan.GetSessionID(), ZDOID.None, AuthorizedCommand, target, route, body);

        /// <summary>An enabled ward of someone else at that point.</summary>
        protected static ZDO AddOthersWard(Vector3 at)
        {
            var ward = ZDOMan.instance.CreateNewZDO(at, "guard_stone".GetStableHashCode());
            ward.Set(ZDOVars.s_enabled, true);
            ward.Set(ZDOVars.s_creator, 999L);
            return ward;
        }

        /// <summary>Makes the lift another player's, locked by them.</summary>
        protected static void LockByAnotherBuilder(LiftPlatform lift)
        {
            Zdo(lift).Set(LiftPlatform.KLocked, true);
            Zdo(lift).Set(ZDOVars.s_creator, Host.Player.GetPlayerID() + 1);
        }
    }
}
