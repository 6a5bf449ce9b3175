/*
 * Runs a networked lift platform. Its saved state lives in ZDO keys, and its travel is stored as a
 * start offset, an end offset, a start time and a speed. Because of that, peers that read the same
 * values and network clock compute the same eased height each frame without streaming positions.
 * Clients send commands through Send; the owner's RPC_Command unpacks them and replies with
 * messages through Reply. FixedUpdate moves a kinematic body, the attached members and loose
 * rigidbodies, and swaps member colliders for measured boxes during travel. RefreshFrame rebuilds
 * the frame collider, blueprint overlay, guides and snap points whenever their signature changes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
namespace DynamicPlatforms
{
    /// <summary>Dynamic frame for a complete vanilla floor. Only this frame rises; authored pieces ride on it.</summary>
    public sealed class LiftPlatform : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Maps a saved lift key to its loaded component. EnsureRegistered fills it. OnDestroy
        /// removes an entry only while it still points at the instance being destroyed, so a newer
        /// instance with the same key is not dropped.
        /// </summary>
        internal static readonly Dictionary<string, LiftPlatform> ByKey = new Dictionary<string, LiftPlatform>();
        /// <summary>
        /// Lifts that have run EnsureRegistered; UpdateRider scans this list in order and picks the
        /// first lift that accepts a character.
        /// </summary>
        internal static readonly List<LiftPlatform> Loaded = new List<LiftPlatform>();

        internal const string PrefabName = "DP_LiftPlatform";
        internal const float DefaultSpeed = 2f;
        /// <summary>
        /// ZDO field names. KStart holds the travel start in whole milliseconds (Now × 1000 cast to
        /// long). KFrom and KTo are heights above the base pose. Reads of KBuild default to true,
        /// so a lift with no saved value counts as being in build mode.
        /// </summary>
        internal const string KKey = "dp_key", KBase = "dp_base", KBuild = "dp_build", KLocked = "dp_locked", KShape = "dp_shape", KWidth = "dp_width", KDepth = "dp_depth",
            KFloors = "dp_floors", KSpeed = "dp_speed", KFrom = "dp_from", KTo = "dp_to", KStart = "dp_t0", KMoveSpeed = "dp_mspeed", KYaw0 = "dp_yaw0", KOffset = "dp_offset",
            KYawOffset = "dp_yawoff", KGridSpacing = "dp_gs", KGridOffsetX = "dp_gox", KGridOffsetZ = "dp_goz", KGridRotation = "dp_grot", KGridInner = "dp_gin", KGridEdges = "dp_ged",
            KCollision = "dp_collision_v2", KSimpleCollision = "dp_simple_collision";
        /// <summary>
        /// Limit applied to each axis of the "offset" command, so every component of the saved
        /// offset ends up within ±3.
        /// </summary>
        internal const float MaxMoveOffset = 3f;
        internal static bool ShowCollision;
        internal static Material FrameMaterial;

        internal const string VisualName = "DP_Visual";
        internal static Mesh FloorMesh;
        internal static Material[] FloorMaterials;
        internal static Vector3 FloorMeshPosition;
        /// <summary>
        /// Size and centre of the stock floor piece. RefreshFrame uses them to scale the placement
        /// visual: a 3 by 3 footprint over a 2 by 2 piece gives a scale of 1.5 on x and z.
        /// </summary>
        internal static Vector2 VanillaSize = new Vector2(2f, 2f), VanillaCentre = Vector2.zero;
        /// <summary>
        /// Top and bottom of the stock slab. SlabThickness is their difference with a floor of
        /// 0.05, so the defaults 0 and -0.1 give 0.1.
        /// </summary>
        internal static float VanillaTop, VanillaBottom = -0.1f;
        internal static Vector3 FloorMeshScale = Vector3.one;
        internal static Quaternion FloorMeshRotation = Quaternion.identity;
        /// <summary>
        /// Convex slab mesh owned by this lift. It is destroyed before each rebuild in RefreshFrame
        /// and again in OnDestroy.
        /// </summary>
        private Mesh colliderMesh;
        /// <summary>
        /// Last saved collision text and geometry string that RefreshCollision parsed. A change in
        /// either one forces the saved profile to be read again.
        /// </summary>
        private string collisionText = "", collisionShape = "";
        /// <summary>
        /// Parsed saved collision profile; null means no usable measurement, which is what
        /// CollisionReady reports.
        /// </summary>
        private DynamicMotionShared.SurfaceProfile collisionProfile;
        /// <summary>
        /// Parallel pools: index i of tripBoxes and tripOutlines sit on the same child object
        /// created by BuildCollisionBoxes, and the pools only grow.
        /// </summary>
        private readonly List<BoxCollider> tripBoxes = new List<BoxCollider>();
        private readonly List<LineRenderer> tripOutlines = new List<LineRenderer>();
        /// <summary>
        /// simplifiedTrip is true while measured boxes stand in for member colliders. tripRejected
        /// blocks another attempt until the lift stops, so a failed check is not repeated every
        /// physics step.
        /// </summary>
        private bool simplifiedTrip, tripRejected;
        private int tripSuppressed, tripRetained;
        /// <summary>
        /// previewSignature and nextPreview keep the unsaved collision preview to at most one
        /// remeasure per second, unless the geometry or member count changes first.
        /// </summary>
        private string collisionReason = "", previewSignature = "";
        private int previewCount;
        private float nextPreview;
        private Transform visualRoot;
        private Renderer[] visualRenderers = new Renderer[0];
        private Collider[] visualColliders = new Collider[0];
        private static Material collisionOutlineMaterial, lineMaterial;
        private static bool outlineDepthVisible;
        /// <summary>
        /// Cached result of CaptureFrameFit. It is refreshed when the member count differs from
        /// frameFitCount or half a second has passed; the initial -1 forces the first capture.
        /// </summary>
        private LiftFrameFit cachedFrameFit;
        private float nextFrameFit;
        private int frameFitCount = -1;
        private readonly List<LineRenderer> guides = new List<LineRenderer>();
        private readonly List<GameObject> snaps = new List<GameObject>();
        private static readonly Color BlueprintFill = new Color(0.16f, 0.46f, 0.95f, 0.24f), BlueprintMinor = new Color(0.55f, 0.8f, 1f, 0.45f),
            BlueprintMajor = new Color(0.75f, 0.92f, 1f, 0.85f), SnapInner = new Color(0.55f, 0.95f, 1f, 0.95f), SnapEdge = new Color(1f, 1f, 1f, 1f),
            BlueprintEdge = new Color(0.55f, 0.85f, 1f, 1f), BlueprintGuide = new Color(0.45f, 0.75f, 1f, 0.4f);

        private ZNetView nview;
        private Piece piece;
        private GameObject frame;
        private MeshFilter frameFilter, fillFilter, gridFilter;
        private MeshRenderer frameRenderer, fillRenderer, gridRenderer;
        private MeshCollider frameCollider;
        private LineRenderer outline;
        /// <summary>
        /// settled is cleared after any pose change or offset edit. FixedUpdate then writes the
        /// stopped pose to the ZDO and members once and sets it again.
        /// </summary>
        private bool settled, started, placementPreview;
        private string frameSignature = "";
        private bool frameShown = true;
        internal readonly List<LiftAttachment> Members = new List<LiftAttachment>();
        private string registeredKey = "";
        internal const string KRemoving = "dp_removing", KRemovalToken = "dp_remove_ticket";
        /// <summary>
        /// Floor text last parsed into cachedFloors; Floors reparses only when the saved text
        /// differs.
        /// </summary>
        private string cachedFloorText;
        private List<LiftFloor> cachedFloors;
        internal const string KAcceptedFloor = "dp_call_floor", KAcceptedDirection = "dp_call_dir";
        private bool rpcRegistered;
        private Rigidbody body;
        /// <summary>
        /// Last pose handed to the rigidbody. FixedUpdate compares the desired pose with this
        /// rather than with the transform, which can lag under interpolation.
        /// </summary>
        private Vector3 physicsPosition;
        private Quaternion physicsRotation = Quaternion.identity;
        private bool physicsPositionSet;
        private float nextMemberSave;
        /// <summary>
        /// carried removes duplicate rigidbodies within one CarryRiders pass; overlap is a fixed
        /// buffer, so at most 64 colliders are examined per step.
        /// </summary>
        private readonly HashSet<Rigidbody> carried = new HashSet<Rigidbody>();
        private readonly Collider[] overlap = new Collider[64];

        /// <summary>
        /// localMaterials maps a source material to its per-lift copy, or to itself when no change
        /// is needed. fixedMaterials holds the copies, so passing a copy back into LocalMaterial
        /// returns it unchanged instead of copying it again.
        /// </summary>
        private static readonly HashSet<UnityEngine.Material> fixedMaterials = new HashSet<UnityEngine.Material>();
        private static readonly Dictionary<UnityEngine.Material, UnityEngine.Material> localMaterials = new Dictionary<UnityEngine.Material, UnityEngine.Material>();
        private static readonly int RippleDistance = Shader.PropertyToID("_RippleDistance");
        private static readonly int ValueNoise = Shader.PropertyToID("_ValueNoise");
        private static readonly int TriplanarLocalPos = Shader.PropertyToID("_TriplanarLocalPos");
        private static readonly HashSet<string> loggedShaders = new HashSet<string>();
        #region Authority
        /// <summary>
        /// Horizontal margin added around the footprint to form BuildFootprint, the area in which
        /// attached pieces, riders and carried bodies are accepted.
        /// </summary>
        internal const float BuildAllowance = 2f;

        /// <summary>
        /// Gate run against the saved root ZDO before a command reaches the owner. It returns null
        /// to accept or a message to refuse. "goto" and "call" skip the lock check, so anyone may
        /// ride a locked lift. The "frame", "measure" and "build" branches extend or check the
        /// package through MotionAuthority, using the membership saved in the world.
        /// </summary>
        internal static string Authorize(ZDO root, long player, string command, ZPackage body)
        {
            if (command != "goto" && command != "call" && !DynamicMotionShared.SavedMotionWorld.Editable(root, KLocked, player))
                return "This lift is locked by its builder.";
            if (command == "lock" && root.GetLong(ZDOVars.s_creator, 0) != 0L && root.GetLong(ZDOVars.s_creator, 0) != player)
                return "Only the builder can change the lift lock.";
            string[] commands = { "build", "lock", "frame", "offset", "grid", "floors", "addhere", "nudge", "goto", "call", "speed", "collision", "measure", "removeempty" };
            if (!commands.Contains(command)) return "Unknown lift command.";
            if (command == "call")
            {
                // The reads advance the package. The size comparison then rejects extra or missing
                // bytes by rebuilding a package with the same header layout (command text and an
                // 8-byte placeholder for the player) followed by the values just read.
                ZDOID id = body.ReadZDOID(); string floor = body.ReadString(); int direction = body.ReadInt(); string profile = body.ReadString();
                ZPackage expected = new ZPackage(); expected.Write(command); expected.Write(0L); expected.Write(id); expected.Write(floor); expected.Write(direction); expected.Write(profile);
                return body.Size() != expected.Size() ? "Unexpected call data." : ValidateCall(root, id, floor, direction, profile);
            }
            if (command == "removeempty")
            {
                // Removing an empty lift needs the saved creator, a saved member count of zero and
                // ward access at the root position.
                if (root.GetLong(ZDOVars.s_creator, 0L) != player) return "Only the builder can remove this empty lift.";
                if (!DynamicMotionShared.SavedMotionWorld.TryMemberCount("dp_lift", root.GetString(KKey, ""), out int members) || members != 0)
                    return "Attached pieces remain. Use full dismantling after visiting the lift.";
                if (!DynamicMotionShared.SavedMotionWorld.WardAllows(root.GetPosition(), player)) return "You need ward access to remove this lift.";
            }
            if (command == "frame")
            {
                if (!DynamicMotionShared.SavedMotionWorld.TryMemberIds("dp_lift", root.GetString(KKey, ""), out ZDOID[] members))
                    return "The saved lift membership is unavailable.";
                if (!DynamicMotionShared.MotionAuthority.StampMembers(command, body, members.Length)) return "Unexpected lift frame data.";
                // Appends the saved membership signature. The owner's "frame" handler reads a
                // membership string last and ApplyFrame compares it with the signature of the
                // loaded members.
                body.Write(DynamicMotionShared.MotionAuthority.MemberSignature(members));
            }
            if (command == "measure" || command == "build")
            {
                if (!DynamicMotionShared.SavedMotionWorld.TryMemberCount("dp_lift", root.GetString(KKey, ""), out int count))
                    return "The saved lift membership is unavailable.";
                if (!DynamicMotionShared.MotionAuthority.StampMembers(command, body, count)) return "Unexpected lift command data.";
            }
            return null;
        }
        /// <summary>
        /// Checks a floor-call request against the button's saved state and the lift's state,
        /// returning null when accepted. The button must exist with the call-button prefab, carry
        /// the exact profile string the client sent, not be configured as a display, point at this
        /// lift's key and this floor id, and the lift must be out of build mode and not
        /// dismantling.
        /// </summary>
        internal static string ValidateCall(ZDO root, ZDOID source, string id, int direction, string appearance)
        {
            ZDO button = ZDOMan.instance?.GetZDO(source);
            if (button == null || !button.IsValid() || button.GetPrefab() != StringExtensionMethods.GetStableHashCode("DP_LiftCallButton"))
                return "The call button is unavailable.";
            // The profile sent by the client must match the button's current saved profile, so a
            // client with stale settings is refused rather than acting on an old display mode.
            if (appearance.Length > 512 || appearance != button.GetString("dp_ctl_profile", "")) return "The display mode changed. Try again.";
            if (LiftControlProfile.TryParse(appearance, out LiftControlProfile existing) && existing.Display)
                return "This piece is a display, not a call button.";
            if (appearance.Length > 0 && !LiftControlProfile.TryParse(appearance, out LiftControlProfile expected)) return "The display settings are invalid.";
            if (root.GetBool(KBuild, true)) return "The lift is in build mode.";
            string key = root.GetString(KKey, "");
            if (key.Length == 0 || button.GetString("dp_btn_lift", "") != key || root.GetBool(KRemoving, false))
                return "The button is no longer linked to this lift.";
            List<LiftFloor> floors = LiftFloors.Parse(root.GetString(KFloors, ""));
            int index = LiftFloors.IndexById(floors, id);
            if (index < 0 || button.GetString("dp_btn_floor_id", "") != id) return "The button's floor changed. Reopen its settings.";
            string local = button.GetString("dp_lift", "");
            // A button whose dp_lift is set rides on a lift. It is accepted when that lift is this
            // one and the direction is 0.
            if (local.Length > 0) return local == key && direction == 0 ? null : "An onboard floor button must control its own lift.";
            // Fixed buttons need a direction that LiftControlState allows at this floor index. A
            // lift with a single floor accepts direction 0, for example a one-floor lift called
            // with direction 0 passes here.
            bool requested = direction == 1 && LiftControlState.Up(index, floors.Count) || direction == -1 && LiftControlState.Down(index, floors.Count)
                || (direction == 0 && floors.Count == 1);
            return requested ? null : "That direction is unavailable at this floor.";
        }
        /// <summary>
        /// Floor id and direction of the last accepted goto or call. StartMove clears both, and the
        /// goto and call handlers write them after StartMove; a nudge therefore leaves them empty.
        /// </summary>
        internal string AcceptedFloorId => Zdo?.GetString(KAcceptedFloor, "") ?? "";
        internal int AcceptedDirection => Zdo?.GetInt(KAcceptedDirection, 0) ?? 0;
        #endregion
        #region Shared accessors
        internal static float SlabThickness => Mathf.Max(0.05f, VanillaTop - VanillaBottom);
        internal bool Valid => nview && nview.IsValid() && nview.GetZDO() != null;
        ZDO Zdo => Valid ? nview.GetZDO() : null;
        internal bool IsOwner => Valid && nview.IsOwner();
        internal static event Action<LiftPlatform, string> OnMessage;
        internal ZDOID RootId => Zdo?.m_uid ?? ZDOID.None;
        internal string Key => Zdo?.GetString(KKey, "") ?? "";
        /// <summary>
        /// With no ZDO the lift reports build mode, which keeps the frame visible on placement
        /// previews.
        /// </summary>
        internal bool BuildMode => Zdo == null || Zdo.GetBool(KBuild, true);
        internal bool Locked => Zdo != null && Zdo.GetBool(KLocked, false);
        internal bool Dismantling => Zdo != null && Zdo.GetBool(KRemoving, false);
        internal long Creator => piece ? piece.GetCreator() : 0L;
        /// <summary>
        /// Saved speed clamped to 0.5 up to the configured maximum; a missing value uses
        /// DefaultSpeed.
        /// </summary>
        internal float Speed => Mathf.Clamp(Zdo?.GetFloat(KSpeed, DefaultSpeed) ?? DefaultSpeed, 0.5f, PlatformLimits.MaxSpeed.Value);
        internal Vector3 Origin => Zdo?.GetVec3(KBase, transform.position) ?? transform.position;
        internal float OriginYaw => Zdo != null ? Zdo.GetFloat(KYaw0, transform.eulerAngles.y) : transform.eulerAngles.y;
        internal Vector3 PositionOffset => Zdo?.GetVec3(KOffset, Vector3.zero) ?? Vector3.zero;
        internal float YawOffset => Zdo?.GetFloat(KYawOffset, 0f) ?? 0f;
        /// <summary>
        /// The offset is rotated by the original yaw only, so it is measured in the frame of the
        /// first placement. With yaw 90 an offset of (1, 0, 0) moves the base by (0, 0, -1) in
        /// world space.
        /// </summary>
        internal Vector3 BasePosition => Origin + Quaternion.Euler(0f, OriginYaw, 0f) * PositionOffset;
        internal Quaternion BaseRotation => Quaternion.Euler(0f, OriginYaw + YawOffset, 0f);
        internal float CabinHeight => PlatformLimits.MaxCabin.Value;
        /// <summary>
        /// Shape index is clamped to 0..2, and width and depth to 1 up to the limit's Max. A
        /// missing ZDO gives a square of min(3, Max).
        /// </summary>
        internal PlatformFootprint Footprint {
            get {
                float maximum = PlatformLimits.MaxWidth.Max;
                float initial = Mathf.Min(3f, maximum);
                if (Zdo == null) return new PlatformFootprint(PlatformShapeKind.Square, initial, initial);
                return new PlatformFootprint((PlatformShapeKind)Mathf.Clamp(Zdo.GetInt(KShape, 0), 0, 2),
                    Mathf.Clamp(Zdo.GetFloat(KWidth, initial), 1f, maximum), Mathf.Clamp(Zdo.GetFloat(KDepth, initial), 1f, maximum));
            }
        }
        internal PlatformGrid Grid {
            get {
                if (Zdo == null) return PlatformGrid.Default;
                PlatformGrid grid = new PlatformGrid {
                    Spacing = Zdo.GetFloat(KGridSpacing, 1f), OffsetX = Zdo.GetFloat(KGridOffsetX, 0f), OffsetZ = Zdo.GetFloat(KGridOffsetZ, 0f),
                    RotationStep = Zdo.GetInt(KGridRotation, 0), Inner = Zdo.GetBool(KGridInner, true), Edges = Zdo.GetBool(KGridEdges, true)
                };
                return grid.Clamped();
            }
        }
        /// <summary>
        /// Returns new LiftFloor objects each call, so callers may add, sort or edit the list
        /// without touching the parsed cache.
        /// </summary>
        internal List<LiftFloor> Floors {
            get {
                string text = Zdo?.GetString(KFloors, "") ?? "";
                if (cachedFloors == null || text != cachedFloorText) { cachedFloorText = text; cachedFloors = LiftFloors.Parse(text); }
                return cachedFloors.Select(f => new LiftFloor(f.Name, f.Height, f.Id)).ToList();
            }
        }
        /// <summary>
        /// Network time is used when available so every peer evaluates a travel against the same
        /// clock as the stored start time.
        /// </summary>
        internal static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        /// <summary>
        /// Travel time is 1.5 × distance ÷ speed. For example, 0 to 6 at speed 2 takes 4.5 seconds,
        /// and a zero or negative speed gives 0.
        /// </summary>
        static double Duration(float from, float to, float speed) => speed <= 0f ? 0d : 1.5 * Mathf.Abs(to - from) / speed;
        /// <summary>
        /// Height above the base at the current time. It eases the stored travel with smoothstep
        /// t²(3 − 2t), so it starts and stops gently. At progress 0.25 t becomes 0.15625, so a 0→6
        /// travel is at about 0.94. Before the start it returns from, and after the end it returns
        /// to.
        /// </summary>
        internal float CurrentOffset {
            get {
                if (Zdo == null) return 0f;
                float from = Zdo.GetFloat(KFrom, 0f), to = Zdo.GetFloat(KTo, 0f);
                double start = Zdo.GetLong(KStart, 0L) / 1000d;
                double duration = Duration(from, to, Zdo.GetFloat(KMoveSpeed, DefaultSpeed));
                // A zero-length travel, or a speed of 0 or less, jumps straight to the target.
                if (duration <= 0.0001) return to;
                double progress = (Now - start) / duration;
                if (progress >= 1d) return to;
                if (progress <= 0d) return from;
                float t = (float)progress;
                t = t * t * (3f - 2f * t);
                return Mathf.Lerp(from, to, t);
            }
        }
        internal float TargetOffset => Zdo?.GetFloat(KTo, 0f) ?? 0f;
        /// <summary>
        /// True until the start time plus the duration, using the saved travel speed so a later
        /// speed change does not alter an ongoing trip.
        /// </summary>
        internal bool Moving {
            get {
                if (Zdo == null) return false;
                float from = Zdo.GetFloat(KFrom, 0f), to = Zdo.GetFloat(KTo, 0f);
                double start = Zdo.GetLong(KStart, 0L) / 1000d;
                return Now < start + Duration(from, to, Zdo.GetFloat(KMoveSpeed, DefaultSpeed));
            }
        }
        /// <summary>
        /// Prefers the floor accepted by the last goto or call while that id still exists;
        /// otherwise it names the floor nearest the target height.
        /// </summary>
        internal string TargetFloorName {
            get {
                List<LiftFloor> floors = Floors;
                int index = LiftFloors.IndexById(floors, AcceptedFloorId);
                return index < 0 ? floors[LiftFloors.Nearest(floors, TargetOffset)].Name : floors[index].Name;
            }
        }
        /// <summary>
        /// A stopped lift names a floor only within 0.05 of its height; otherwise it reports that
        /// it is between floors.
        /// </summary>
        internal string CurrentFloorName {
            get {
                if (Moving) {
                    List<LiftFloor> targets = Floors;
                    return "moving to " + targets[LiftFloors.Nearest(targets, TargetOffset)].Name;
                }
                List<LiftFloor> floors = Floors;
                float offset = CurrentOffset;
                int nearest = LiftFloors.Nearest(floors, offset);
                return Mathf.Abs(floors[nearest].Height - offset) < 0.05f ? floors[nearest].Name : "between floors";
            }
        }
        /// <summary>
        /// While moving it measures from the target, so a lift en route counts as at its
        /// destination. It returns -1 when no floor lies within 0.05 of the height used.
        /// </summary>
        internal int ReferenceFloor(out float height) {
            List<LiftFloor> floors = Floors;
            height = Moving ? TargetOffset : CurrentOffset;
            int nearest = LiftFloors.Nearest(floors, height);
            return Mathf.Abs(floors[nearest].Height - height) < 0.05f ? nearest : -1;
        }
        /// <summary>
        /// Resolves the quick buttons to a floor index, or to -1 with a reason. With floors at 0, 4
        /// and 8 and the lift at 4, "up" picks index 2 as the lowest floor more than 0.05 above,
        /// and "down" picks index 0. A stopped lift that is already at the chosen floor is refused.
        /// </summary>
        internal int QuickTarget(string action, out string reason) {
            reason = "";
            List<LiftFloor> floors = Floors;
            int current = ReferenceFloor(out float height);
            int target = -1;
            switch (action) {
                case "top": target = floors.Count - 1; break;
                case "ground": target = 0; break;
                case "up":
                    for (int i = 0; i < floors.Count; i++) if (floors[i].Height > height + 0.05f) { target = i; break; }
                    break;
                case "down":
                    for (int i = floors.Count - 1; i >= 0; i--) if (floors[i].Height < height - 0.05f) { target = i; break; }
                    break;
            }
            if (target < 0) reason = action == "up" ? "Already at the top floor." : "Already at the ground floor.";
            else if (target == current && !Moving) { reason = "The lift is already at " + floors[target].Name + "."; target = -1; }
            return target;
        }
        internal static long LocalPlayerId => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        /// <summary>
        /// Editing is open when the lift is unlocked, has no recorded creator, or the player is the
        /// creator.
        /// </summary>
        internal bool CanEdit(long player) => !Locked || Creator == 0L || player == Creator;
        internal bool LocalCanEdit => CanEdit(LocalPlayerId);
        internal bool LocalIsCreator => Creator == 0L || LocalPlayerId == Creator;
        /// <summary>
        /// Missing setting defaults to simplified travel collision.
        /// </summary>
        internal bool SimplifiedCollision => Zdo?.GetBool(KSimpleCollision, true) ?? true;
        internal bool CollisionReady => collisionProfile != null;
        /// <summary>
        /// Lazily creates the outline material. ZTest Always lets outlines draw through the cabin's
        /// own walls, and outlineDepthVisible records whether the shader offered that; render queue
        /// 4000 draws them late.
        /// </summary>
        static Material CollisionOutlineMaterial {
            get {
                if (collisionOutlineMaterial) return collisionOutlineMaterial;
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (!shader) shader = Shader.Find("Sprites/Default");
                if (!shader) return null;
                collisionOutlineMaterial = new Material(shader) { name = "DP_CollisionOutlines", renderQueue = 4000};
                if (collisionOutlineMaterial.HasProperty("_ZTest")) {
                    collisionOutlineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                    outlineDepthVisible = true;
                }
                if (collisionOutlineMaterial.HasProperty("_ZWrite")) collisionOutlineMaterial.SetInt("_ZWrite", 0);
                if (collisionOutlineMaterial.HasProperty("_Cull")) collisionOutlineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                Jotunn.Logger.LogInfo("Lift collision outlines: " + shader.name + "; through-cabin drawing=" + outlineDepthVisible);
                return collisionOutlineMaterial;
            }
        }
        /// <summary>
        /// Counts boxes that are both enabled and active in the hierarchy, then adds the replaced
        /// and retained collider counts while a simplified trip runs, or the last recorded reason
        /// otherwise.
        /// </summary>
        internal string CollisionStatus {
            get {
                int active = 0;
                foreach (BoxCollider box in tripBoxes) if (box && box.enabled && box.gameObject.activeInHierarchy) active++;
                string shared = LiftCollisionPolicy.Status(Moving, BuildMode, SimplifiedCollision, CollisionReady, simplifiedTrip, active);
                return simplifiedTrip ? shared + " Replaced " + tripSuppressed + " solids; " + tripRetained + " originals retained."
                    : shared + (collisionReason.Length == 0 ? "" : " " + collisionReason);
            }
        }
        internal string CollisionOutlineStatus =>
            !ShowCollision ? "Outlines hidden." : CollisionReady ? "Orange: saved floor/wall sections; unsupported shapes keep original collision." + (outlineDepthVisible ? "" : " Shader fallback may be obscured.") :
            previewCount > 0 ? "Yellow: unsaved floor/wall preview. Measure to save; full collision remains active." :
            "No replaceable rectangular floor/wall sections. Original collision remains active.";
        /// <summary>
        /// Footprint written with round-trip precision in the invariant culture, for example
        /// "0|3|3". The text is the same on every locale, and a saved profile measured for another
        /// frame size is then read against different geometry.
        /// </summary>
        string CollisionGeometry => ((int)Footprint.Shape).ToString() + "|" +
            Footprint.Width.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" + Footprint.Depth.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Keeps the trip boxes in step with the saved profile. It reparses when forced or when the
        /// geometry or saved text changed, and first restores full collision if a simplified trip
        /// was running on the old data. With outlines shown and no saved profile it remeasures an
        /// unsaved preview at most once a second, and it colours outlines orange for saved data and
        /// yellow for preview.
        /// </summary>
        void RefreshCollision(bool forcePreview = false) {
            if (placementPreview || !Valid) return;
            string geometry = CollisionGeometry, text = Zdo.GetString(KCollision, "");
            if (forcePreview || geometry != collisionShape || text != collisionText) {
                if (simplifiedTrip) RestoreTripCollision("Measurement changed during travel; full collision restored.");
                collisionText = text; collisionShape = geometry;
                collisionProfile = DynamicMotionShared.SurfaceProfile.Read(text, geometry);
                // A malformed or otherwise unusable saved profile is literally no profile.
                if (collisionProfile != null && collisionProfile.MemberCount <= 0) collisionProfile = null;
                previewSignature = "";
                if (collisionProfile != null) BuildCollisionBoxes(collisionProfile);
                else BuildCollisionBoxes(null);
            }
            if (ShowCollision && collisionProfile == null) {
                string signature = geometry + "|" + Members.Count;
                if (forcePreview || signature != previewSignature || Time.unscaledTime >= nextPreview) {
                    previewSignature = signature;
                    nextPreview = Time.unscaledTime + 1f;
                    DynamicMotionShared.SurfaceProfile preview = MeasureLocalCollision();
                    previewCount = preview != null ? preview.Boxes.Length : 0;
                    BuildCollisionBoxes(preview);
                }
            }
            foreach (LineRenderer outline in tripOutlines) if (outline) {
                outline.startColor = outline.endColor = collisionProfile != null ? new Color(1f, 0.55f, 0.15f, 1f) : new Color(1f, 0.9f, 0.2f, 1f);
                outline.enabled = ShowCollision;
            }
        }
        /// <summary>
        /// Collects a surface box for each solid member collider that a member can describe. When
        /// coverage is given it records, per member, the colliders whose box the saved profile
        /// covers. Collection stops once the count exceeds MaxInputs, and callers treat that count
        /// as over budget.
        /// </summary>
        List<DynamicMotionShared.SurfaceBox> LocalSurfaces(Dictionary<LiftAttachment, HashSet<Collider>> coverage = null) {
            List<DynamicMotionShared.SurfaceBox> surfaces = new List<DynamicMotionShared.SurfaceBox>();
            foreach (LiftAttachment member in Members) if (member) {
                HashSet<Collider> covered = coverage == null ? null : new HashSet<Collider>();
                foreach (Collider collider in member.SolidColliders())
                    if (member.TryCollisionSurface(collider, out DynamicMotionShared.SurfaceBox box)) {
                        surfaces.Add(box);
                        if (covered != null && collisionProfile != null && collisionProfile.Covers(box)) covered.Add(collider);
                        if (surfaces.Count > DynamicMotionShared.SurfaceProfile.MaxInputs) return surfaces;
                    }
                if (coverage != null) coverage[member] = covered;
            }
            return surfaces;
        }
        DynamicMotionShared.SurfaceProfile MeasureLocalCollision() =>
            DynamicMotionShared.SurfaceProfile.Build(CollisionGeometry, LocalSurfaces());
        /// <summary>
        /// Measures the loaded members and saves the profile on the ZDO. A non-negative
        /// expectedMembers that differs from the loaded count, or a failed measurement, clears the
        /// saved text so no stale profile survives. The member count is stored with the profile for
        /// the trip-time check.
        /// </summary>
        internal bool MeasureCollision(int expectedMembers = -1) {
            if (!Valid || Moving) return false;
            int currentMembers = Members.Count(m => m);
            if (expectedMembers >= 0 && expectedMembers != currentMembers) {
                Zdo.Set(KCollision, ""); collisionProfile = null;
                collisionReason = "Cabin membership changed or is not fully loaded on its owner. Full collision retained.";
                RefreshCollision(true); return false;
            }
            DynamicMotionShared.SurfaceProfile profile = MeasureLocalCollision();
            if (profile == null) {
                Zdo.Set(KCollision, ""); collisionProfile = null;
                collisionReason = "No supported surfaces or measurement budget exceeded.";
                RefreshCollision(true); return false;
            }
            profile.MemberCount = currentMembers; collisionReason = "";
            collisionProfile = profile; Zdo.Set(KCollision, profile.Serialize()); RefreshCollision(true); return true;
        }
        /// <summary>
        /// Grows the box pool to the profile's box count and deactivates any surplus objects
        /// instead of destroying them. Every box is left disabled here; UpdateTravelCollision
        /// enables them only when a simplified trip starts.
        /// </summary>
        void BuildCollisionBoxes(DynamicMotionShared.SurfaceProfile p) {
            int required = p != null ? p.Boxes.Length : 0;
            while (tripBoxes.Count < required) {
                GameObject go = new GameObject("DP_TripCollision" + tripBoxes.Count) { layer = LayerMask.NameToLayer("piece") };
                go.transform.SetParent(transform, false);
                BoxCollider collider = go.AddComponent<BoxCollider>(); collider.enabled = false;
                tripBoxes.Add(collider);
                LineRenderer outline = go.AddComponent<LineRenderer>();
                outline.sharedMaterial = CollisionOutlineMaterial; outline.useWorldSpace = false;
                outline.startWidth = outline.endWidth = 0.065f;
                outline.startColor = outline.endColor = new Color(1f, 0.55f, 0.15f, 0.95f);
                outline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; outline.receiveShadows = false;
                outline.enabled = false; tripOutlines.Add(outline);
            }
            for (int i = 0; i < tripBoxes.Count; i++) {
                BoxCollider box = tripBoxes[i]; box.enabled = false; box.gameObject.SetActive(i < required);
                if (i < required) {
                    DynamicMotionShared.SurfaceBox source = p.Boxes[i];
                    box.transform.localPosition = source.Center; box.transform.localRotation = source.Rotation;
                    SetTripBox(i, source.Size * -0.5f, source.Size * 0.5f);
                }
            }
        }
        /// <summary>
        /// Boxes are centred on their own object, so size alone sets the extents. The 16 points
        /// form one continuous path over the box edges, retracing some of them, so a single
        /// LineRenderer can draw the whole wireframe.
        /// </summary>
        void SetTripBox(int index, Vector3 min, Vector3 max) {
            BoxCollider box = tripBoxes[index]; box.center = Vector3.zero; box.size = max - min;
            Vector3[] points = { new Vector3(min.x,min.y,min.z), new Vector3(max.x,min.y,min.z), new Vector3(max.x,min.y,max.z), new Vector3(min.x,min.y,max.z),
                new Vector3(min.x,min.y,min.z), new Vector3(min.x,max.y,min.z), new Vector3(max.x,max.y,min.z), new Vector3(max.x,min.y,min.z),
                new Vector3(max.x,max.y,min.z), new Vector3(max.x,max.y,max.z), new Vector3(max.x,min.y,max.z), new Vector3(max.x,max.y,max.z),
                new Vector3(min.x,max.y,max.z), new Vector3(min.x,min.y,max.z), new Vector3(min.x,max.y,max.z), new Vector3(min.x,max.y,min.z) };
            tripOutlines[index].positionCount = points.Length; tripOutlines[index].SetPositions(points);
        }
        /// <summary>
        /// Runs every physics step. When policy allows a simplified trip, the cabin must still
        /// match the measurement: same member count as the profile, also the saved world count on
        /// the server, surfaces within budget and an identical input signature. A mismatch drops
        /// the profile and marks the trip rejected. On success the measured boxes are enabled and
        /// each member switches off the colliders they cover.
        /// </summary>
        void UpdateTravelCollision(bool moving) {
            if (!simplifiedTrip && !tripRejected && LiftCollisionPolicy.ShouldSimplify(moving, BuildMode, SimplifiedCollision, CollisionReady)) {
                Dictionary<LiftAttachment, HashSet<Collider>> movingCoverage = new Dictionary<LiftAttachment, HashSet<Collider>>();
                List<DynamicMotionShared.SurfaceBox> currentSurfaces = LocalSurfaces(movingCoverage);
                int currentMembers = Members.Count(m => m);
                int committed;
                // Operator order makes the saved-count check server-only: with no network instance
                // the trip is refused; on a server the saved count must exist and equal the loaded
                // count.
                if (ZNet.instance == null || ZNet.instance.IsServer() && (!DynamicMotionShared.SavedMotionWorld.TryMemberCount("dp_lift", Key, out committed) || committed != currentMembers) ||
                    collisionProfile.MemberCount != currentMembers || currentSurfaces.Count > DynamicMotionShared.SurfaceProfile.MaxInputs ||
                    DynamicMotionShared.SurfaceProfile.Signature(currentSurfaces) != collisionProfile.InputSignature) {
                    collisionProfile = null; previewSignature = "";
                    RestoreTripCollision("Cabin changed or is not fully loaded. Measure again when complete.");
                    return;
                }
                tripSuppressed = movingCoverage.Sum(c => c.Value.Count);
                // If no current collider is covered, swapping would remove nothing, so the trip
                // keeps full collision.
                if (tripSuppressed == 0) { RestoreTripCollision("No saved surfaces cover the current colliders; full collision retained."); return; }
                tripRetained = Members.Where(m => m).Sum(m => m.SolidColliders().Count()) - tripSuppressed;
                collisionReason = "";
                foreach (BoxCollider box in tripBoxes) if (box && box.gameObject.activeInHierarchy) box.enabled = true;
                simplifiedTrip = true;
                foreach (var member in movingCoverage)
                {
                    HashSet<Collider> replaced = member.Value;
                    member.Key.SetTravelCollision(true, collider => replaced.Contains(collider));
                }
                Jotunn.Logger.LogInfo("Elevator " + Key + " trip: segmented collision active; " + tripSuppressed + " solids replaced; " + tripRetained + " originals retained.");
            }
            // Stopping ends any simplified trip and clears the rejection so the next departure
            // tries again.
            if (!moving) { if (simplifiedTrip) RestoreTripCollision(""); tripRejected = false; }
        }
        /// <summary>
        /// An empty reason is the normal end of a trip. Any other reason marks the trip rejected,
        /// is shown in CollisionStatus and is logged.
        /// </summary>
        void RestoreTripCollision(string reason) {
            foreach (LiftAttachment member in Members) if (member) member.SetTravelCollision(false);
            foreach (BoxCollider box in tripBoxes) if (box) box.enabled = false;
            simplifiedTrip = false; tripRejected = reason.Length > 0; collisionReason = reason;
            if (tripRejected) Jotunn.Logger.LogInfo("Elevator " + Key + " uses full collision: " + reason);
        }
        #endregion
        #region Commands
        /// <summary>
        /// Combines the fit's signature with the minimum width and depth it allows for the current
        /// shape, for example to detect when editor limits need redrawing.
        /// </summary>
        internal string FrameFitSignature {
            get {
                LiftFrameFit fit = FrameFit;
                fit.Range((int)Footprint.Shape, Footprint.Width, Footprint.Depth, PlatformLimits.MaxWidth.Value, out float minimum, out _, out float minimumDepth, out _);
                return fit.Signature + "|" + minimum + "|" + minimumDepth;
            }
        }
        /// <summary>
        /// Throttled access to CaptureFrameFit: at most one capture per half second unless the
        /// member count changes.
        /// </summary>
        internal LiftFrameFit FrameFit {
            get {
                if (cachedFrameFit == null || frameFitCount != Members.Count || Time.unscaledTime >= nextFrameFit) {
                    cachedFrameFit = CaptureFrameFit(out _);
                    frameFitCount = Members.Count;
                    nextFrameFit = Time.unscaledTime + .5f;
                }
                return cachedFrameFit;
            }
        }
        /// <summary>
        /// Gathers frame points from each loaded member and outputs their ids. The fit is marked
        /// invalid when a member's view or ZDO is missing, it links to another lift or key, its
        /// points cannot be read, an id is None or repeated, or support capture fails.
        /// </summary>
        private LiftFrameFit CaptureFrameFit(out ZDOID[] ids) {
            LiftFrameFit fit = new LiftFrameFit();
            var idList = new List<ZDOID>(); var points = new List<Vector3>();
            LiftAttachment[] members = Members.Where(m => m).ToArray();
            foreach (LiftAttachment member in members) {
                ZNetView view = member.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || view.GetZDO() == null || member.Lift != this || view.GetZDO().GetString("dp_lift", "") != Key) {
                    fit.Valid = false; continue;
                }
                idList.Add(view.GetZDO().m_uid);
                points.Clear();
                if (!member.TryFramePoints(points)) fit.Valid = false;
                foreach (Vector3 p in points) fit.Add(p);
            }
            ids = idList.ToArray();
            if (ids.Any(id => id == ZDOID.None) || ids.Distinct().Count() != ids.Length) fit.Valid = false;
            if (!LiftSupportCapture.Capture(this, members, out LiftSupportFit support)) fit.Valid = false;
            fit.Support = support; return fit;
        }
        /// <summary>
        /// Uses a fresh capture, not the cache. It needs the expected member count and membership
        /// signature, a footprint that holds every point, and heights from the slab's underside up
        /// to the cabin top.
        /// </summary>
        internal bool CurrentGeometrySafe(int expectedMembers, string membership) {
            LiftFrameFit fit = CaptureFrameFit(out ZDOID[] ids);
            return fit.Valid && ids.Length == expectedMembers && DynamicMotionShared.MotionAuthority.MemberSignature(ids) == membership &&
                fit.Fits((int)Footprint.Shape, Footprint.Width, Footprint.Depth) && fit.FitsHeight(VanillaTop - SlabThickness, VanillaTop + CabinHeight);
        }
        /// <summary>
        /// Owner-side frame change; returns null on success or a message. It needs a stopped lift
        /// in build mode with editing allowed, finite input, and a fresh capture whose member ids
        /// match the client's count and signature.
        /// </summary>
        internal string ApplyFrame(long player, int shape, float width, float depth, int expectedMembers, string membership) {
            if (!Valid || !IsOwner || Dismantling || Moving) return "Stop the lift before changing its frame.";
            if (!CanEdit(player)) return "This lift is locked by its builder.";
            if (!BuildMode) return "Turn on build mode to change the frame.";
            if (shape < 0 || shape > 2 || !DynamicMotionShared.MotionAuthority.Finite(width) || !DynamicMotionShared.MotionAuthority.Finite(depth)) return "Enter a valid shape and finite dimensions.";
            LiftFrameFit fit = CaptureFrameFit(out ZDOID[] currentIds);
            if (!fit.Valid || expectedMembers != currentIds.Length || membership != DynamicMotionShared.MotionAuthority.MemberSignature(currentIds))
                return "Visit the complete lift before changing its frame; the saved blocks changed or are not all loaded.";
            PlatformFootprint current = Footprint;
            fit.Range(shape, current.Width, current.Depth, PlatformLimits.MaxWidth.Value, out float minimum, out float maximum, out _, out float maximumDepth);
            // Sizes snap to quarter units, so 2.6 becomes 2.5. Only shape 1 keeps a separate
            // depth; the other shapes copy the width.
            width = Mathf.Round(width * 4f) / 4f; depth = shape == 1 ? Mathf.Round(depth * 4f) / 4f : width;
            if (width > maximum || depth > maximumDepth) return "That changed size exceeds the server limit.";
            if (!fit.Fits(shape, width, depth)) return "That shape or size would leave a block outside the building limit or disconnect it from the base.";
            Zdo.Set(KShape, shape); Zdo.Set(KWidth, width); Zdo.Set(KDepth, depth);
            // Clearing the cached fit makes FrameFit recapture against the new footprint on next
            // use.
            cachedFrameFit = null; return null;
        }
        /// <summary>
        /// Field order must match the reads in Authorize and in the "call" handler of RPC_Command.
        /// </summary>
        internal void SendCall(ZDOID source, string id, int direction, string appearance) {
            Send("call", body => { body.Write(source); body.Write(id); body.Write(direction); body.Write(appearance); });
        }
        internal void SendGoto(int index) {
            List<LiftFloor> floors = Floors;
            if (index < 0 || index >= floors.Count) return;
            SendGotoId(floors[index].Id);
        }
        internal void SendGotoId(string id) {
            Send("goto", p => p.Write(id));
        }
        /// <summary>
        /// Every command starts with its name and the local player id; the owner reads and discards
        /// that id and uses the player that MotionAuthority.Read reports.
        /// </summary>
        internal void Send(string command, Action<ZPackage> write = null) {
            if (!Valid) return;
            ZPackage package = new ZPackage();
            package.Write(command);
            package.Write(LocalPlayerId);
            write?.Invoke(package);
            DynamicMotionShared.MotionAuthority.Send(nview, "DP_LiftCmd", package);
        }
        /// <summary>
        /// Empty text is not sent, so a null success result from ApplyFrame produces no message.
        /// </summary>
        void Reply(long sender, string text) {
            if (!Valid || string.IsNullOrEmpty(text)) return;
            nview.InvokeRPC(sender, "DP_LiftMsg", text);
        }
        void RPC_Message(long sender, string text) {
            OnMessage?.Invoke(this, text);
        }
        /// <summary>
        /// Only the owner acts on commands. Package reads that fail inside a handler throw, and the
        /// outer catch logs and drops the command without replying.
        /// </summary>
        void RPC_Command(long sender, ZPackage package) {
            if (!nview.IsOwner()) return;
            if (!DynamicMotionShared.MotionAuthority.Read(sender, package, out long peer, out long player, out ZPackage payload)) return;
            sender = peer; package = payload;
            ZDO zdo = Zdo;
            string command;
            try { command = package.ReadString(); package.ReadLong(); }
            catch { return; }
            try {
                if (Dismantling) { Reply(sender, "This lift is being dismantled."); return; }
                switch (command) {
                    case "measure": {
                        int expected = package.ReadInt();
                        if (!CanEdit(player) || Moving) { Reply(sender, "Stop and unlock the lift before measuring collision."); return; }
                        Reply(sender, MeasureCollision(expected) ? "Floor and wall sections measured and saved. Other shapes retain original collision."
                            : "Incomplete cabin, no supported sections or too many collision boxes: keeping full collision.");
                        return;
                    }
                    case "addhere": {
                        string name = LiftFloors.Clean(package.ReadString());
                        if (!CanEdit(player)) { Reply(sender, "This lift is locked by its builder."); return; }
                        List<LiftFloor> floors = Floors;
                        // Stores the height rounded to centimetres, so 4.237 becomes 4.24.
                        float height = Mathf.Round(CurrentOffset * 100f) / 100f;
                        if (floors.Count >= PlatformLimits.Int(PlatformLimits.MaxFloors)) { Reply(sender, "This lift already has the maximum number of floors."); return; }
                        if (floors.Any(f => Mathf.Abs(f.Height - height) < 0.25f)) { Reply(sender, "There is already a floor at this height."); return; }
                        // Unnamed floors are numbered by the count before adding, so the second
                        // floor is "Floor 1".
                        floors.Add(new LiftFloor(name.Length > 0 ? name : "Floor " + floors.Count, height, null));
                        if (height < 0.25f || height > PlatformLimits.MaxHeight.Value || Moving) { Reply(sender, "Stop at a valid height before adding a floor."); return; }
                        // Floors are saved sorted by height, which the nearest-floor and up/down
                        // searches depend on.
                        zdo.Set(KFloors, LiftFloors.Serialize(floors.OrderBy(f => f.Height).ToList()));
                        return;
                    }
                    case "build": {
                        bool enable = package.ReadBool();
                        int expected = package.ReadInt();
                        if (!CanEdit(player)) { Reply(sender, "This lift is locked by its builder."); return; }
                        if (enable && Moving) { Reply(sender, "Wait for the lift to stop before building."); return; }
                        // A lift with no members has nothing to show outside build mode, so
                        // finishing is refused.
                        if (!enable && Members.Count == 0) { Reply(sender, "Build at least one piece on the lift before finishing, or the hidden lift would be lost."); return; }
                        if (!enable && expected != Members.Count(m => m)) { Reply(sender, "Visit the complete lift before finishing building."); return; }
                        // Collision is measured before build mode turns off, while the member
                        // count has just been checked against the client's figure.
                        if (!enable) MeasureCollision(expected);
                        zdo.Set(KBuild, enable);
                        Reply(sender, enable ? "Build mode on. Pieces you place on the lift attach to it." : "Build mode off. The lift is ready to use.");
                        return;
                    }
                    case "frame": {
                        int shape = package.ReadInt();
                        float width = DynamicMotionShared.MotionAuthority.ReadFloat(package);
                        float depth = DynamicMotionShared.MotionAuthority.ReadFloat(package);
                        int expected = package.ReadInt();
                        string membership = package.ReadString();
                        Reply(sender, ApplyFrame(player, shape, width, depth, expected, membership));
                        return;
                    }
                    case "nudge": {
                        float step = Mathf.Clamp(DynamicMotionShared.MotionAuthority.ReadFloat(package), -10f, 10f);
                        if (!CanEdit(player)) { Reply(sender, "This lift is locked by its builder."); return; }
                        if (BuildMode) { Reply(sender, "Finish building before moving the lift."); return; }
                        // The lower bound is 0 and the upper bound is the larger of the current
                        // height and the limit, so a lift already above the limit is not pulled up
                        // to a new maximum. From 2 with a step of -5 it goes to 0.
                        StartMove(Mathf.Clamp(CurrentOffset + step, 0f, Mathf.Max(CurrentOffset, PlatformLimits.MaxHeight.Value)));
                        return;
                    }
                    case "speed": {
                        float speed = Mathf.Clamp(DynamicMotionShared.MotionAuthority.ReadFloat(package), 0.5f, PlatformLimits.MaxSpeed.Value);
                        if (!CanEdit(player)) { Reply(sender, "This lift is locked by its builder."); return; }
                        // Saved to one decimal place, so 1.26 becomes 1.3.
                        zdo.Set(KSpeed, Mathf.Round(speed * 10f) / 10f);
                        return;
                    }
                    case "lock": {
                        bool locked = package.ReadBool();
                        if (Creator != 0L && player != Creator) { Reply(sender, "Only the lift's builder can lock or unlock it."); return; }
                        zdo.Set(KLocked, locked);
                        Reply(sender, locked ? "Lift locked. Only the builder can change it." : "Lift unlocked.");
                        return;
                    }
                    case "grid": {
                        PlatformGrid grid = new PlatformGrid {
                            Spacing = DynamicMotionShared.MotionAuthority.ReadFloat(package),
                            OffsetX = DynamicMotionShared.MotionAuthority.ReadFloat(package),
                            OffsetZ = DynamicMotionShared.MotionAuthority.ReadFloat(package),
                            RotationStep = package.ReadInt(), Inner = package.ReadBool(), Edges = package.ReadBool()
                        }.Clamped();
                        if (!CanEdit(player)) { Reply(sender, "This lift is locked by its builder."); return; }
                        if (!BuildMode) { Reply(sender, "Turn on build mode to change the snap grid."); return; }
                        zdo.Set(KGridSpacing, grid.Spacing); zdo.Set(KGridOffsetX, grid.OffsetX); zdo.Set(KGridOffsetZ, grid.OffsetZ);
                        zdo.Set(KGridRotation, grid.RotationStep); zdo.Set(KGridInner, grid.Inner); zdo.Set(KGridEdges, grid.Edges);
                        return;
                    }
                    case "goto": {
                        string id = package.ReadString();
                        if (BuildMode) { Reply(sender, "The lift is in build mode."); return; }
                        List<LiftFloor> floors = Floors;
                        int index = LiftFloors.IndexById(floors, id);
                        if (index < 0 || index >= floors.Count) { Reply(sender, "That floor no longer exists."); return; }
                        StartMove(floors[index].Height);
                        // Written after StartMove because StartMove clears the accepted floor and
                        // direction.
                        zdo.Set(KAcceptedFloor, floors[index].Id); zdo.Set(KAcceptedDirection, 0);
                        Reply(sender, "Lift travelling to " + floors[index].Name + ".");
                        return;
                    }
                    case "call": {
                        ZDOID source = package.ReadZDOID();
                        string id = package.ReadString();
                        int direction = package.ReadInt();
                        string appearance = package.ReadString();
                        string error = ValidateCall(zdo, source, id, direction, appearance);
                        if (error != null) { Reply(sender, error); return; }
                        if (BuildMode) { Reply(sender, "The lift is in build mode."); return; }
                        List<LiftFloor> floors = Floors;
                        int index = LiftFloors.IndexById(floors, id);
                        // ValidateCall has already found this id in the same saved floor text, so
                        // the index is not negative here.
                        StartMove(floors[index].Height);
                        zdo.Set(KAcceptedFloor, id); zdo.Set(KAcceptedDirection, direction);
                        Reply(sender, "Lift travelling to " + floors[index].Name + ".");
                        return;
                    }
                    case "offset": {
                        Vector3 offset = package.ReadVector3();
                        float yaw = DynamicMotionShared.MotionAuthority.ReadFloat(package);
                        if (!DynamicMotionShared.MotionAuthority.Finite(offset) || !DynamicMotionShared.MotionAuthority.Finite(yaw)) { Reply(sender, "Enter finite position and rotation values."); return; }
                        if (!CanEdit(player)) { Reply(sender, "This lift is locked by its builder."); return; }
                        if (!BuildMode) { Reply(sender, "Turn on build mode to move the lift."); return; }
                        if (Moving) { Reply(sender, "Wait for the lift to stop."); return; }
                        // Each axis is clamped to ±3 and the yaw is wrapped into [-180, 180), so
                        // 270 becomes -90.
                        offset = new Vector3(Mathf.Clamp(offset.x, -MaxMoveOffset, MaxMoveOffset), Mathf.Clamp(offset.y, -MaxMoveOffset, MaxMoveOffset),
                            Mathf.Clamp(offset.z, -MaxMoveOffset, MaxMoveOffset));
                        zdo.Set(KOffset, offset);
                        zdo.Set(KYawOffset, Mathf.Repeat(yaw + 180f, 360f) - 180f);
                        // Clearing settled makes FixedUpdate move the lift to the new base and
                        // save the pose.
                        settled = false;
                        return;
                    }
                    case "floors": {
                        string expected = package.ReadString();
                        string edit = package.ReadString();
                        if (!CanEdit(player)) { Reply(sender, "This lift is locked by its builder."); return; }
                        List<LiftFloor> floors = Floors;
                        // The client sends the serialized list it edited; any change since then
                        // fails this comparison instead of overwriting another edit.
                        if (expected != LiftFloors.Serialize(floors)) { Reply(sender, "Floors changed. Reopen the floor list before editing."); return; }
                        if (!LiftFloors.TryEdit(edit, floors, PlatformLimits.MaxHeight.Value, PlatformLimits.Int(PlatformLimits.MaxFloors), out List<LiftFloor> edited, out string error)) {
                            Reply(sender, error); return;
                        }
                        zdo.Set(KFloors, LiftFloors.Serialize(edited));
                        return;
                    }
                    case "collision": {
                        bool simple = package.ReadBool();
                        if (!CanEdit(player) || Moving) { Reply(sender, "Stop and unlock the lift before changing travel collision."); return; }
                        zdo.Set(KSimpleCollision, simple);
                        return;
                    }
                    case "removeempty": {
                        // Requires the creator, a stopped lift and no loaded members, then a
                        // removable piece with no container in use before WearNTear removes it.
                        if (Creator != player || Moving || Members.Any(m => m)) { Reply(sender, "Only your stopped, empty lift can be removed this way."); return; }
                        if (!piece || !piece.CanBeRemoved() || GetComponentsInChildren<Container>().Any(c => c.IsInUse())) {
                            Reply(sender, "This frame is protected or its container is in use."); return;
                        }
                        WearNTear wear = GetComponent<WearNTear>();
                        if (wear) wear.Remove(false);
                        return;
                    }
                }
            } catch (Exception e) {
                Jotunn.Logger.LogWarning("Lift command '" + command + "' rejected: " + e.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Starts a travel from the present eased height, so retargeting mid-trip continues from
        /// where the lift is. The speed is copied into KMoveSpeed so a later speed edit does not
        /// stretch the running trip, and the start is stored in milliseconds.
        /// </summary>
        void StartMove(float target) {
            ZDO zdo = Zdo;
            float from = CurrentOffset;
            zdo.Set(KAcceptedFloor, ""); zdo.Set(KAcceptedDirection, 0);
            zdo.Set(KFrom, from); zdo.Set(KTo, target);
            zdo.Set(KMoveSpeed, Speed);
            zdo.Set(KStart, (long)(Now * 1000d));
            settled = false;
        }
        #endregion
        #region Geometry
        /// <summary>
        /// Accepts points from 0.6 below the base to 0.5 above the cabin. Inside the footprint,
        /// with a 0.1 margin, they count directly; in the wider build area they count only when
        /// something this lift owns lies underneath.
        /// </summary>
        internal bool InRideColumn(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            if (local.y < -0.6f || local.y > CabinHeight + 0.5f) return false;
            // A raised cabin must not capture people standing at ground level nearby. A piece on the base counts
            // only when its collider is a current child of this lift; terrain or another structure does not.
            if (Footprint.Contains(local.x, local.z, 0.1f)) return true;
            return BuildFootprint.Contains(local.x, local.z, 0.1f) && RideSupportBelow(world, .85f);
        }
        /// <summary>
        /// Casts from 0.15 above the point against all layers, ignoring triggers, and accepts the
        /// hit only when this lift owns the collider.
        /// </summary>
        bool RideSupportBelow(Vector3 world, float distance)
        {
            Vector3 origin = world + Vector3.up * .15f;
            return Physics.Raycast(origin, Vector3.down, out RaycastHit hit, distance, ~0, QueryTriggerInteraction.Ignore) && OwnsCollider(hit.collider);
        }
        /// <summary>
        /// Parents a locally owned character to the lift it rides, or unparents it. A character
        /// whose parent is something other than a lift is left alone. The first loaded lift that is
        /// started, valid, not dismantling, contains the character and passes MotionContact.CanRide
        /// wins. Reparenting keeps the world pose.
        /// </summary>
        internal static void UpdateRider(Character character) {
            if (!character) return;
            ZNetView characterView = character.GetComponent<ZNetView>();
            if (!characterView || !characterView.IsValid() || !characterView.IsOwner()) return;
            Transform previous = character.transform.parent;
            LiftPlatform current = previous ? previous.GetComponent<LiftPlatform>() : null;
            if (previous && !current) return;
            LiftPlatform target = null;
            foreach (LiftPlatform candidate in Loaded) if (candidate && candidate.started && candidate.Valid && !candidate.Dismantling && candidate.isActiveAndEnabled
                    && candidate.InRideColumn(character.transform.position) && DynamicMotionShared.MotionContact.CanRide(
                        character.IsOnGround(), candidate.OwnsCollider(character.GetLastGroundCollider()), candidate == current)) { target = candidate; break; }
            if (target == current) return;
            character.transform.SetParent(target ? target.transform : null, true);
        }
        /// <summary>
        /// Unparents characters directly under this lift with world pose kept; a failure is logged
        /// rather than thrown.
        /// </summary>
        void ReleaseRiders() {
            try {
                foreach (Character character in GetComponentsInChildren<Character>(true))
                    if (character && character.transform.parent == transform) character.transform.SetParent(null, true);
            } catch (Exception e) { Jotunn.Logger.LogWarning("Lift could not release a rider: " + e.Message); }
        }
        /// <summary>
        /// Claims ownership so the flags can be written. Build mode stops goto and call, and riders
        /// are released.
        /// </summary>
        internal void BeginDismantling() {
            nview.ClaimOwnership(); Zdo.Set(KBuild, true); Zdo.Set(KRemoving, true);
            ReleaseRiders();
        }
        internal void CancelDismantling() { if (IsOwner) Zdo.Set(KRemoving, false); }
        /// <summary>
        /// Ending travel collision here puts member colliders back if a simplified trip was running
        /// when the lift was disabled.
        /// </summary>
        void OnDisable() { ReleaseRiders(); UpdateTravelCollision(false); }
        /// <summary>
        /// Removes the registry entry only while it still refers to this instance, detaches every
        /// member, and destroys the meshes this lift built.
        /// </summary>
        void OnDestroy() {
            ReleaseRiders(); Loaded.Remove(this); if (registeredKey.Length > 0 && ByKey.TryGetValue(registeredKey, out LiftPlatform cached) && cached == this) ByKey.Remove(registeredKey);
            foreach (LiftAttachment member in Members.ToArray()) if (member) member.Detach(this);
            Members.Clear(); if (colliderMesh) Destroy(colliderMesh);
            if (fillFilter && fillFilter.sharedMesh) Destroy(fillFilter.sharedMesh);
            if (gridFilter && gridFilter.sharedMesh) Destroy(gridFilter.sharedMesh);
        }
        #endregion
        #region Runtime
        /// <summary>
        /// Placement ghosts are detected by m_forceDisableInit. They still build the frame so the
        /// scaled visual shows, but skip material swaps, the rigidbody and RPC registration.
        /// </summary>
        void Awake() {
            placementPreview = ZNetView.m_forceDisableInit;
            nview = GetComponent<ZNetView>();
            piece = GetComponent<Piece>();
            BuildFrameObjects();
            RefreshFrame(true);
            if (placementPreview) return;
            MarkMoving(gameObject);
            if (Valid) body = EnsureKinematicBody(gameObject);
            RegisterRpcs();
        }
        void RegisterRpcs() {
            if (rpcRegistered || !Valid) return;
            nview.Register<ZPackage>("DP_LiftCmd", RPC_Command);
            nview.Register<string>("DP_LiftMsg", RPC_Message);
            rpcRegistered = true;
        }
        /// <summary>
        /// The first owner to start an uninitialised lift gives it a fresh random key, base pose,
        /// build mode, a 3 by 3 square (or the limit), one floor at height 0 named Ground and a
        /// stopped travel. A stale dismantling flag is cleared when the registry has no dismantling
        /// entry for the key. The lift is then snapped to its pose before being registered.
        /// </summary>
        void Start() {
            if (placementPreview || !Valid) return;
            RegisterRpcs();
            ZDO zdo = Zdo;
            if (nview.IsOwner() && zdo.GetString(KKey, "").Length == 0) {
                float size = Mathf.Min(3f, PlatformLimits.MaxWidth.Value);
                zdo.Set(KKey, Guid.NewGuid().ToString("N"));
                zdo.Set(KBase, transform.position);
                zdo.Set(KYaw0, transform.eulerAngles.y);
                zdo.Set(KBuild, true);
                zdo.Set(KShape, 0); zdo.Set(KWidth, size); zdo.Set(KDepth, size);
                zdo.Set(KFloors, LiftFloors.Serialize(new List<LiftFloor> { new LiftFloor("Ground", 0f, null) }));
                zdo.Set(KSpeed, DefaultSpeed);
                zdo.Set(KFrom, 0f); zdo.Set(KTo, 0f); zdo.Set(KStart, 0L);
                zdo.Set(KMoveSpeed, DefaultSpeed);
            }
            if (nview.IsOwner() && float.IsNaN(zdo.GetFloat(KYaw0, float.NaN))) zdo.Set(KYaw0, transform.eulerAngles.y);
            if (nview.IsOwner() && Dismantling && !LiftRegistry.IsDismantling(Key)) zdo.Set(KRemoving, false);
            started = true;
            TeleportPose();
            EnsureRegistered();
            RefreshFrame(true);
        }
        /// <summary>
        /// Also handles a key that appears after first registration, moving the ByKey entry from
        /// the old key to the new one.
        /// </summary>
        void EnsureRegistered() {
            if (!Loaded.Contains(this)) Loaded.Add(this);
            string key = Key;
            if (key.Length == 0 || key == registeredKey) return;
            if (registeredKey.Length > 0) ByKey.Remove(registeredKey);
            registeredKey = key; ByKey[key] = this;
        }
        void Update() {
            if (!started) { RefreshFrame(false); return; }
            if (!Valid) return;
            EnsureRegistered();
            RefreshFrame(false);
            RefreshCollision(false);
        }
        /// <summary>
        /// Kinematic and gravity-free so only MovePosition and MoveRotation move it, interpolated
        /// so rendering between physics steps stays smooth.
        /// </summary>
        internal static Rigidbody EnsureKinematicBody(GameObject go) {
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (!body) body = go.AddComponent<Rigidbody>();
            body.isKinematic = true; body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            return body;
        }
        /// <summary>
        /// Sets transform, body and cached physics pose at once without easing, then snaps members
        /// to follow.
        /// </summary>
        void TeleportPose() {
            Vector3 position = BasePosition + Vector3.up * CurrentOffset;
            Quaternion rotation = BaseRotation;
            transform.SetPositionAndRotation(position, rotation);
            if (body) { body.position = position; body.rotation = rotation; }
            physicsPosition = position; physicsRotation = rotation; physicsPositionSet = true;
            FollowMembers();
        }
        /// <summary>
        /// Drives motion each physics step. It computes the eased pose and, when it differs from
        /// the last pose by more than 1e-5 in distance or 0.01 degrees, moves the body and members.
        /// While travelling members save their pose once per second; once stopped the owner saves
        /// the final pose to the ZDO once.
        /// </summary>
        void FixedUpdate() {
            if (!started || !Valid) return;
            bool moving = Moving;
            UpdateTravelCollision(moving);
            Vector3 current = BasePosition + Vector3.up * CurrentOffset;
            Quaternion currentRotation = BaseRotation;
            if (!physicsPositionSet) { TeleportPose(); return; }
            Vector3 delta = current - physicsPosition;
            bool rotated = Quaternion.Angle(currentRotation, physicsRotation) > 0.01f;
            if (delta.sqrMagnitude > 0.0000000001f || rotated) {
                // Loose rigidbodies are shifted by the translation delta only; rotating steps move
                // the platform without carrying them.
                if (!rotated) CarryRiders(delta);
                if (body) { body.MovePosition(current); body.MoveRotation(currentRotation); }
                else transform.SetPositionAndRotation(current, currentRotation);
                physicsPosition = current; physicsRotation = currentRotation;
                MoveMembers(current, currentRotation);
                settled = false;
            }
            if (!moving && !settled) {
                // Re-save the canonical pose only after an actual move. On clients the platform transform is
                // interpolated with physics and can lag one fixed frame even after Rigidbody.MovePosition.
                if (nview.IsOwner()) { Zdo.SetPosition(physicsPosition); Zdo.SetRotation(physicsRotation); }
                settled = true;
                foreach (LiftAttachment member in Members) if (member) member.SaveWorldPose(physicsPosition, physicsRotation);
            }
            if (moving && Time.unscaledTime >= nextMemberSave) {
                nextMemberSave = Time.unscaledTime + 1f;
                foreach (LiftAttachment member in Members) if (member) member.SaveWorldPose(current, currentRotation);
            }
        }
        /// <summary>
        /// Walks backwards so destroyed members can be removed in the same loop.
        /// </summary>
        internal void FollowMembers() {
            for (int i = Members.Count - 1; i >= 0; i--) {
                LiftAttachment attachment = Members[i];
                if (!attachment) Members.RemoveAt(i);
                else attachment.Follow(transform);
            }
        }
        /// <summary>
        /// Adding a member during a simplified trip invalidates the measurement, so full collision
        /// returns. A stopped lift saves the new member's pose straight away.
        /// </summary>
        internal void AddMember(LiftAttachment member) {
            if (!member || Members.Contains(member)) return;
            Members.Add(member);
            if (simplifiedTrip) {
                collisionProfile = null; previewSignature = "";
                RestoreTripCollision("Cabin membership changed during travel; full collision restored.");
            }
            if (physicsPositionSet) member.Teleport(physicsPosition, physicsRotation);
            else member.Follow(transform);
            if (!Moving) member.SaveWorldPose(physicsPositionSet ? physicsPosition : transform.position, physicsPositionSet ? physicsRotation : transform.rotation);
        }
        void MoveMembers(Vector3 position, Quaternion rotation) {
            for (int i = Members.Count - 1; i >= 0; i--) {
                LiftAttachment attachment = Members[i];
                if (!attachment) Members.RemoveAt(i);
                else attachment.MoveTo(position, rotation);
            }
        }
        /// <summary>
        /// Removing a member during a simplified trip invalidates the measurement the same way
        /// adding one does.
        /// </summary>
        internal void RemoveMember(LiftAttachment member) {
            if (Members.Remove(member) && simplifiedTrip) {
                collisionProfile = null; previewSignature = "";
                RestoreTripCollision("Cabin membership changed during travel; full collision restored.");
            }
        }
        /// <summary>
        /// Shifts loose, locally owned, non-character rigidbodies by the lift's movement. The query
        /// box spans from 0.75 below the base to 0.25 above the cabin top: with a cabin of 4 its
        /// centre is 1.75 up and its half-height 2.5. Bodies must lie within the build area plus
        /// 0.25; outside the footprint itself they also need support from this lift within 2 below.
        /// </summary>
        void CarryRiders(Vector3 delta) {
            PlatformFootprint load = BuildFootprint;
            float height = CabinHeight;
            Vector3 center = transform.position + Vector3.up * (height * .5f - .25f);
            Vector3 half = new Vector3(load.HalfX + 0.3f, height * .5f + .5f, load.HalfZ + 0.3f);
            int count = Physics.OverlapBoxNonAlloc(center, half, overlap, transform.rotation, ~0, QueryTriggerInteraction.Ignore);
            carried.Clear();
            for (int i = 0; i < count; i++) {
                Collider collider = overlap[i];
                Rigidbody body = collider ? collider.attachedRigidbody : null;
                if (!body || body.isKinematic || carried.Contains(body) || body.GetComponent<Character>()) continue;
                ZNetView view = body.GetComponentInParent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) continue;
                Vector3 local = transform.InverseTransformPoint(body.position);
                if (!load.Contains(local.x, local.z, 0.25f)) continue;
                // Rigidbodies outside the platform footprint ride only when supported by this lift.
                if (!Footprint.Contains(local.x, local.z, 0.25f) && !RideSupportBelow(body.position, 2f)) continue;
                carried.Add(body); body.position += delta;
            }
        }
        #endregion
        #region Frame and editor
        internal int SnapCount { get; private set; }
        internal bool SnapCapped { get; private set; }
        /// <summary>
        /// Created once on first use; it stays null when the shader is missing, which NewLine
        /// checks before assigning it.
        /// </summary>
        static Material OverlayMaterial {
            get {
                if (!lineMaterial) {
                    Shader shader = Shader.Find("Sprites/Default");
                    if (shader) lineMaterial = new Material(shader) { name = "DP_Blueprint" };
                }
                return lineMaterial;
            }
        }
        /// <summary>
        /// Creates the convex frame collider with its renderer off at the stock slab top, the
        /// blueprint fill and grid overlays and the outline. It also finds the stock visual child,
        /// whose renderers and colliders RefreshFrame controls.
        /// </summary>
        void BuildFrameObjects() {
            frame = new GameObject("DP_LiftFrame"); frame.transform.SetParent(transform, false);
            frame.layer = LayerMask.NameToLayer("piece");
            frameFilter = frame.AddComponent<MeshFilter>(); frameRenderer = frame.AddComponent<MeshRenderer>(); frameRenderer.enabled = false;
            frameCollider = frame.AddComponent<MeshCollider>(); frameCollider.convex = true;
            frame.transform.localPosition = new Vector3(0f, VanillaTop, 0f);

            visualRoot = transform.Find(VisualName);
            if (visualRoot) {
                visualRenderers = visualRoot.GetComponentsInChildren<Renderer>(true);
                visualColliders = visualRoot.GetComponentsInChildren<Collider>(true);
            }
            fillRenderer = NewOverlay("DP_BlueprintFill", out fillFilter);
            gridRenderer = NewOverlay("DP_BlueprintGrid", out gridFilter);
            outline = NewLine("DP_FrameOutline", BlueprintEdge, 0.05f); outline.loop = true;
        }
        MeshRenderer NewOverlay(string name, out MeshFilter filter) {
            GameObject go = new GameObject(name); go.transform.SetParent(transform, false);
            filter = go.AddComponent<MeshFilter>();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = OverlayMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            return renderer;
        }
        LineRenderer NewLine(string name, Color colour, float width) {
            GameObject go = new GameObject(name); go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            if (OverlayMaterial) line.sharedMaterial = OverlayMaterial;
            line.startColor = line.endColor = colour; line.startWidth = line.endWidth = width; line.useWorldSpace = false;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }
        /// <summary>
        /// Destroys the previous mesh before assigning the new one, so rebuilds do not pile up
        /// meshes.
        /// </summary>
        static void ReplaceMesh(MeshFilter filter, Mesh mesh) { if (filter.sharedMesh) Destroy(filter.sharedMesh); filter.sharedMesh = mesh; }
        /// <summary>
        /// Rebuilds geometry when the signature (shape, sizes at two decimals, cabin height, grid
        /// and overlay toggle) changes or when forced. It then applies visibility: frame collider,
        /// overlays, guides and snap points show in build mode or when the lift is not valid.
        /// </summary>
        void RefreshFrame(bool force) {
            PlatformFootprint footprint = Footprint;
            PlatformGrid grid = Grid;
            float height = CabinHeight;
            bool showOverlay = DynamicPlatformsPlugin.ShowGridOverlay;
            string signature = footprint.Shape + "|" + footprint.Width.ToString("0.00") + "|" + footprint.Depth.ToString("0.00")
                + "|" + height.ToString("0.0") + "|" + grid.Signature + "|" + showOverlay;
            if (force || signature != frameSignature) {
                frameSignature = signature;
                float top = VanillaTop;
                List<Vector2> outlinePoints = footprint.Outline();
                if (colliderMesh) Destroy(colliderMesh);
                colliderMesh = footprint.BuildSlab(SlabThickness);
                frameCollider.sharedMesh = null; frameCollider.sharedMesh = colliderMesh;
                OverlayMeshBuilder fill = new OverlayMeshBuilder();
                fill.Polygon(outlinePoints, top + 0.005f, BlueprintFill);
                ReplaceMesh(fillFilter, fill.Build("DP_BlueprintFill"));
                List<bool> edge; bool capped;
                // Snap points and their edge flags share indices; SnapCount and SnapCapped report
                // them to the editor.
                List<Vector2> overlaySnaps = footprint.SnapPoints(grid, out edge, out capped);
                SnapCount = overlaySnaps.Count; SnapCapped = capped;
                OverlayMeshBuilder overlay = new OverlayMeshBuilder();
                if (showOverlay) {
                    foreach (GridLine line in footprint.GridLines(grid)) overlay.Line(line.A, line.B, top + 0.012f, line.Major ? 0.035f : 0.018f,
                        line.Major ? BlueprintMajor : BlueprintMinor);
                    // Edge points get larger squares (0.16 against 0.09) and the edge colour.
                    for (int i = 0; i < overlaySnaps.Count; i++) overlay.Square(overlaySnaps[i], edge[i] ? 0.16f : 0.09f, top + 0.02f,
                        edge[i] ? SnapEdge : SnapInner, edge[i]);
                }
                ReplaceMesh(gridFilter, overlay.Build("DP_BlueprintGrid"));
                outline.positionCount = outlinePoints.Count;
                for (int i = 0; i < outlinePoints.Count; i++)
                    outline.SetPosition(i, new Vector3(outlinePoints[i].x, top + 0.025f, outlinePoints[i].y));
                foreach (LineRenderer guide in guides) if (guide) Destroy(guide.gameObject);
                guides.Clear();
                {
                    PlatformFootprint load = BuildFootprint;
                    List<Vector2> loadPoints = load.Outline();
                    LineRenderer limit = NewLine("DP_BuildLimit", BlueprintGuide, 0.025f); limit.loop = true;
                    limit.positionCount = loadPoints.Count;
                    for (int i = 0; i < loadPoints.Count; i++)
                        limit.SetPosition(i, new Vector3(loadPoints[i].x, top + 0.025f, loadPoints[i].y));
                    guides.Add(limit);
                    foreach (Vector2 location in loadPoints) {
                        LineRenderer wall = NewLine("DP_FrameGuide", BlueprintGuide, 0.025f); wall.positionCount = 2;
                        wall.SetPosition(0, new Vector3(location.x, top, location.y));
                        wall.SetPosition(1, new Vector3(location.x, top + height, location.y));
                        guides.Add(wall);
                    }
                    LineRenderer ceiling = NewLine("DP_FrameCeiling", BlueprintGuide, 0.025f); ceiling.loop = true;
                    ceiling.positionCount = loadPoints.Count;
                    for (int i = 0; i < loadPoints.Count; i++)
                        ceiling.SetPosition(i, new Vector3(loadPoints[i].x, top + height, loadPoints[i].y));
                    guides.Add(ceiling);
                }
                foreach (GameObject snap in snaps) if (snap) Destroy(snap);
                snaps.Clear();
                // Each grid point becomes a child tagged as a snap point, visible only while the
                // frame is shown.
                foreach (Vector2 location in overlaySnaps) {
                    GameObject snap = new GameObject("_snappoint"); snap.tag = "snappoint";
                    snap.transform.SetParent(transform, false); snap.transform.localPosition = new Vector3(location.x, top, location.y);
                    snap.SetActive(frameShown); snaps.Add(snap);
                }
                // The WearNTear collider list is cleared after the colliders and snap objects
                // change, and force is set so the visibility pass below runs too.
                ResetWearColliders();
                force = true;
            }
            bool show = !Valid || BuildMode;
            if (force || show != frameShown) {
                frameShown = show;
                frameCollider.enabled = show;
                fillRenderer.enabled = show && !placementPreview; gridRenderer.enabled = show && !placementPreview;
                // Ghosts scale the stock visual to the footprint and shift it by its scaled
                // centre, so a 3 wide footprint over the 2 wide stock piece scales x by 1.5.
                if (placementPreview && visualRoot) {
                    Vector3 scale = new Vector3(footprint.Width / VanillaSize.x, 1f, footprint.Depth / VanillaSize.y);
                    visualRoot.localScale = scale;
                    visualRoot.localPosition = new Vector3(-VanillaCentre.x * scale.x, 0f, -VanillaCentre.y * scale.z);
                }
                // Stock visual renderers appear only on the ghost, and its colliders stay off; the
                // frame's own convex collider stands in for them.
                foreach (Renderer renderer in visualRenderers) if (renderer) renderer.enabled = placementPreview;
                foreach (Collider collider in visualColliders) if (collider) collider.enabled = false;
                outline.enabled = show;
                foreach (LineRenderer guide in guides) if (guide) guide.enabled = show;
                foreach (GameObject snap in snaps) if (snap) snap.SetActive(show);
                ResetWearColliders();
            }
        }
        /// <summary>
        /// Sets object motion vectors on renderers under the root, skipping particles and lines,
        /// and replaces materials with copies from LocalMaterial where one differs.
        /// </summary>
        internal static void MarkMoving(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
                if (!renderer || renderer is ParticleSystemRenderer || renderer is LineRenderer) continue;
                renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                Material[] materials = renderer.sharedMaterials; bool changed = false;
                for (int i = 0; i < materials.Length; i++) {
                    Material localized = LocalMaterial(materials[i]);
                    if (localized != materials[i]) { materials[i] = localized; changed = true; }
                }
                if (changed) renderer.sharedMaterials = materials;
            }
        }
        /// <summary>
        /// Materials that have none of the three properties map to themselves. Otherwise a cached
        /// copy is made with ripple and value noise set to 0, and triplanar local position set to 1
        /// when the name contains "blackmarble". A destroyed cached copy is replaced.
        /// </summary>
        static Material LocalMaterial(Material source)
        {
            if (!source || !source.shader || fixedMaterials.Contains(source)) return source;
            if (localMaterials.TryGetValue(source, out Material cached) && cached) return cached;
            LogShader(source);
            if (!source.HasProperty(RippleDistance) && !source.HasProperty(ValueNoise) && !source.HasProperty(TriplanarLocalPos)) {
                localMaterials[source] = source; return source;
            }
            cached = new Material(source) { name = source.name + " (DP moving)" };
            if (cached.HasProperty(RippleDistance)) cached.SetFloat(RippleDistance, 0f);
            if (cached.HasProperty(ValueNoise)) cached.SetFloat(ValueNoise, 0f);
            if (cached.HasProperty(TriplanarLocalPos) && source.name.IndexOf("blackmarble", StringComparison.OrdinalIgnoreCase) >= 0) cached.SetFloat(TriplanarLocalPos, 1f);
            localMaterials[source] = cached; fixedMaterials.Add(cached);
            return cached;
        }
        /// <summary>
        /// Logs the float and range properties of each shader name once; a failure only logs a
        /// warning.
        /// </summary>
        static void LogShader(Material material)
        {
            if (!loggedShaders.Add(material.shader.name)) return;
            try {
                Shader shader = material.shader;
                List<string> values = new List<string>();
                for (int i = 0; i < shader.GetPropertyCount(); i++) {
                    UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(i);
                    if (type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range)
                        values.Add(shader.GetPropertyName(i) + "=" + material.GetFloat(shader.GetPropertyName(i)).ToString("0.##"));
                }
                Jotunn.Logger.LogInfo("Lift material '" + material.name + "' shader '" + shader.name + "' keywords [" + string.Join(",", material.shaderKeywords) + "] floats: " + string.Join(", ", values.ToArray()));
            } catch (Exception e) { Jotunn.Logger.LogWarning("Lift shader diagnostic failed: " + e.Message); }
        }
        /// <summary>
        /// Clears WearNTear's private m_colliders field through reflection so it drops its old
        /// collider list; a missing field or a failure is ignored.
        /// </summary>
        void ResetWearColliders() {
            WearNTear wear = GetComponent<WearNTear>(); if (!wear) return;
            try { AccessTools.Field(typeof(WearNTear), "m_colliders")?.SetValue(wear, null); } catch { }
        }
        #endregion
        #region Shared helpers
        internal PlatformFootprint BuildFootprint => Footprint.Expanded(BuildAllowance);
        internal bool InColumn(Vector3 world, float margin, float below, float above) {
            Vector3 local = transform.InverseTransformPoint(world);
            return Footprint.Contains(local.x, local.z, margin) && local.y >= -below && local.y <= CabinHeight + above;
        }
        /// <summary>
        /// Tests the eight corners of the world bounds: bit 0 of i picks x, bit 1 picks y and bit 2
        /// picks z, so i = 5 is (max.x, min.y, max.z). Each corner must fall in the build area and
        /// between the slab underside and the cabin top, with tolerance.
        /// </summary>
        internal bool BoundsInside(Bounds bounds, float tolerance) {
            PlatformFootprint load = BuildFootprint;
            Vector3 min = bounds.min, max = bounds.max;
            for (int i = 0; i < 8; i++) {
                Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 local = transform.InverseTransformPoint(corner);
                if (!load.Contains(local.x, local.z, tolerance)) return false;
                if (local.y < -SlabThickness - tolerance || local.y > CabinHeight + tolerance) return false;
            }
            return true;
        }
        /// <summary>
        /// A collider belongs to this lift when it is enabled and sits under this lift, or when it
        /// sits under an attachment linked to this lift. The attachment branch does not check
        /// whether the collider is enabled.
        /// </summary>
        internal bool OwnsCollider(Collider collider) {
            if (!collider) return false;
            if (collider.enabled && collider.GetComponentInParent<LiftPlatform>() == this) return true;
            LiftAttachment attachment = collider.GetComponentInParent<LiftAttachment>();
            return attachment && attachment.Lift == this;
        }
        /// <summary>
        /// Also returns null for a registered entry whose component was destroyed.
        /// </summary>
        internal static LiftPlatform Find(string key) {
            return !string.IsNullOrEmpty(key) && ByKey.TryGetValue(key, out LiftPlatform lift) && lift ? lift : null;
        }
        /// <summary>
        /// Looks first for a lift on the object or its parents, then for an attachment's lift, then
        /// for a control's lift.
        /// </summary>
        internal static LiftPlatform FindFrom(GameObject go) {
            if (!go) return null;
            LiftPlatform lift = go.GetComponentInParent<LiftPlatform>();
            if (lift) return lift;
            LiftAttachment attachment = go.GetComponentInParent<LiftAttachment>();
            if (attachment) return attachment.Lift;
            LiftControls controls = go.GetComponentInParent<LiftControls>();
            return controls ? controls.Lift : null;
        }
        public string GetHoverText() {
            if (!Valid) return "";
            string mode = (BuildMode ? "<color=orange>Build mode</color>" : CurrentFloorName) + (Locked ? " | locked" : "");
            return "Lift Platform\n" + mode + "\n" + DynamicPlatformsPlugin.EditorPrompt;
        }
        public string GetHoverName() => "Lift Platform";
        public float GetHoverOffset() => 0f;
        #endregion
    }
}
