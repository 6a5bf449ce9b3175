/*
 * Checks the plug-in after loading: its components on the plug-in object, the three lift pieces in
 * the hammer table and ZNetScene with their category and cost, the floor measurements taken from
 * wood_floor, its config entries, and a load without warnings or errors. It then calls
 * Host.Teardown and checks that no Harmony patch owned by the plug-in's GUID is left.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DynamicMotionShared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job1LoadTests : WorldTest
    {
        /// <summary>
        /// True when any patched method lists owner among its Harmony owners; the ?. and == true
        /// treat a method without patch info as not owned.
        /// </summary>
        static bool OwnsPatch(string owner) =>
            Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m)?.Owners.Contains(owner) == true);

        [Fact]
        public void Job1_ChainloaderLoadsPluginRegistersPiecesAndUnloadsCleanly()
        {
            var plugin = Assert.IsType<DynamicPlatformsPlugin>(Chainloader.PluginInfos[DynamicPlatformsPlugin.PluginGuid].Instance);
            foreach (var type in new[] { typeof(LiftEditor), typeof(LiftPanel), typeof(LiftRegistry), typeof(MotionAuthority) })
                Assert.True(plugin.GetComponent(type), type.Name + " is on the plug-in's object");

            var hammer = PrefabManager.Instance.GetPrefab(PieceTables.Hammer).GetComponent<PieceTable>();
            var category = PieceManager.Instance.GetPieceCategory("Dynamic Storage");
            Assert.NotNull(category);
            // A category created at run time falls outside the values Piece.PieceCategory defines.
            Assert.False(System.Enum.IsDefined(typeof(Piece.PieceCategory), category.Value));
            foreach (var name in new[] { "DP_LiftPlatform", "DP_LiftControls", "DP_LiftCallButton" })
            {
                // p && skips null or destroyed entries in the table; Single also fails if the
                // piece was registered twice.
                var prefab = hammer.m_pieces.Single(p => p && p.name == name);
                Assert.Same(prefab, ZNetScene.instance.GetPrefab(name));
                var piece = prefab.GetComponent<Piece>();
                Assert.Equal(category.Value, piece.m_category);
                // Each piece costs exactly one Wood, which m_recover returns when the piece is
                // removed.
                var cost = Assert.Single(piece.m_resources);
                Assert.Equal("Wood", cost.m_resItem.name);
                Assert.Equal(1, cost.m_amount);
                Assert.True(cost.m_recover);
            }
            Assert.True(ZNetScene.instance.GetPrefab("DP_LiftPlatform").GetComponent<LiftPlatform>());

            // The floor's size comes from wood_floor's meshes (measured in the floor's own frame).
            var floor = PrefabManager.Instance.GetPrefab("wood_floor");
            // Rebuilds the floor's box: each mesh's bounds centre is carried from the mesh's space
            // into the floor's, its size is scaled by the mesh's world scale, and all boxes are
            // merged; rotations are not applied to the sizes.
            var bounds = floor.GetComponentsInChildren<MeshFilter>(true)
                .Select(f => new Bounds(floor.transform.InverseTransformPoint(f.transform.TransformPoint(f.sharedMesh.bounds.center)),
                    Vector3.Scale(f.sharedMesh.bounds.size, f.transform.lossyScale)))
                .Aggregate((a, b) => { a.Encapsulate(b); return a; });
            // VanillaSize is two-dimensional, so its y holds the floor's z depth; values match to
            // three decimals.
            Assert.Equal(bounds.size.x, LiftPlatform.VanillaSize.x, 3);
            Assert.Equal(bounds.size.z, LiftPlatform.VanillaSize.y, 3);
            Assert.Equal(bounds.max.y, LiftPlatform.VanillaTop, 3);
            Assert.Equal(bounds.min.y, LiftPlatform.VanillaBottom, 3);
            Assert.Contains(Jotunn.Logger.Lines, l => l.Contains("Lift Platform floor measured"));

            var config = plugin.Config;
            Assert.Equal(KeyCode.P, config["Lift Editor", "Editor Key"].BoxedValue);
            Assert.Equal(true, config["Lift Editor", "Show Snap Grid Overlay"].BoxedValue);
            Assert.Equal(false, config["Lift Editor", "Open Your Lifts"].BoxedValue);
            var opacity = config["Lift Editor", "Window Opacity"];
            Assert.Equal(1f, opacity.BoxedValue);
            var opacityRange = Assert.IsType<AcceptableValueRange<float>>(opacity.Description.AcceptableValues);
            Assert.Equal((0.25f, 1f), (opacityRange.MinValue, opacityRange.MaxValue));
            // Exactly eight keys sit under Server Limits, and each limit in PlatformLimits.All
            // must be one of them with its own default, range and admin-only tag.
            var limits = config.Keys.Where(k => k.Section == "Server Limits").ToArray();
            Assert.Equal(8, limits.Length);
            foreach (var limit in PlatformLimits.All)
            {
                var entry = config["Server Limits", limit.Key];
                // Same, not Equal: the limit holds the very entry bound in the config file.
                Assert.Same(limit.Entry, entry);
                Assert.Equal(limit.Default, entry.DefaultValue);
                Assert.Equal(limit.Default, entry.BoxedValue);
                var range = Assert.IsType<AcceptableValueRange<float>>(entry.Description.AcceptableValues);
                Assert.Equal((limit.Min, limit.Max), (range.MinValue, range.MaxValue));
                Assert.Contains(entry.Description.Tags, t => t is Jotunn.Configs.ConfigurationManagerAttributes a && a.IsAdminOnly == true);
            }

            // Every patch target was found: no "not found", "could not patch" or "placement surface hook" warning.
            Assert.DoesNotContain(Jotunn.Logger.Lines, l => l.StartsWith("[Warning]") || l.StartsWith("[Error]"));
            Assert.Empty(EngineLoop.Errors);
            // Patches under the plug-in's GUID exist while it is loaded and must all be gone after
            // teardown.
            Assert.True(OwnsPatch(DynamicPlatformsPlugin.PluginGuid));

            Host.Teardown();
            Assert.False(OwnsPatch(DynamicPlatformsPlugin.PluginGuid));
        }
    }
}
