/*
 * Sets up the lift mod and defines how built pieces ride a lift. When the plugin wakes it binds
 * its client settings, installs Harmony patches and motion streaming, registers command routes
 * with their authorization callbacks, and adds the editor, panel and registry components to its
 * own GameObject. Once vanilla prefabs exist, it clones wood_floor into the lift platform and sign
 * into two control pieces, recording the floor's measured size and mesh as static template data on
 * LiftPlatform. LiftAttachment stores a piece's lift key and its pose relative to the lift root in
 * the piece's ZDO. It polls every half second until that lift is found, then joins it and disables
 * itself so the lift drives its motion.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DynamicMotionShared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DynamicPlatforms
{
    /// <summary>
    /// Jotunn must be loaded first, and Jotunn's network compatibility check requires every
    /// connected client to run this mod at a matching version down to the patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal sealed class DynamicPlatformsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.gardetec.DynamicPlatforms";
        public const string PluginName = "DynamicPlatforms Elevators";
        public const string PluginVersion = "0.2.0";
        /// <summary>
        /// Every piece built through TestCost lands in this hammer category, so all three lift
        /// pieces appear together.
        /// </summary>
        internal const string BuildCategory = "Dynamic Storage";

        private ConfigEntry<KeyCode> editorKey;
        private ConfigEntry<bool> showGridOverlay;
        private Harmony harmony;
        /// <summary>
        /// Assigned at the start of Awake. The static accessors below read through it and fall back
        /// to defaults while it or its config entries are still null.
        /// </summary>
        internal static DynamicPlatformsPlugin Current { get; private set; }

        /// <summary>Decorative blueprint grid and snap markers on the lift frame (client-local).</summary>
        internal static bool ShowGridOverlay
        {
            get => Current?.showGridOverlay?.Value ?? true;
            // If the config entry is not bound yet, the assignment is dropped and nothing is
            // persisted.
            set { if (Current?.showGridOverlay != null) Current.showGridOverlay.Value = value; }
        }
        internal static KeyCode EditorKey => Current?.editorKey?.Value ?? KeyCode.P;

        /// <summary>
        /// With the default key, EditorPromptText("Lift Editor") yields
        /// "[&lt;color=yellow&gt;&lt;b&gt;P&lt;/b&gt;&lt;/color&gt;] Lift Editor".
        /// </summary>
        internal static string EditorPromptText(string action) => $"[<color=yellow><b>{EditorKey}</b></color>] {action}";
        internal static string EditorPrompt => EditorPromptText("Lift Editor");
        /// <summary>
        /// Before the game's Localization instance exists this returns the literal "Use";
        /// afterwards it resolves the $KEY_Use token.
        /// </summary>
        internal static string UseKeyLabel => Localization.instance == null ? "Use" : Localization.instance.Localize("$KEY_Use");
        internal static string UsePromptText(string action) => $"[<color=yellow><b>{UseKeyLabel}</b></color>] {action}";

        /// <summary>
        /// Config binding comes before patches, routes and components that may read it. Piece
        /// registration is deferred to the vanilla-prefabs event because it clones vanilla prefabs.
        /// </summary>
        private void Awake()
        {
            Current = this;
            // The Order values (100 here, 95 below) place the editor key above the overlay toggle
            // in a configuration manager listing.
            editorKey = Config.Bind(
                "Lift Editor",
                "Editor Key",
                KeyCode.P,
                new ConfigDescription(
                    "Client-local. Key that opens the Lift Editor while looking at a lift, and call-button settings while looking at a call button.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100 }));
            showGridOverlay = Config.Bind(
                "Lift Editor",
                "Show Snap Grid Overlay",
                true,
                new ConfigDescription(
                    "Client-local. Draw the blueprint grid lines and snap point markers on lift frames in build mode.",
                    null,
                    new ConfigurationManagerAttributes { Order = 95 }));
            PlatformLimits.Bind(Config);
            LiftEditor.BindSettings(Config);
            harmony = new Harmony(PluginGuid);
            // The key name "dp_lift" passed here is the same string as LiftAttachment.KLift, so
            // both must stay in step.
            MotionStreaming.Install(harmony, "DP_LiftPlatform", "dp_lift", "dp_key");
            LiftPatches.Install(harmony);
            var authority = gameObject.AddComponent<MotionAuthority>();
            authority.Initialize(PluginGuid);
            // Each route ties a command name to a prefab name and the callback that decides
            // whether the command is allowed. Call-button size and the two style commands go
            // through LiftControlPresentation instead of the piece's own class.
            authority.AddRoute("DP_LiftCmd", "DP_LiftPlatform", LiftPlatform.Authorize);
            authority.AddRoute("DP_CallCmd", "DP_LiftCallButton", LiftCallButton.Authorize);
            authority.AddRoute("DP_ControlCmd", "DP_LiftControls", LiftControlPresentation.Authorize);
            authority.AddRoute("DP_CallSizeCmd", "DP_LiftCallButton", LiftControlPresentation.Authorize);
            authority.AddRoute("DP_ControlStyleCmd", "DP_LiftControls", LiftControlPresentation.AuthorizeStyle);
            authority.AddRoute("DP_CallStyleCmd", "DP_LiftCallButton", LiftControlPresentation.AuthorizeStyle);
            // These components live on the plugin object and share its lifetime.
            gameObject.AddComponent<LiftEditor>();
            gameObject.AddComponent<LiftPanel>();
            gameObject.AddComponent<LiftRegistry>();
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPieces;
            Jotunn.Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Undoes Awake: drops the event subscription, removes every patch made under this GUID
        /// (the null check covers an Awake that failed before creating Harmony), and releases
        /// shared presentation resources.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            harmony?.UnpatchSelf();
            EditorBranding.Release();
            LiftControlPresentation.Release();
        }

        private void RegisterPieces()
        {
            // Unsubscribing first makes registration run at most once, even if the event fires
            // again later.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            // Each piece is registered in its own try, so one failing clone is logged and does not
            // stop the other two.
            try { RegisterPlatform(); }
            catch (Exception error) { Jotunn.Logger.LogError("Lift Platform not registered: " + error); }
            try { RegisterSignPiece<LiftControls>("DP_LiftControls", "Lift Controls", "Build on a lift in build mode. Use it to open the lift panel and choose a floor."); }
            catch (Exception error) { Jotunn.Logger.LogError("Lift Controls not registered: " + error); }
            try { RegisterSignPiece<LiftCallButton>("DP_LiftCallButton", "Lift Call Button", "Build at a landing or on a lift in build mode. Use it as a direct button for one chosen floor."); }
            catch (Exception error) { Jotunn.Logger.LogError("Lift Call Button not registered: " + error); }
        }

        /// <summary>
        /// All three pieces use the hammer table and cost one Wood. The RequirementConfig arguments
        /// are amount 1, no extra cost per level, and recoverable on deconstruction.
        /// </summary>
        private static PieceConfig TestCost(string name, string description)
        {
            var config = new PieceConfig
            {
                Name = name,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = BuildCategory
            };
            config.AddRequirement(new RequirementConfig("Wood", 1, 0, true));
            return config;
        }

        private static void StripVisuals(GameObject prefab, bool keepRenderers)
        {
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
            if (!keepRenderers)
            {
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(filter);
            }
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (var point in prefab.GetComponentsInChildren<Transform>(true)
                .Where(t => t && t != prefab.transform && t.CompareTag("snappoint")).ToArray())
                UnityEngine.Object.DestroyImmediate(point.gameObject);
        }

        /// <summary>
        /// Builds the platform prefab: clone wood_floor, strip its snap points, move every existing
        /// child under a DP_Visual holder, measure the floor and capture its mesh template, adjust
        /// wear, then add LiftPlatform and register it.
        /// </summary>
        private static void RegisterPlatform()
        {
            var source = PrefabManager.Instance.GetPrefab("wood_floor");
            if (!source) { Jotunn.Logger.LogError("Lift Platform: vanilla wood_floor missing."); return; }
            // Takes the first non-null shared material among wood_floor's renderers. It can stay
            // null if none has one.
            LiftPlatform.FrameMaterial = source.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial).FirstOrDefault(m => m);
            var prefab = PrefabManager.Instance.CreateClonedPrefab("DP_LiftPlatform", source);
            // A failed clone stops here without a log line of its own.
            if (!prefab) return;
            // Keep the floor model, mesh colliders, renderers and so on in a child.
            // The platform root stays clean for its exact synchronized collider and guide.
            foreach (var point in prefab.GetComponentsInChildren<Transform>(true)
                .Where(t => t && t != prefab.transform && t.CompareTag("snappoint")).ToArray())
                UnityEngine.Object.DestroyImmediate(point.gameObject);
            var visual = new GameObject("DP_Visual");
            visual.transform.SetParent(prefab.transform, false);
            // The children are snapshotted with ToArray because reparenting changes the
            // transform's child list during enumeration. Passing true keeps their world poses, so
            // the floor model does not shift.
            foreach (var child in prefab.transform.Cast<Transform>().Where(t => t != visual.transform).ToArray())
                child.SetParent(visual.transform, true);
            // Measuring after the reparent still works in root space, because the children kept
            // their world placement.
            MeasureFloor(prefab.transform);
            CaptureFloorTemplate(prefab.transform);
            var wear = prefab.GetComponent<WearNTear>();
            // Re-enables roof and support wear and turns off automatic fragments when the platform
            // breaks.
            if (wear) { wear.m_noRoofWear = false; wear.m_noSupportWear = false; wear.m_autoCreateFragments = false; }
            prefab.AddComponent<LiftPlatform>();
            AddPiece(prefab, TestCost("Lift Platform", "The blueprint frame and anchor for a lift. Build your lift on it in build mode; it hides when you finish building."));
        }

        /// <summary>
        /// Transforms all eight corners of each rendered mesh's local bounds into root space and
        /// unions them. For example, a mesh with bounds (-1,-0.1,-1)..(1,0.1,1) under an identity
        /// transform gives size (2,2), centre (0,0), top 0.1 and bottom -0.1.
        /// </summary>
        private static void MeasureFloor(Transform root)
        {
            bool found = false;
            Vector3 minimum = Vector3.zero, maximum = Vector3.zero;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only meshes that carry a MeshRenderer are measured; bare mesh filters are
                // ignored.
                if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>()) continue;
                Matrix4x4 toRoot = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var bounds = filter.sharedMesh.bounds;
                // The three low bits of i pick min or max per axis. For example, i = 5 (binary
                // 101) picks max.x, min.y and max.z.
                for (int i = 0; i < 8; ++i)
                {
                    var corner = toRoot.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z));
                    if (!found) { minimum = maximum = corner; found = true; }
                    else { minimum = Vector3.Min(minimum, corner); maximum = Vector3.Max(maximum, corner); }
                }
            }
            // A box under 0.1 m on x or z counts as a failed measurement. The LiftPlatform statics
            // are then left at whatever values they already hold.
            if (!found || maximum.x - minimum.x < 0.1f || maximum.z - minimum.z < 0.1f)
            {
                Jotunn.Logger.LogWarning("Lift Platform: could not measure wood_floor; assuming 2 x 2 m.");
                return;
            }
            LiftPlatform.VanillaSize = new Vector2(maximum.x - minimum.x, maximum.z - minimum.z);
            LiftPlatform.VanillaCentre = new Vector2((minimum.x + maximum.x) * 0.5f, (minimum.z + maximum.z) * 0.5f);
            LiftPlatform.VanillaTop = maximum.y;
            LiftPlatform.VanillaBottom = minimum.y;
            // Colliders on the root itself were not moved into DP_Visual by the reparent, so they
            // are reported as fixed-size.
            int rootColliders = root.GetComponents<Collider>().Length;
            if (rootColliders > 0)
                Jotunn.Logger.LogWarning($"Lift Platform: wood_floor has {rootColliders} root collider(s) that will not stretch.");
            Jotunn.Logger.LogInfo("Lift Platform floor measured: " + LiftPlatform.VanillaSize +
                " top " + maximum.y.ToString("0.00") + " bottom " + minimum.y.ToString("0.00"));
        }

        /// <summary>
        /// Chooses the renderer used as the round-platform template. The first renderer with a mesh
        /// is kept as a fallback. The search stops at the first one whose "parent/name" contains
        /// "new" but not "lod", ignoring case, so "Base/new_floor" wins over "new_lod1".
        /// </summary>
        private static void CaptureFloorTemplate(Transform root)
        {
            MeshRenderer floor = null;
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                string path = renderer.transform.parent ? renderer.transform.parent.name + "/" + renderer.name : renderer.name;
                bool preferred = path.IndexOf("new", StringComparison.OrdinalIgnoreCase) >= 0
                    && path.IndexOf("lod", StringComparison.OrdinalIgnoreCase) < 0;
                if (!floor || preferred)
                {
                    floor = renderer;
                    if (preferred) break;
                }
            }
            if (!floor)
            {
                Jotunn.Logger.LogWarning("Lift Platform: no wood_floor mesh found for round platforms.");
                return;
            }
            var source = floor.transform;
            LiftPlatform.FloorMesh = floor.GetComponent<MeshFilter>().sharedMesh;
            LiftPlatform.FloorMaterials = floor.sharedMaterials;
            // Position and rotation are stored relative to the root, but the scale is lossyScale,
            // meaning world scale.
            LiftPlatform.FloorMeshPosition = root.InverseTransformPoint(source.position);
            LiftPlatform.FloorMeshRotation = Quaternion.Inverse(root.rotation) * source.rotation;
            LiftPlatform.FloorMeshScale = source.lossyScale;
            Jotunn.Logger.LogInfo("Lift Platform round template: " + source.name + " (" + LiftPlatform.FloorMesh.name + ")");
        }

        /// <summary>
        /// Clones the vanilla sign, removes its Sign component, and adds the given behaviour plus
        /// LiftControlPresentation before registering the piece.
        /// </summary>
        private static void RegisterSignPiece<T>(string prefabName, string name, string description) where T : Component
        {
            var source = PrefabManager.Instance.GetPrefab("sign");
            if (!source) { Jotunn.Logger.LogError(name + ": vanilla sign missing."); return; }
            var prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            if (!prefab) return;
            var sign = prefab.GetComponent<Sign>();
            if (sign) UnityEngine.Object.DestroyImmediate(sign);
            prefab.AddComponent<T>();
            prefab.AddComponent<LiftControlPresentation>();
            AddPiece(prefab, TestCost(name, description));
        }

        /// <summary>
        /// Wraps the prefab with fixReference off and logs whether PieceManager accepted it.
        /// </summary>
        private static void AddPiece(GameObject prefab, PieceConfig config)
        {
            var piece = new CustomPiece(prefab, false, config);
            if (!PieceManager.Instance.AddPiece(piece))
                Jotunn.Logger.LogError("Jotunn rejected " + prefab.name + ".");
            else Jotunn.Logger.LogInfo("Registered " + prefab.name + ".");
        }
    }
    /// <summary>
    /// Makes a built piece a passenger of a lift. The persistent link lives in the piece's ZDO, so
    /// it survives reloads and is rebuilt in Awake.
    /// </summary>
    public sealed class LiftAttachment : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// ZDO key names. KLift matches the key name handed to MotionStreaming in the plugin.
        /// </summary>
        internal const string KLift = "dp_lift", KLocalPos = "dp_lpos", KLocalRot = "dp_lrot";
        internal string LiftKey { get; private set; } = "";
        internal LiftPlatform Lift { get; private set; }
        private ZNetView nview;
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;
        /// <summary>
        /// Time before which Update will not retry the lift lookup; it throttles the lookup to
        /// twice a second.
        /// </summary>
        private float nextLookup;
        private ColliderVisibility visibility;
        private Rigidbody body;
        /// <summary>
        /// True whenever the ZDO holds a non-empty lift key, whether or not that lift is currently
        /// loaded.
        /// </summary>
        internal static bool IsLinked(ZNetView view) => view && view.IsValid() && view.GetZDO() != null && view.GetZDO().GetString(KLift, "").Length > 0;

        /// <summary>
        /// Returns null for an invalid view or a lift that is missing, invalid or dismantling.
        /// Otherwise it writes the lift's root id, key and the piece's current pose relative to the
        /// lift root, then reuses or adds the component and reloads it, so the in-memory state
        /// always comes from the ZDO.
        /// </summary>
        internal static LiftAttachment Attach(GameObject piece, LiftPlatform lift)
        {
            var view = piece.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !lift || !lift.Valid || lift.Dismantling) return null;
            var zdo = view.GetZDO();
            zdo.Set("motion_root_v1", lift.RootId);
            var root = lift.transform;
            zdo.Set(KLift, lift.Key);
            zdo.Set(KLocalPos, root.InverseTransformPoint(piece.transform.position));
            zdo.Set(KLocalRot, Quaternion.Inverse(root.rotation) * piece.transform.rotation);
            var attachment = piece.GetComponent<LiftAttachment>() ?? piece.AddComponent<LiftAttachment>();
            attachment.Load();
            return attachment;
        }

        /// <summary>
        /// Loading in Awake covers pieces restored from a save as well as freshly attached ones.
        /// </summary>
        private void Awake() { nview = GetComponent<ZNetView>(); Load(); }

        private void Load()
        {
            if (!nview) nview = GetComponent<ZNetView>();
            if (!nview || !nview.IsValid()) return;
            var zdo = nview.GetZDO();
            LiftKey = zdo.GetString(KLift, "");
            localPosition = zdo.GetVec3(KLocalPos, Vector3.zero);
            localRotation = zdo.GetQuaternion(KLocalRot, Quaternion.identity);
            nextLookup = 0f;
            // Every loaded piece is marked as moving, but a kinematic body is ensured only when a
            // lift key is present.
            LiftPlatform.MarkMoving(gameObject);
            if (LiftKey.Length > 0) body = LiftPlatform.EnsureKinematicBody(gameObject);
            TryLink();
        }

        /// <summary>
        /// Once the lift is found, the piece joins it and disables this component, which stops the
        /// Update polling.
        /// </summary>
        private void TryLink()
        {
            if (Lift || LiftKey.Length == 0) return;
            var lift = LiftPlatform.Find(LiftKey);
            if (!lift) return;
            Lift = lift;
            lift.AddMember(this);
            // The platform owns motion. Leaving every component enabled (Update,
            // hover, renderer space) is just per-frame overhead and also makes
            // this item look like a pending preview when build mode opens.
            enabled = false;
        }

        /// <summary>
        /// Retries the link every 0.5 s while the lift is not yet found, for example while it has
        /// not loaded.
        /// </summary>
        private void Update()
        {
            if (Lift || Time.time < nextLookup) return;
            nextLookup = Time.time + 0.5f;
            TryLink();
        }

        /// <summary>
        /// The visibility helper is created on first use and then reused.
        /// </summary>
        private ColliderVisibility Visibility => visibility ?? (visibility = new ColliderVisibility(gameObject));

        internal System.Collections.Generic.IEnumerable<Collider> SolidColliders()
        {
            return Visibility.Solids();
        }

        internal void SetTravelCollision(bool traveling, System.Func<Collider, bool> coverage = null)
        {
            Visibility.Travel(traveling, coverage);
        }

        /// <summary>
        /// Pieces holding a Container or Door anywhere below them never provide a surface. The
        /// matrix maps collider space into lift-root space through the stored local pose rather
        /// than the current transform.
        /// </summary>
        internal bool TryCollisionSurface(Collider collider, out SurfaceBox shape)
        {
            shape = null;
            if (GetComponentInChildren<Container>(true) || GetComponentInChildren<Door>(true)) return false;
            var expected = Matrix4x4.TRS(localPosition, localRotation, transform.localScale);
            return SurfaceProfile.TryBox(collider, expected * transform.worldToLocalMatrix * collider.transform.localToWorldMatrix, out shape);
        }

        /// <summary>
        /// Gathers bounding-box corners in lift-root space from visible mesh renderers and solid
        /// colliders. Decorations, disabled or inactive renderers, particles and lines are skipped.
        /// Renderers without a mesh contribute their world-space bounds. The method fails as soon
        /// as a collider cannot be measured. An empty result falls back to the local position, and
        /// any non-finite point makes it return false.
        /// </summary>
        internal bool TryFramePoints(System.Collections.Generic.List<Vector3> points)
        {
            var expected = Matrix4x4.TRS(localPosition, localRotation, transform.localScale);
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || renderer.GetComponentInParent<ControlDecoration>() || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy || renderer is ParticleSystemRenderer || renderer is LineRenderer) continue;
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter && filter.sharedMesh)
                    AddFrameCorners(points, filter.sharedMesh.bounds, expected * transform.worldToLocalMatrix * filter.transform.localToWorldMatrix);
                else AddFrameCorners(points, renderer.bounds, expected * transform.worldToLocalMatrix);
            }
            foreach (var collider in SolidColliders())
            {
                Bounds measured;
                if (!CollisionProfile.TryLocalBounds(collider, collider.transform, out measured)) return false;
                AddFrameCorners(points, measured, expected * transform.worldToLocalMatrix * collider.transform.localToWorldMatrix);
            }
            if (points.Count == 0) points.Add(localPosition);
            return points.TrueForAll(MotionAuthority.Finite);
        }

        private static void AddFrameCorners(System.Collections.Generic.List<Vector3> points, Bounds bounds, Matrix4x4 matrix)
        {
            var min = bounds.min; var max = bounds.max;
            for (int i = 0; i < 8; ++i)
                points.Add(matrix.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
        }

        /// <summary>
        /// Only the owner writes. The saved pose is the root pose composed with the stored offset;
        /// for example, a root at (10,5,0) with no rotation and a localPosition of (1,0,2) saves
        /// (11,5,2).
        /// </summary>
        internal void SaveWorldPose(Vector3 rootPosition, Quaternion rootRotation)
        {
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            if (Lift) nview.GetZDO().Set("motion_root_v1", Lift.RootId);
            nview.GetZDO().SetPosition(rootPosition + rootRotation * localPosition);
            nview.GetZDO().SetRotation(rootRotation * localRotation);
        }

        internal void Follow(Transform root) => Teleport(root.position, root.rotation);

        /// <summary>
        /// Snaps both the transform and the body at once, without interpolation.
        /// </summary>
        internal void Teleport(Vector3 rootPosition, Quaternion rootRotation)
        {
            Visibility.Maintain();
            var position = rootPosition + rootRotation * localPosition;
            var rotation = rootRotation * localRotation;
            transform.SetPositionAndRotation(position, rotation);
            if (body) { body.position = position; body.rotation = rotation; }
        }

        /// <summary>
        /// With a body, moves through MovePosition and MoveRotation so the physics step carries the
        /// motion. Without one, it sets the transform directly. A body exists only if a lift key
        /// was present at load time.
        /// </summary>
        internal void MoveTo(Vector3 rootPosition, Quaternion rootRotation)
        {
            Visibility.Maintain();
            var position = rootPosition + rootRotation * localPosition;
            var rotation = rootRotation * localRotation;
            if (body) { body.MovePosition(position); body.MoveRotation(rotation); return; }
            transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Ignores calls from any other lift. Re-enabling the component resumes Update, which may
        /// relink through the lift key still stored in the ZDO.
        /// </summary>
        internal void Detach(LiftPlatform lift)
        {
            if (Lift == lift)
            {
                Visibility.Restore();
                Lift = null;
                enabled = true;
            }
        }

        /// <summary>
        /// Removes the piece from its lift's member list when it is destroyed.
        /// </summary>
        private void OnDestroy() { if (Lift) Lift.RemoveMember(this); }

        /// <summary>
        /// Empty when unlinked. Otherwise it shows "Lift", then the build-mode tag or current floor
        /// name, " | locked" when locked, and the editor key prompt.
        /// </summary>
        public string GetHoverText()
        {
            if (!Lift) return "";
            return "Lift\n" + (Lift.BuildMode ? "<color=orange>Build mode</color>" : Lift.CurrentFloorName)
                + (Lift.Locked ? " | locked" : "") + "\n" + DynamicPlatformsPlugin.EditorPrompt;
        }
        public string GetHoverName() => "Lift";
        public float GetHoverOffset() => 0f;
    }
}
