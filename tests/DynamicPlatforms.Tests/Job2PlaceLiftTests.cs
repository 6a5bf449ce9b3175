/*
 * Previews and then places a Lift Platform. The ghost has the frame outline but no ZDO. The placed
 * lift saves its key, base position, yaw, build mode, shape, size, floors and speed, carries its
 * overlay parts, registers in LiftPlatform.Loaded and ByKey, and shows build-mode hover text.
 */
using System.Linq;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job2PlaceLiftTests : WorldTest
    {
        /// <summary>
        /// Searches inactive children too, since GetComponentsInChildren is called with true.
        /// </summary>
        static bool Has(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).Any(t => t.name == name);

        [Fact]
        public void Job2_PlacingALiftPlatformGivesItsFrameStateAndHoverText()
        {
            var ghost = Host.Player.PreviewPiece(LiftPlatform.PrefabName, Spot, 30f);
            Assert.True(ghost);
            Assert.Null(Zdo(ghost));
            Assert.True(Has(ghost, "DP_FrameOutline"));
            Host.Player.EndPlacement();

            var placed = Host.Place(LiftPlatform.PrefabName, Spot, 30f);
            Assert.True(placed);
            var lift = placed.GetComponent<LiftPlatform>();
            var zdo = Zdo(placed);
            string key = zdo.GetString(LiftPlatform.KKey, "");
            Assert.NotEqual("", key);
            // The fallback of 99s makes a missing base value fail the distance check.
            Assert.Equal(0f, Vector3.Distance(Spot, zdo.GetVec3(LiftPlatform.KBase, Vector3.one * 99f)), 3);
            Assert.Equal(30f, zdo.GetFloat(LiftPlatform.KYaw0, 0f), 2);
            Assert.True(zdo.GetBool(LiftPlatform.KBuild, false));
            Assert.Equal(0, zdo.GetInt(LiftPlatform.KShape, -1));
            Assert.Equal(3f, zdo.GetFloat(LiftPlatform.KWidth, 0f));
            Assert.Equal(3f, zdo.GetFloat(LiftPlatform.KDepth, 0f));
            Assert.Contains("Ground", zdo.GetString(LiftPlatform.KFloors, ""));
            Assert.Equal(2f, zdo.GetFloat(LiftPlatform.KSpeed, 0f));
            Assert.Equal(Host.Player.GetPlayerID(), placed.GetComponent<Piece>().GetCreator());
            foreach (var part in new[] { "DP_BlueprintFill", "DP_BlueprintGrid", "DP_FrameOutline", "DP_BuildLimit", "_snappoint" })
                Assert.True(Has(placed, part), part);
            Assert.Contains(lift, LiftPlatform.Loaded);
            Assert.Same(lift, LiftPlatform.ByKey[key]);

            Host.Look(Spot);
            Assert.Equal("Lift Platform\nBuild mode\n[P] Lift Editor", Plain(Host.HoverText));
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
