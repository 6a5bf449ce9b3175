/*
 * Builds and keeps up a procedural control board on a lift control or call button piece. The board
 * is a wooden panel with trim, button faces with hit colliders, and floor, state and title labels,
 * all laid out from a LiftControlProfile saved in the ZDO string dp_ctl_profile, or from the older
 * dp_ctl_width and dp_ctl_height floats while that string is empty. Edits arrive over a resize
 * route and an appearance route: each static Authorize method checks a request and appends a lift
 * member count, a member signature and a lock flag. The owner-side handler reads these back,
 * re-checks them, draws the change tentatively and then saves it or rolls it back. Update polls
 * five times a second, rebuilding when the saved profile text differs from the one last applied
 * and otherwise refreshing lit buttons, label texts and Fits. Results go back to the requester
 * through the DP_ControlMsg RPC and surface locally through OnMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;

namespace DynamicPlatforms
{
    internal sealed class LiftControlPresentation : MonoBehaviour
    {
        /// <summary>
        /// Raised with this presentation and the message text when a DP_ControlMsg arrives from the
        /// current ZDO owner; see Message.
        /// </summary>
        internal static event Action<LiftControlPresentation, string> OnMessage;
        /// <summary>
        /// ZDO float keys for the legacy board scale, read through Width and Height while no
        /// encoded profile is saved.
        /// </summary>
        internal const string KWidth = "dp_ctl_width";
        internal const string KHeight = "dp_ctl_height";
        private ZNetView view;
        internal float Width => Value(KWidth);
        internal float Height => Value(KHeight);
        /// <summary>
        /// Defaults to 1 when the view has no ZDO or the key is missing; values
        /// MotionAuthority.Finite rejects become 1, and the rest are clamped to 0.25–3, so a stored
        /// 5 reads as 3 and 0.1 reads as 0.25.
        /// </summary>
        private float Value(string key)
        {
            float value = Valid ? view.GetZDO().GetFloat(key, 1f) : 1f;
            return !DynamicMotionShared.MotionAuthority.Finite(value) ? 1f : Mathf.Clamp(value, .25f, 3f);
        }
        private bool registered;
        /// <summary>
        /// Encoded profile text last drawn through Update or saved by StyleCommand; Update rebuilds
        /// whenever the saved profile encodes differently.
        /// </summary>
        private string applied;
        private float nextRefresh;
        /// <summary>
        /// Every node and mesh created under the surface is tracked here so ClearGeometry and
        /// RemoveArt can destroy them; faces holds one record per button position.
        /// </summary>
        private readonly List<GameObject> generated = new();
        private readonly List<Mesh> meshes = new();
        private readonly List<ButtonFace> faces = new();
        private Transform surface;
        private TMP_FontAsset referenceFont;
        private DynamicMotionShared.WorldControlText floorLabel, stateLabel, titleLabel;
        private string profileText;
        /// <summary>
        /// current is the profile used for colours and labels; renderedProfile is the one whose
        /// geometry was last built, compared in ApplyProfile to choose the recolour-only path.
        /// </summary>
        private LiftControlProfile current, renderedProfile;
        /// <summary>
        /// Recomputed by RefreshState; false when labels or buttons spill past the board margins or
        /// overlap each other. StyleCommand refuses to save a profile that leaves it false.
        /// </summary>
        internal bool Fits { get; private set; } = true;
        private static Material geometryMaterial;
        private Vector2 floorPosition, statePosition, titlePosition;
        private float labelWidth;
        private bool geometryReady;
        private int interactionLayer;
        private GameObject moveUp, moveDown;
        /// <summary>
        /// Floor index and floor count of the last RefreshState, or "cabin"; a change forces a full
        /// rebuild.
        /// </summary>
        private string layoutState;
        private bool Valid => view && view.IsValid() && view.GetZDO() != null;
        /// <summary>
        /// A LiftCallButton on the same object switches both route names to the call-button
        /// variants; TryRegister registers whichever names apply when it runs.
        /// </summary>
        private bool CallButton => GetComponent<LiftCallButton>();
        private string Route => CallButton ? "DP_CallSizeCmd" : "DP_ControlCmd";
        private string StyleRoute => (CallButton
            ? "DP_CallStyleCmd"
            : "DP_ControlStyleCmd");

        /// <summary>
        /// Packs an appearance request: command, local player id, the profile text now saved, the
        /// new encoded profile and both lift link keys. The saved values are expectations that
        /// AuthorizeStyle and StyleCommand compare with the ZDO, so a request built from stale
        /// settings is refused. Nothing is sent for an invalid view or profile.
        /// </summary>
        internal void SendProfile(LiftControlProfile p)
        {
            if (!Valid || p == null || !p.Valid) return;
            ZDO zdo = view.GetZDO();
            var body = new ZPackage();
            body.Write("appearance");
            body.Write(LiftPlatform.LocalPlayerId);
            body.Write(zdo.GetString("dp_ctl_profile", ""));
            body.Write(p.Encode());
            body.Write(zdo.GetString("dp_lift", ""));
            body.Write(zdo.GetString("dp_btn_lift", ""));
            DynamicMotionShared.MotionAuthority.Send(view, StyleRoute, body);
        }
        /// <summary>
        /// Reads the four strings from the body's current position and returns null to accept or a
        /// message to refuse. On acceptance it appends the member count, member signature and lock
        /// flag that StyleCommand reads after the original fields.
        /// </summary>
        internal static string AuthorizeStyle(ZDO piece, long player, string command, ZPackage body)
        {
            if (command != "appearance") return "Unknown appearance command.";
            string expectedProfile = body.ReadString();
            string encoded = body.ReadString();
            string expectedLift = body.ReadString();
            string expectedButton = body.ReadString();
            LiftControlProfile requested;
            if (!LiftControlProfile.TryParse(encoded, out requested)) return "Choose valid appearance settings.";
            // Display mode is allowed only when the piece's prefab hash matches the call button
            // prefab name.
            if (requested.Display && piece.GetPrefab() != "DP_LiftCallButton".GetStableHashCode())
                return "Display only is available on Call Button pieces.";
            // Rebuilds the expected packet with a zero player id, which writes as many bytes as
            // the real id, so the size comparison rejects any extra or missing data.
            var expected = new ZPackage();
            expected.Write(command); expected.Write(0L); expected.Write(expectedProfile);
            expected.Write(encoded); expected.Write(expectedLift); expected.Write(expectedButton);
            if (body.Size() != expected.Size() || expectedProfile != piece.GetString("dp_ctl_profile", "")
                || expectedLift != piece.GetString("dp_lift", "") || expectedButton != piece.GetString("dp_btn_lift", ""))
                return "The control changed. Reopen its settings.";
            if (!DynamicMotionShared.SavedMotionWorld.WardAllows(piece.GetPosition(), player))
                return "You need ward access to edit this control.";
            // An attached control takes its lock from the lift it belongs to; an unattached call
            // button falls back to the lift it is bound to through dp_btn_lift.
            string key = expectedLift.Length > 0 ? expectedLift : expectedButton;
            bool locked;
            if (!DynamicMotionShared.SavedMotionWorld.TryPreviousLink("DP_LiftPlatform", "dp_key", key,
                "dp_locked", "dp_removing", player, out locked)) return "The linked lift is unavailable or locked.";
            // When the lift is locked or no key links one, the request passes only for an
            // unattached control whose creator is the caller.
            if ((locked || key.Length == 0) && (expectedLift.Length > 0 || piece.GetLong(ZDOVars.s_creator, 0L) != player))
                return "Only the builder may edit this unlinked control.";
            LiftControlProfile oldProfile;
            // Without a parseable saved profile, the old geometry is rebuilt from the raw legacy
            // floats so a first appearance edit can still tell whether the size changes.
            LiftControlProfile old = LiftControlProfile.TryParse(expectedProfile, out oldProfile)
                ? oldProfile : LiftControlProfile.Legacy(piece.GetFloat(KWidth, 1f), piece.GetFloat(KHeight, 1f));
            bool geometry = !requested.GeometryEquals(old);
            int expectedCount = 0;
            string signature = "";
            // Only geometry changes on attached controls need the saved lift: its root must be in
            // build mode and its member ids must be found. Their count and signature become the
            // snapshot the owner later checks with CurrentGeometrySafe.
            if (geometry && expectedLift.Length > 0)
            {
                ZDO root = DynamicMotionShared.SavedMotionWorld.FindRoot("DP_LiftPlatform", "dp_key", expectedLift);
                ZDOID[] ids;
                if (root == null || !root.GetBool("dp_build", false) || !DynamicMotionShared.SavedMotionWorld.TryMemberIds("dp_lift", expectedLift, out ids))
                    return "Visit the stopped lift in build mode before changing control geometry.";
                expectedCount = ids.Length;
                signature = DynamicMotionShared.MotionAuthority.MemberSignature(ids);
            }
            // Moves the write position to the end so the appended fields follow the original
            // payload instead of overwriting it.
            body.SetPos(body.Size());
            body.Write(expectedCount); body.Write(signature); body.Write(locked);
            return null;
        }
        /// <summary>
        /// Owner-side handler for appearance requests. Non-owners and envelopes
        /// MotionAuthority.Read rejects are ignored silently; every later refusal is replied to the
        /// caller.
        /// </summary>
        private void StyleCommand(long sender, ZPackage envelope)
        {
            if (!Valid || !view.IsOwner() || !DynamicMotionShared.MotionAuthority.Read(sender, envelope, out long caller, out long player, out var body)) return;
            try
            {
                if (body.ReadString() != "appearance") return;
                // Skips the player id the sender wrote; the player used for checks comes from the
                // envelope.
                body.ReadLong();
                string expectedProfile = body.ReadString(), encoded = body.ReadString(), expectedLift = body.ReadString(), expectedButton = body.ReadString();
                int expectedCount = body.ReadInt();
                string expectedSignature = body.ReadString();
                bool locked = body.ReadBool();
                ZDO zdo = view.GetZDO();
                // Repeats the expectation checks against the live ZDO, since the piece can change
                // between authorisation and delivery.
                if (!LiftControlProfile.TryParse(encoded, out var requested) || expectedProfile != zdo.GetString("dp_ctl_profile", "")
                    || expectedLift != zdo.GetString("dp_lift", "") || expectedButton != zdo.GetString("dp_btn_lift", "")
                    || (requested.Display && !CallButton)) { Reply(caller, "The control changed. Reopen its settings."); return; }
                var attachment = GetComponent<LiftAttachment>();
                // A lift-attached control uses its attachment's lift; otherwise the call button's
                // or LiftControls' lift.
                LiftPlatform lift = attachment ? attachment.Lift : TargetLift;
                if (expectedLift.Length > 0)
                {
                    if (lift == null || lift.Key != expectedLift) { Reply(caller, "Visit the complete lift before editing its controls."); return; }
                }
                // With a lift, a dismantling lift or one the player cannot edit is refused.
                // Without one, the else branch groups as (not locked and a button key set) or
                // (caller is not the creator).
                if (lift ? lift.Dismantling || !lift.CanEdit(player) : !locked && expectedButton.Length > 0 || zdo.GetLong(ZDOVars.s_creator, 0L) != player)
                { Reply(caller, "The lift is unavailable or locked."); return; }
                if (!DynamicMotionShared.SavedMotionWorld.WardAllows(zdo.GetPosition(), player))
                { Reply(caller, "You need ward access to edit this control."); return; }
                // Profile returns a clone, so old stays intact for the redraw in the finally
                // block.
                LiftControlProfile old = Profile, next = requested.Clone();
                bool geometryChanged = !next.GeometryEquals(old);
                if (geometryChanged && expectedLift.Length > 0 && (lift == null || !lift.BuildMode || lift.Moving))
                { Reply(caller, "Stop the lift in build mode before resizing its controls."); return; }
                // The editor supplies a concrete profile; it must not risk the old one surviving a late
                // refresh after the route returns, or the visible board and saved profile can diverge.
                bool rendered = false;
                try
                {
                    ApplyProfile(next);
                    // Pushes the new colliders' transforms into physics before the fit and support
                    // checks read them.
                    Physics.SyncTransforms();
                    // Fits was just recomputed by the RefreshState call that ends ApplyProfile.
                    if (!Fits) { Reply(caller, "The layout does not fit. Enlarge the board or reduce text/button size."); return; }
                    if (geometryChanged && expectedLift.Length > 0 && (!lift.CurrentGeometrySafe(expectedCount, expectedSignature)))
                    { Reply(caller, "That size leaves the building limit or breaks support. Enlarge the lift or add support."); return; }
                    // The cache fields are updated with the ZDO so the next Update sees no
                    // difference between applied and the saved text and does not rebuild again.
                    zdo.Set("dp_ctl_profile", next.Encode()); profileText = next.Encode(); current = next.Clone(); applied = next.Encode(); rendered = true;
                    Reply(caller, "Display settings saved.");
                }
                finally
                {
                    // Any early return or exception leaves rendered false, so the previous board
                    // is drawn again.
                    if (!rendered)
                    {
                        ApplyProfile(old); Physics.SyncTransforms();
                    }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Control appearance rejected: " + e.GetBaseException().Message); Reply(caller, "Appearance change refused. Reopen the settings."); }
        }
        /// <summary>
        /// Builds the surface and draws the saved profile at once; registration can fail here while
        /// the ZDO is not ready, so Start and Update retry it.
        /// </summary>
        private void Awake()
        {
            view = GetComponent<ZNetView>();
            EnsureGeometry();
            TryRegister();
            ApplyProfile(Profile);
        }
        private void Start() => TryRegister();
        /// <summary>
        /// Registers the three RPC handlers once per component, and only once the view has a ZDO.
        /// </summary>
        private void TryRegister()
        {
            if (registered || !Valid) return;
            registered = true;
            view.Register<ZPackage>(Route, Command);
            view.Register<ZPackage>(StyleRoute, StyleCommand);
            view.Register<string>("DP_ControlMsg", Message);
        }
        /// <summary>
        /// Only messages sent by the current ZDO owner, the side running the handlers, reach
        /// OnMessage.
        /// </summary>
        private void Message(long sender, string text)
        {
            if (Valid && sender == view.GetZDO().GetOwner()) OnMessage?.Invoke(this, text);
        }
        private void Reply(long caller, string text) { if (Valid) view.InvokeRPC(caller, "DP_ControlMsg", text); }
        /// <summary>
        /// Throttled to one pass every 0.2 s of unscaled time, so it keeps running while the time
        /// scale is zero.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .2f;
            if (!view) view = GetComponent<ZNetView>();
            TryRegister();
            // Returning after a rebuild is enough, because ApplyProfile ends with RefreshState.
            LiftControlProfile profile = Profile;
            if (applied != profile.Encode())
            {
                ApplyProfile(profile); applied = profile.Encode(); return;
            }
            RefreshState();
        }
        /// <summary>
        /// Draws a legacy profile for the given scale without saving it; Command uses it for the
        /// tentative drawing and the rollback.
        /// </summary>
        internal void Apply(float width, float height) => ApplyProfile(LiftControlProfile.Legacy(width, height));
        private void OnDestroy() => ClearGeometry();
        /// <summary>
        /// Destroys the material shared by all instances and releases shared text resources; a
        /// later Finish creates a fresh material.
        /// </summary>
        internal static void Release()
        {
            if (geometryMaterial) UnityEngine.Object.Destroy(geometryMaterial);
            geometryMaterial = null;
            DynamicMotionShared.WorldControlText.Release();
        }
        /// <summary>
        /// Validates a legacy resize: two floats and the expected dp_lift key. It is refused once a
        /// profile is saved, since Display settings then own the size. Example: a width of 0.2 or
        /// 3.5 fails, 1.5 passes.
        /// </summary>
        internal static string Authorize(ZDO piece, long player, string command, ZPackage body)
        {
            if (command != "resize") return "Unknown control command.";
            if (piece.GetString("dp_ctl_profile", "").Length > 0) return "Use the Display settings to resize this control.";
            float width = DynamicMotionShared.MotionAuthority.ReadFloat(body), height = DynamicMotionShared.MotionAuthority.ReadFloat(body);
            string expectedLift = body.ReadString();
            if (width < .25f || width > 3f || height < .25f || height > 3f) return "Control size must be between 25% and 300%.";
            var expected = new ZPackage(); expected.Write(command); expected.Write(0L); expected.Write(width); expected.Write(height); expected.Write(expectedLift);
            // Same size trick as AuthorizeStyle: a zero long stands where the player id was, so
            // trailing or missing bytes fail.
            if (body.Size() != expected.Size() || expectedLift != piece.GetString("dp_lift", "")) return "The control attachment changed. Reopen its settings.";
            if (!DynamicMotionShared.SavedMotionWorld.WardAllows(piece.GetPosition(), player)) return "You need ward access to resize this control.";
            // An unattached control is judged by the lift bound through dp_btn_lift.
            string key = expectedLift.Length > 0 ? expectedLift : piece.GetString("dp_btn_lift", "");
            if (!DynamicMotionShared.SavedMotionWorld.TryPreviousLink("DP_LiftPlatform", "dp_key", key,
                "dp_locked", "dp_removing", player, out bool locked)) return "The linked lift is unavailable or locked.";
            if ((locked || key.Length == 0) && (expectedLift.Length > 0 || piece.GetLong(ZDOVars.s_creator, 0L) != player))
                return "Only the builder can resize this unlinked control.";
            int expectedCount = 0; string expectedSignature = "";
            // Every resize of an attached control needs the lift snapshot, whereas AuthorizeStyle
            // needs it only for geometry changes.
            if (expectedLift.Length > 0)
            {
                ZDO root = DynamicMotionShared.SavedMotionWorld.FindRoot("DP_LiftPlatform", "dp_key", expectedLift);
                ZDOID[] ids;
                if (root == null || !root.GetBool("dp_build", false) || !DynamicMotionShared.SavedMotionWorld.TryMemberIds("dp_lift", expectedLift, out ids))
                    return "Visit the complete lift in build mode before resizing its controls.";
                expectedCount = ids.Length; expectedSignature = DynamicMotionShared.MotionAuthority.MemberSignature(ids);
            }
            body.SetPos(body.Size());
            body.Write(expectedCount); body.Write(expectedSignature); body.Write(locked);
            return null;
        }
        /// <summary>
        /// Owner-side resize handler. Unlike StyleCommand, most refusals here return without a
        /// reply.
        /// </summary>
        private void Command(long sender, ZPackage envelope)
        {
            if (!Valid || !view.IsOwner() || !DynamicMotionShared.MotionAuthority.Read(sender, envelope, out long caller, out long player, out var body)) return;
            // Once a profile is saved, legacy resizing is refused even if it passed authorisation
            // earlier.
            if (view.GetZDO().GetString("dp_ctl_profile", "").Length > 0) { Reply(caller, "Use Display settings for this control."); return; }
            try
            {
                if (body.ReadString() != "resize") return;
                // Skips the sender's player id; the envelope supplies the player.
                body.ReadLong();
                float width = DynamicMotionShared.MotionAuthority.ReadFloat(body), height = DynamicMotionShared.MotionAuthority.ReadFloat(body);
                string expectedLift = body.ReadString();
                int expectedCount = body.ReadInt();
                string expectedSignature = body.ReadString();
                bool locked = body.ReadBool();
                // Rechecks the size range and the attachment key against the live ZDO.
                if (width < .25f || width > 3f || height < .25f || height > 3f || expectedLift != view.GetZDO().GetString("dp_lift", "")) return;
                var attachment = GetComponent<LiftAttachment>();
                LiftPlatform lift = attachment ? attachment.Lift : null;
                if (expectedLift.Length > 0)
                {
                    // An attached control needs its lift present, unlocked for this player,
                    // stopped, not dismantling and in build mode.
                    if (lift == null || lift.Key != expectedLift || !lift.CanEdit(player) || lift.Moving || lift.Dismantling || !lift.BuildMode)
                    { Reply(caller, "Visit the unlocked, stopped lift in build mode before resizing its controls."); return; }
                }
                else
                {
                    // For an unattached control, a call button's bound lift must be editable; with
                    // none, the grouping matches StyleCommand's else branch.
                    var button = GetComponent<LiftCallButton>(); var oldLift = button ? button.Lift : null;
                    if ((oldLift != null ? oldLift.Dismantling || !oldLift.CanEdit(player) : !locked && button && button.LiftKey.Length > 0
                        || view.GetZDO().GetLong(ZDOVars.s_creator, 0L) != player)) return;
                }
                // Resizing is refused when this object itself carries any collider other than a
                // BoxCollider; child colliders are not checked.
                if (GetComponents<Collider>().Any(c => !(c is BoxCollider))) return;
                // Width and Height return the clamped saved values, which the rollback redraws.
                float oldWidth = Width, oldHeight = Height; bool rendered = false;
                try
                {
                    Apply(width, height); Physics.SyncTransforms();
                    // The new control size must keep the lift within limits and supported, judged
                    // against the member snapshot from Authorize.
                    if (lift && !lift.CurrentGeometrySafe(expectedCount, expectedSignature)) { Reply(caller, "That control size leaves the building limit or breaks support. Enlarge the lift or add support first."); return; }
                    view.GetZDO().Set(KWidth, width); view.GetZDO().Set(KHeight, height); rendered = true;
                    Reply(caller, "Control size saved.");
                }
                finally
                {
                    if (!rendered) { Apply(oldWidth, oldHeight); Physics.SyncTransforms(); }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Control resize rejected: " + e.GetBaseException().Message); }
        }
        /// <summary>
        /// Reparses only when the saved text differs from the cached text, or when it is empty so
        /// the legacy floats are read again each time. Unparseable text falls back to Legacy(Width,
        /// Height) for a valid view, else to a default profile. A clone is returned so callers
        /// cannot alter the cache.
        /// </summary>
        internal LiftControlProfile Profile
        {
            get
            {
                string encoded = Valid ? view.GetZDO().GetString("dp_ctl_profile", "") : "";
                if (current == null || encoded != profileText || encoded.Length == 0)
                {
                    profileText = encoded;
                    current = LiftControlProfile.TryParse(encoded, out var parsed) ? parsed
                        : (Valid ? LiftControlProfile.Legacy(Width, Height) : new LiftControlProfile());
                }
                return current.Clone();
            }
        }
        internal bool DisplayOnly => Profile.Display;
        /// <summary>
        /// A call button's lift wins over a LiftControls lift; null when neither component is
        /// present.
        /// </summary>
        private LiftPlatform TargetLift
        {
            get
            {
                var button = GetComponent<LiftCallButton>();
                var control = GetComponent<LiftControls>();
                return !button ? control ? control.Lift : null : button.Lift;
            }
        }
        /// <summary>
        /// Runs once per component. Creates the DP_ControlSurface parent for all generated art and
        /// hides the prefab's own sign text, faces and wide central panels so only the generated
        /// board shows.
        /// </summary>
        private void EnsureGeometry()
        {
            if (geometryReady) return;
            geometryReady = true;
            var visuals = transform.Find("DP_ControlVisuals");
            if (visuals) visuals.localScale = Vector3.one;
            var legacy = transform.Find("DP_ControlSurface");
            if (legacy)
            {
                // Destroy takes effect at the end of the frame, so the old surface is deactivated
                // first to stop it rendering or colliding meanwhile.
                legacy.gameObject.SetActive(false);
                Destroy(legacy.gameObject);
            }
            var sourceText = DynamicMotionShared.ControlSignBinding.Text(gameObject);
            if (sourceText) referenceFont = sourceText.font;
            var sourceCollider = DynamicMotionShared.ControlSignBinding.Solid(gameObject, legacy);
            // Generated nodes take the sign collider's layer so interaction rays keep hitting
            // them; the "piece" layer is the fallback, and the object's own layer when that name
            // is unknown.
            interactionLayer = sourceCollider ? sourceCollider.gameObject.layer : LayerMask.NameToLayer("piece");
            if (interactionLayer < 0) interactionLayer = gameObject.layer;

            var root = new GameObject("DP_ControlSurface");
            root.layer = interactionLayer;
            surface = root.transform;
            surface.SetParent(transform, false);
            // The board takes the pose of the prefab text; without text it sits 0.07 along local
            // z, turned 180° about Y.
            if (sourceText)
            {
                surface.position = sourceText.transform.position;
                surface.rotation = sourceText.transform.rotation;
            }
            else
            {
                surface.localPosition = new Vector3(0f, 0f, .07f);
                surface.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
            // Canvases outside the new surface are switched off, including inactive ones found
            // through the true argument.
            foreach (var canvas in GetComponentsInChildren<Canvas>(true))
                if (!canvas.transform.IsChildOf(surface)) canvas.gameObject.SetActive(false);

            foreach (var sourceRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (sourceRenderer.transform.IsChildOf(surface)) continue;
                // Text renderers and any DP_ControlFace renderer are disabled outright.
                if (sourceRenderer.GetComponent<TMP_Text>() || sourceRenderer.name == "DP_ControlFace")
                {
                    sourceRenderer.enabled = false;
                    continue;
                }
                // Hides wide centred panels: in surface space wider than 1.2 times their height,
                // vertical centre within 0.6 of the height plus 0.1, horizontal centre within 0.3.
                // Example: a 1.0 × 0.5 panel centred at (0.1, 0.2) gives 1.0 > 0.6, 0.2 < 0.4 and
                // 0.1 < 0.3, so it is hidden.
                Bounds local = PlaneBounds(sourceRenderer.bounds);
                if (local.size.x > 1.2f * local.size.y && Mathf.Abs(local.center.y) < .6f * local.size.y + .1f && Mathf.Abs(local.center.x) < .3f)
                    sourceRenderer.enabled = false;
            }
            // The same test disables matching solid colliders; triggers and already disabled
            // colliders are left alone.
            foreach (var collider in GetComponentsInChildren<Collider>(true))
            {
                if (!collider.enabled || collider.isTrigger) continue;
                Bounds local = PlaneBounds(collider.bounds);
                if (local.size.x > 1.2f * local.size.y && Mathf.Abs(local.center.y) < .6f * local.size.y + .1f && Mathf.Abs(local.center.x) < .3f)
                    collider.enabled = false;
            }
        }
        /// <summary>
        /// Converts a world-space box into an axis-aligned box in surface space by transforming all
        /// eight corners; bits 0, 1 and 2 of i choose min or max on x, y and z.
        /// </summary>
        private Bounds PlaneBounds(Bounds bounds)
        {
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
                Transform((i & 1) == 0 ? bounds.min.x : bounds.max.x, (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
            return new Bounds((min + max) * .5f, max - min);
            void Transform(float x, float y, float z)
            {
                Vector3 p = surface.InverseTransformPoint(new Vector3(x, y, z));
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
        }
        /// <summary>
        /// Nodes are deactivated before the deferred Destroy so they vanish and stop colliding at
        /// once; all references to generated art are then dropped.
        /// </summary>
        private void ClearGeometry()
        {
            foreach (var node in generated)
                if (node)
                {
                    node.SetActive(false); Destroy(node);
                }
            foreach (var mesh in meshes) if (mesh) Destroy(mesh);
            generated.Clear(); meshes.Clear(); faces.Clear(); titleLabel = null; floorLabel = stateLabel = null; moveUp = moveDown = null;
        }
        /// <summary>
        /// Creates a child of the surface on the interaction layer and tracks it for cleanup.
        /// </summary>
        private GameObject Node(string name, Vector3 position)
        {
            var node = new GameObject(name);
            node.layer = interactionLayer;
            node.transform.SetParent(surface, false);
            node.transform.localPosition = position;
            generated.Add(node);
            return node;
        }
        /// <summary>
        /// When a board exists and p's geometry equals the last built one, only button faces and
        /// travel arrows are redrawn; otherwise, or with force, everything under the surface is
        /// rebuilt. Both paths end in RefreshState, which recomputes Fits.
        /// </summary>
        internal void ApplyProfile(LiftControlProfile p, bool force = false)
        {
            if (!force && surface && generated.Count > 0 && p.GeometryEquals(renderedProfile))
            {
                // Only the small retained face meshes are recoloured; the board art,
                // labels and colliders are deliberately not regenerated just to change one control.
                current = p.Clone(); renderedProfile = p.Clone();
                foreach (var face in faces)
                {
                    // DrawFace reads colours and mode from current, which was set just above.
                    RemoveArt(face.Normal); RemoveArt(face.Active); DrawFace(face, p.ButtonSize);
                }
                if (moveUp)
                {
                    // Both arrows share one position, so moveUp's is reused for the replacements.
                    var point = moveUp.transform.localPosition; RemoveArt(moveUp); RemoveArt(moveDown);
                    moveUp = MovementArrow(1, new Vector2(point.x, point.y)); moveDown = MovementArrow(-1, new Vector2(point.x, point.y));
                }
                RefreshState(); return;
            }
            EnsureGeometry(); ClearGeometry(); current = p.Clone();
            // The board collider sits 0.025 behind the surface plane and is 0.05 deep; the art
            // uses growing negative z offsets so its layers stack in a fixed order.
            var board = Node("Board", new Vector3(0, 0, .025f));
            var bc = board.AddComponent<BoxCollider>();
            bc.size = new Vector3(p.Width, p.Height, .05f);
            // On a headless instance no meshes or labels are made, but colliders and face records
            // are still built.
            if (!GUIManager.IsHeadless())
            {
                var m = new FaceMesh();
                m.Rect(0, 0, p.Width, p.Height, new Color(.24f, .15f, .09f));
                // Eighteen grain lines span 92% of the height; their widths cycle through 75%, 83%
                // and 91% of the board width as i mod 3 goes 0, 1, 2.
                for (int i = 0; i < 18; i++)
                    m.Rect(0, ((i / 17f) - .5f) * p.Height * .92f, p.Width * (.75f + i % 3 * .08f), .003f, new Color(.28f, .18f, .105f));
                Finish(board, m);
                var trim = Node("BronzeTrim", new Vector3(0, 0, -.002f));
                m = new FaceMesh();
                // Rails are 0.044 thick and centred 0.022 in from each edge, so each lies flush
                // with the border.
                Color bronze = new(.52f, .37f, .19f); float rail = .022f;
                m.Rect(0, p.Height / 2 - rail, p.Width, rail * 2, bronze);
                m.Rect(0, -p.Height / 2 + rail, p.Width, rail * 2, bronze);
                m.Rect(-p.Width / 2 + rail, 0, rail * 2, p.Height, bronze);
                m.Rect(p.Width / 2 - rail, 0, rail * 2, p.Height, bronze);
                Finish(trim, m);
                var details = Node("InsetAndFixings", new Vector3(0, 0, -.005f));
                m = new FaceMesh(); float inset = .046f;
                Color dark = new(.1f, .07f, .045f), light = new(.69f, .53f, .32f);
                m.Rect(0, p.Height / 2 - inset, p.Width - inset * 2, .008f, dark);
                m.Rect(0, -p.Height / 2 + inset, p.Width - inset * 2, .008f, light);
                m.Rect(-p.Width / 2 + inset, 0, .008f, p.Height - inset * 2, dark);
                m.Rect(p.Width / 2 - inset, 0, .008f, p.Height - inset * 2, light);
                for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2)
                    {
                        float fx = sx * (p.Width / 2 - .02f), fy = sy * (p.Height / 2 - .02f);
                        m.Disc(fx, fy, .009f, dark); m.Disc(fx - .002f, fy + .002f, .006f, light);
                    }
                Finish(details, m);
            }
            // Defaults for the label slots, overridden per layout below; labelWidth leaves 0.065
            // on each side.
            float buttonSize = p.ButtonSize, sideInset = .065f;
            labelWidth = p.Width - sideInset * 2;
            floorPosition = new Vector2(0, p.Height / 2 - .17f);
            statePosition = new Vector2(0, -p.Height / 2 + .105f);
            titlePosition = new Vector2(0, p.Height / 2 - .09f);

            var target = TargetLift; var callButton = GetComponent<LiftCallButton>();
            // fixedFloor is the call button's own floor in the target's floor list, -1 unless both
            // exist.
            int fixedFloor = callButton && target ? callButton.FloorIndex(target.Floors) : -1; int count = target ? target.Floors.Count : 0;
            // Up and down buttons exist only on a call button with an empty cabin key; other
            // controls get a single two-arrow face.
            bool cabinButtonAvailable = callButton && callButton.CabinKey.Length == 0;
            bool allowUp = cabinButtonAvailable && LiftControlState.Up(fixedFloor, count);
            bool allowDown = cabinButtonAvailable && LiftControlState.Down(fixedFloor, count);
            // Display mode centres the floor label between two non-interactive faces at the left
            // and right edges.
            if (p.Display)
            {
                floorPosition = Vector2.zero;
                labelWidth = p.Width - 2 * (buttonSize + .09f);
                AddFace(-1, new Vector2(-p.Width / 2 + sideInset + buttonSize / 2, 0), buttonSize, false);
                AddFace(1, new Vector2(p.Width / 2 - sideInset - buttonSize / 2, 0), buttonSize, false);
            }
            else if (p.Layout == LiftControlLayout.Basic)
            {
                // Buttons stack under the floor readout. Example with height 1 and button size
                // 0.2: floor y is 0.33, the first button sits at 0.33 - 0.14 - 0.1 = 0.09 and the
                // down button at 0.09 - 0.27 = -0.18 when both show.
                float y = floorPosition.y - .14f - buttonSize / 2;
                if (allowUp) AddFace(1, new Vector2(0, y), buttonSize, true);
                if (allowDown) AddFace(-1, new Vector2(0, allowUp ? y - buttonSize - .07f : y), buttonSize, true);
                // The direction-0 face serves controls without per-direction buttons and call
                // buttons where LiftControlState allows neither direction.
                if (!cabinButtonAvailable || (!allowUp && !allowDown)) AddFace(0, new Vector2(0, y), buttonSize, true);
            }
            else if (p.Layout == LiftControlLayout.SideBySide)
            {
                // Buttons form a right-hand column, split 0.05 apart when both show; the labels
                // shift left by half a button plus inset.
                float x = p.Width / 2 - sideInset - buttonSize / 2;
                labelWidth = p.Width - buttonSize - sideInset * 3;
                floorPosition = new Vector2(-(buttonSize + sideInset) / 2, .06f);
                statePosition = new Vector2(floorPosition.x, -.15f);
                titlePosition = new Vector2(floorPosition.x, .22f);
                if (allowUp) AddFace(1, new Vector2(x, allowDown ? (buttonSize + .05f) / 2 : 0), buttonSize, true);
                if (allowDown) AddFace(-1, new Vector2(x, allowUp ? -(buttonSize + .05f) / 2 : 0), buttonSize, true);
                if (!cabinButtonAvailable || (!allowUp && !allowDown)) AddFace(0, new Vector2(x, 0), buttonSize, true);
            }
            else
            {
                // Classic stacks up over down at y -0.085 with lower labels; any other layout sets
                // them side by side at y -0.03, 0.055 apart.
                bool classic = p.Layout == LiftControlLayout.Classic;
                if (classic) { floorPosition.y = p.Height / 2 - .27f; statePosition.y = floorPosition.y - .17f; }
                float y = classic ? -.085f : -.03f;
                if (allowUp) AddFace(1, new Vector2(!classic && allowDown ? -(buttonSize + .055f) / 2 : 0, y), buttonSize, true);
                if (allowDown) AddFace(-1, new Vector2(classic ? 0 : allowUp ? (buttonSize + .055f) / 2 : 0, classic && allowUp ? y - buttonSize - .055f : y), buttonSize, true);
                if (!cabinButtonAvailable || (!allowUp && !allowDown)) AddFace(0, new Vector2(0, y), buttonSize, true);
            }
            if (!GUIManager.IsHeadless())
            {
                // In Basic, travel arrows sit at the right end of the readout, which shrinks by
                // 0.11 and shifts left to make room.
                if (!p.Display && p.Layout == LiftControlLayout.Basic)
                {
                    float centre = labelWidth / 2 - .045f;
                    moveUp = MovementArrow(1, new Vector2(centre, floorPosition.y));
                    moveDown = MovementArrow(-1, new Vector2(centre, floorPosition.y));
                    labelWidth -= .11f;
                    floorPosition.x = -.055f;
                }
                floorLabel = Label("Floor", floorPosition);
                stateLabel = Label("State", statePosition);
                titleLabel = Label("LiftName", titlePosition);
                // A dark readout field backs the floor label, at least 0.1 wide and 1.6 times the
                // text size tall.
                if (p.Layout == LiftControlLayout.Basic || p.Display)
                {
                    var field = Node("Readout", new Vector3(floorPosition.x, floorPosition.y, -.015f));
                    RectMesh(field, Mathf.Max(.1f, labelWidth), p.TextSize * 1.6f, new Color(.065f, .08f, .065f), 0);
                }
            }
            renderedProfile = p.Clone(); RefreshState();
        }

        /// <summary>
        /// Decorative arrow in the active colour, shown by RefreshState only while the lift travels
        /// that way.
        /// </summary>
        private GameObject MovementArrow(int direction, Vector2 point)
        {
            var node = Node("TravelArrow", new Vector3(point.x, point.y, -.055f));
            node.AddComponent<DynamicMotionShared.ControlDecoration>();
            var m = new FaceMesh(); m.Arrow(direction, .035f, Colour(current.ActiveColour));
            Finish(node, m); return node;
        }
        /// <summary>
        /// Removes one node and its mesh from tracking as well as destroying them, so later cleanup
        /// does not touch them twice.
        /// </summary>
        private void RemoveArt(GameObject node)
        {
            if (!node) return;
            var filter = node.GetComponent<MeshFilter>();
            if (filter && filter.sharedMesh) { meshes.Remove(filter.sharedMesh); Destroy(filter.sharedMesh); }
            generated.Remove(node); node.SetActive(false); Destroy(node);
        }
        private DynamicMotionShared.WorldControlText Label(string name, Vector2 point)
        {
            var l = Node(name, new Vector3(point.x, point.y, -.055f)).AddComponent<DynamicMotionShared.WorldControlText>();
            l.Initialize(referenceFont);
            return l;
        }
        /// <summary>
        /// Interactive faces get a hit box 0.045 larger than the face and 0.06 deep, carrying
        /// LiftControlHit with the direction. Display faces have no Hit, so AimedDirection never
        /// selects them.
        /// </summary>
        private void AddFace(int direction, Vector2 point, float diameter, bool interactive)
        {
            faces.Add(new ButtonFace { Direction = direction, Position = point });
            if (interactive)
            {
                var target = Node("ButtonTarget", new Vector3(point.x, point.y, -.02f));
                var collider = target.AddComponent<BoxCollider>();
                ButtonFace record = faces[faces.Count - 1];
                record.Hit = collider;
                collider.size = new Vector3(diameter + .045f, diameter + .045f, .06f);
                var hit = target.AddComponent<LiftControlHit>();
                hit.Owner = this; hit.Direction = direction;
            }
            DrawFace(faces[faces.Count - 1], diameter);
        }
        /// <summary>
        /// Builds a normal and an active variant at the same spot; RefreshState shows exactly one
        /// of them.
        /// </summary>
        private void DrawFace(ButtonFace face, float diameter)
        {
            if (GUIManager.IsHeadless()) return;
            Vector2 point = face.Position; int direction = face.Direction;
            for (int state = 0; state < 2; state++)
            {
                var node = Node(state == 0 ? "NormalButton" : "ActiveButton", new Vector3(point.x, point.y, -.052f));
                node.AddComponent<DynamicMotionShared.ControlDecoration>();
                Color col = state == 0 ? new Color(.58f, .43f, .23f) : Colour(current.ActiveColour);
                var m = new FaceMesh();
                if (current.Display)
                {
                    // Display controls are not gameplay buttons. Use a rectangular shutter-like
                    // face; retain the unchanged circular bevel for real call buttons.
                    m.Rect(0, 0, diameter, diameter, col);
                    m.Rect(0, 0, diameter * .88f, diameter * .88f, new Color(.12f, .1f, .075f));
                }
                else
                {
                    m.Disc(0, 0, diameter * .52f, new Color(.07f, .055f, .04f));
                    m.Bevel(diameter * .5f, diameter * .39f, col);
                    m.Disc(0, 0, diameter * .39f, new Color(.12f, .1f, .075f));
                }
                // The direction-0 face draws an up arrow to the left and a down arrow to the
                // right.
                if (direction != 0) m.Arrow(direction, diameter * .23f, Colour(current.TextColour));
                else { m.Arrow(1, diameter * .16f, Colour(current.TextColour), -diameter * .16f); m.Arrow(-1, diameter * .16f, Colour(current.TextColour), diameter * .16f); }
                // Four halo rings at 0.525 to 0.6 of the diameter fade from alpha 0.135 to 0.06,
                // each scaled by HaloStrength.
                if (state == 1 && current.Halo && !current.Display)
                    for (int ring = 1; ring <= 4; ring++) m.Ring(diameter * (.5f + ring * .025f), diameter * .025f,
                            new Color(col.r, col.g, col.b, (.16f - ring * .025f) * current.HaloStrength));
                Finish(node, m);
                if (state == 0) face.Normal = node; else face.Active = node;
            }
        }
        /// <summary>
        /// Updates lit faces, arrows, label texts and Fits from the target lift's live state, using
        /// the current profile.
        /// </summary>
        internal void RefreshState()
        {
            if (current == null || !surface) return;
            LiftControlProfile p = current;
            var target = TargetLift; var callButton = GetComponent<LiftCallButton>();
            List<LiftFloor> floors = target ? target.Floors : null;
            int index = callButton && floors != null ? callButton.FloorIndex(floors) : -1;
            // Recreate the fixed button layout when the button's own floor data changes,
            // rather than retaining the signals from an older list.
            string signature = callButton && callButton.CabinKey.Length == 0 ? index + "|" + (floors?.Count ?? 0) : "cabin";
            // The first call only records the signature; a later change forces a full rebuild,
            // which re-enters here with the new signature already stored.
            if (layoutState != null && layoutState != signature)
            {
                layoutState = signature; ApplyProfile(p, true); return;
            }
            layoutState = signature;
            // A call button counts as bound only when its floor is found in the lift's list.
            bool bound = target && (!callButton || index >= 0);
            bool moving = bound && target.Moving;
            bool unavailableBuild = !bound || target.BuildMode || target.Dismantling;
            int travel = target ? LiftControlState.Travel(moving, target.CurrentOffset, target.TargetOffset) : 0;
            if (moveUp) moveUp.SetActive(travel > 0 && !unavailableBuild);
            if (moveDown) moveDown.SetActive(travel < 0 && !unavailableBuild);
            // myRequest is true when LiftControlState accepts this button's floor as the lift's
            // request.
            bool myRequest = callButton && index >= 0 && LiftControlState.Accepted(moving, target.BuildMode, target.Dismantling,
                target.AcceptedFloorId, floors[index].Id, target.TargetOffset, floors[index].Height);
            foreach (var face in faces)
            {
                // Display faces light for the current travel direction; call buttons light for
                // their own accepted request; other controls light while the lift moves.
                bool active = p.Display ? travel != 0 && travel == face.Direction
                    : !unavailableBuild && (callButton ? myRequest && (face.Direction == 0 || face.Direction == target.AcceptedDirection || target.AcceptedDirection == 0) : moving);
                if (face.Normal) face.Normal.SetActive(!active);
                if (face.Active) face.Active.SetActive(active);
            }
            string nearest = "—";
            // A floor name is shown only when stopped within 0.05 of a floor height; otherwise the
            // dash stays.
            if (target && !moving)
            {
                int nearestIndex = LiftFloors.Nearest(floors, target.CurrentOffset);
                if (Mathf.Abs(floors[nearestIndex].Height - target.CurrentOffset) < .05f)
                    nearest = floors[nearestIndex].Name;
            }
            // Basic, Display and non-call controls show the nearest floor; other call buttons show
            // their own floor.
            string floor = p.Display || p.Layout == LiftControlLayout.Basic || !callButton ? nearest  : index >= 0 ? floors[index].Name : "Unlinked";
            if (!bound) floor = "Unlinked";
            // A profile alias replaces the floor name only while bound and stopped.
            if (p.Alias.Length > 0 && !moving && bound) floor = p.Alias;
            // Moving upward to a floor named Top reads "Up · To Top".
            string state = !target ? "Unlinked" : target.Dismantling ? "Dismantling" : target.BuildMode ? "Building" : moving ? (travel > 0 ? "Up" : "Down") + " · To " + target.TargetFloorName : "Ready";
            Color colour = Colour(p.TextColour);
            SetLabel(floorLabel, floor, p.TextSize, colour, true);
            SetLabel(stateLabel, state, p.TextSize * .6f, colour, !p.Display && p.Layout != LiftControlLayout.Basic && p.ShowStatus);
            SetLabel(titleLabel, p.Title, p.TextSize * .55f, colour, !p.Display && p.Layout != LiftControlLayout.Basic && p.ShowName);
            // Fit needs a usable label width, buttons at least 0.04 inside the edges and the floor
            // label within its width and height limits.
            Fits = labelWidth > .02f;
            foreach (var face in faces)
                if (Mathf.Abs(face.Position.x) + p.ButtonSize / 2 > p.Width / 2 - .04f || Mathf.Abs(face.Position.y) + p.ButtonSize / 2 > p.Height / 2 - .04f) Fits = false;
            if (floorLabel && (floorLabel.ActualWidth > labelWidth + .01f || floorLabel.ActualHeight > (p.Display ? p.Height - .08f : p.TextSize * 2.5f))) Fits = false;
            // Active labels must lie 0.045 inside the board and keep clear of the button squares
            // and each other.
            var labels = new[] { floorLabel, stateLabel, titleLabel }.Where(l => l && l.gameObject.activeSelf).ToArray();
            for (int i = 0; i < labels.Length; i++)
            {
                Bounds box = labels[i].LocalBounds; box.center += labels[i].transform.localPosition;
                if (box.min.x < -p.Width / 2 + .045f || box.max.x > p.Width / 2 - .045f || box.min.y < -p.Height / 2 + .045f || box.max.y > p.Height / 2 - .045f) Fits = false;
                foreach (var face in faces)
                {
                    Bounds hit = new(new Vector3(face.Position.x, face.Position.y, 0), new Vector3(p.ButtonSize, p.ButtonSize, 0));
                    if (Overlaps(box, hit)) Fits = false;
                }
                for (int j = i + 1; j < labels.Length; j++)
                {
                    Bounds other = labels[j].LocalBounds; other.center += labels[j].transform.localPosition;
                    if (Overlaps(box, other)) Fits = false;
                }
            }
        }
        /// <summary>
        /// Boxes count as overlapping when within 0.012 on both axes, so labels 0.01 apart still
        /// fail.
        /// </summary>
        private static bool Overlaps(Bounds a, Bounds b) =>
            a.min.x < b.max.x + .012f && a.max.x > b.min.x - .012f && a.min.y < b.max.y + .012f && a.max.y > b.min.y - .012f;
        /// <summary>
        /// Hidden labels skip Set, leaving their last text until shown again.
        /// </summary>
        private void SetLabel(DynamicMotionShared.WorldControlText label, string text, float height, Color colour, bool show)
        {
            if (!label) return;
            label.gameObject.SetActive(show);
            if (show) label.Set(text, height, labelWidth, current.Font, current.Alignment, colour, current.Readable, current.Halo, current.Outline, current.HaloStrength);
        }
        /// <summary>
        /// Casts the screen-centre ray onto the surface plane and returns the direction of the
        /// nearest enabled hit face, however far away; 0 when there is no camera, no hit or no
        /// face.
        /// </summary>
        internal int AimedDirection()
        {
            Camera camera = Camera.main; if (!camera || !surface) return 0;
            Ray ray = camera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0));
            Plane plane = new(surface.forward, surface.position);
            if (!plane.Raycast(ray, out float distance)) return 0;
            Vector3 point = surface.InverseTransformPoint(ray.GetPoint(distance));
            var nearest = faces.Where(f => f.Hit && f.Hit.enabled).OrderBy(f => (f.Position - new Vector2(point.x, point.y)).sqrMagnitude).FirstOrDefault();
            return nearest != null ? nearest.Direction : 0;
        }
        /// <summary>
        /// Display boards get their own text; call buttons describe the aimed direction; other
        /// controls use LiftControls hover text.
        /// </summary>
        internal string Hover(int direction)
        {
            var callButton = GetComponent<LiftCallButton>();
            if (DisplayOnly) return "Lift Display\n" + (TargetLift ? TargetLift.CurrentFloorName : "Unlinked") + "\n" + DynamicPlatformsPlugin.EditorPromptText("Display settings");
            return !callButton ? GetComponent<LiftControls>()?.GetHoverText() ?? "" : callButton.HoverDirection(direction);
        }
        /// <summary>
        /// Display boards ignore use; otherwise the call button or LiftControls handles it.
        /// </summary>
        internal bool Use(Humanoid user, int direction)
        {
            if (DisplayOnly) return false;
            var callButton = GetComponent<LiftCallButton>(); if (callButton) return callButton.UseDirection(user, direction);
            var control = GetComponent<LiftControls>(); return control && control.Interact(user, false, false);
        }
        /// <summary>
        /// Saves a default profile on a fresh placement when this instance owns the ZDO and no
        /// profile exists; clearing profileText makes Profile reparse.
        /// </summary>
        internal void InitializePlaced()
        {
            if (!Valid || !view.IsOwner() || view.GetZDO().GetString("dp_ctl_profile", "").Length > 0) return;
            var profile = new LiftControlProfile();
            view.GetZDO().Set("dp_ctl_profile", profile.Encode()); profileText = null; ApplyProfile(profile);
        }
        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque colour, for example 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        private static Color Colour(uint rgb) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1);
        private void RectMesh(GameObject node, float width, float height, Color colour, float z)
        {
            var m = new FaceMesh();
            m.Rect(0, 0, width, height, colour);
            Finish(node, m);
        }
        /// <summary>
        /// Per-button record: its direction, surface position, both drawn variants and the hit
        /// collider, which stays null for display faces.
        /// </summary>
        private class ButtonFace
        {
            internal int Direction;
            internal GameObject Normal, Active;
            internal BoxCollider Hit;
            internal Vector2 Position;
        }
        /// <summary>
        /// Collects vertex-coloured triangles for one flat mesh; z is only the tiny per-vertex
        /// offset, so shapes drawn later sit slightly in front.
        /// </summary>
        private class FaceMesh
        {
            internal readonly List<Vector3> Vertices = new List<Vector3>();
            internal readonly List<Color> Colours = new List<Color>();
            internal readonly List<int> Triangles = new List<int>();
            private int Add(float x, float y, Color c)
            {
                int i = Vertices.Count;
                // Sprites/Default expects its sRGB colour to be linearised only on a Linear screen.
                // A circular fan would also stack coplanar rings; nudge each successive vertex only
                // enough to make the depth order unambiguous without visibly separating the matte.
                Vertices.Add(new Vector3(x, y, -i * 1e-6f));
                Colours.Add(QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c);
                return i;
            }
            /// <summary>
            /// Quad from four corners, split into two triangles.
            /// </summary>
            internal void Rect(float x, float y, float w, float h, Color c)
            {
                int a = Add(x - w / 2, y - h / 2, c);
                Add(x + w / 2, y - h / 2, c);
                Add(x + w / 2, y + h / 2, c);
                Add(x - w / 2, y + h / 2, c);
                Triangles.AddRange(new[] { a, a + 1, a + 2, a, a + 2, a + 3 });
            }
            /// <summary>
            /// Fan of 32 segments around a centre vertex: 33 vertices and 32 triangles.
            /// </summary>
            internal void Disc(float x, float y, float r, Color c)
            {
                const int n = 32;
                int center = Add(x, y, c);
                for (int i = 0; i < n; i++)
                {
                    float t = i * Mathf.PI * 2 / n;
                    Add(x + Mathf.Cos(t) * r, y + Mathf.Sin(t) * r, c);
                }
                for (int i = 0; i < n; i++)
                { Triangles.AddRange(new[] { center, center + 1 + i, center + 1 + (i + 1) % n }); }
            }
            /// <summary>
            /// Strip of 32 quads between the outer radius and the radius minus thickness, centred
            /// on the origin.
            /// </summary>
            internal void Ring(float r, float thickness, Color c)
            {
                const int n = 32;
                int start = Vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    float t = i * Mathf.PI * 2 / n;
                    Add(Mathf.Cos(t) * r, Mathf.Sin(t) * r, c);
                    Add(Mathf.Cos(t) * (r - thickness), Mathf.Sin(t) * (r - thickness), c);
                }
                for (int i = 0; i < n; i++)
                {
                    int a = start + 2 * i, b = start + 2 * ((i + 1) % n);
                    Triangles.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1 });
                }
            }
            /// <summary>
            /// Ring shaded by sin t: the outer edge runs from 1.10 times the colour at the top to
            /// 0.54 at the bottom, capped at 1, and the inner edge takes 65% of that.
            /// </summary>
            internal void Bevel(float outer, float inner, Color c)
            {
                const int n = 32;
                int start = Vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    float t = i * Mathf.PI * 2 / n;
                    float light = .82f + .28f * Mathf.Sin(t);
                    Color ring = new Color(Mathf.Min(1, c.r * light), Mathf.Min(1, c.g * light), Mathf.Min(1, c.b * light), c.a);
                    Add(Mathf.Cos(t) * outer, Mathf.Sin(t) * outer, ring);
                    Add(Mathf.Cos(t) * inner, Mathf.Sin(t) * inner, new Color(ring.r * .65f, ring.g * .65f, ring.b * .65f, c.a));
                }
                for (int i = 0; i < n; i++)
                {
                    int a = start + 2 * i, b = start + 2 * ((i + 1) % n);
                    Triangles.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1 });
                }
            }
            /// <summary>
            /// Triangle head from -0.15 to 0.85 of size along the direction, 2 × size wide at its
            /// base; the stem spans -0.15 to -0.85, 0.6 × size wide, so it meets the head.
            /// </summary>
            internal void Arrow(int direction, float size, Color c, float x = 0)
            {
                float tip = -direction * size * .15f;
                int a = Add(x - size, tip, c), b = Add(x + size, tip, c), d = Add(x, direction * size * .85f, c);
                Triangles.AddRange(new[] { a, b, d });
                Rect(x, -direction * size * .5f, size * .6f, size * .7f, c);
            }
        }
        /// <summary>
        /// Creates the shared material on first use; if Sprites/Default is missing the node gets no
        /// mesh or renderer. Each mesh is tracked for destruction, and the sorting order comes from
        /// the node name.
        /// </summary>
        private void Finish(GameObject node, FaceMesh data)
        {
            if (!geometryMaterial)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (!shader) return;
                geometryMaterial = new Material(shader) { name = "DP_ControlGeometry", renderQueue = 2990 };
            }
            Mesh mesh = new Mesh { name = "DP_ControlSurface" };
            mesh.SetVertices(data.Vertices); mesh.SetColors(data.Colours); mesh.SetTriangles(data.Triangles, 0);
            mesh.RecalculateBounds(); meshes.Add(mesh);
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = node.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = geometryMaterial; renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false; renderer.sortingOrder = DynamicMotionShared.ControlFaceOrder.For(node.name);
        }
    }
}
