/*
 * A placeable call button that links to one floor of a lift platform and sends travel calls to
 * that lift. Linking starts locally in Link or AutoLink, which pack a "link" command and send it
 * through MotionAuthority to "DP_CallCmd". Authorize checks that command against saved world data,
 * and the owner's Command handler checks it again against loaded lifts before it writes the link.
 * The button's ZDO is the shared state: the lift key, floor id, stored floor name and the
 * attached-cabin key ("dp_lift") are all read back from it. Update refreshes the label twice a
 * second, while Interact and UseDirection send calls to the linked lift.
 */
using DynamicMotionShared;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicPlatforms
{
    public sealed class LiftCallButton : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Authorize counts saved buttons by this prefab name's stable hash, so it must match the
        /// registered prefab.
        /// </summary>
        internal const string PrefabName = "DP_LiftCallButton";
        /// <summary>
        /// ZDO keys for the linked lift key, the stored floor name and the floor id; the name is
        /// kept as a fallback for buttons saved without an id.
        /// </summary>
        internal const string KLift = "dp_btn_lift";
        internal const string KFloor = "dp_btn_floor";
        internal const string KFloorId = "dp_btn_floor_id";

        /// <summary>
        /// Buttons that are loaded and valid: Awake adds them and OnDestroy removes them, and
        /// LinkedCount counts only these.
        /// </summary>
        internal static readonly List<LiftCallButton> Loaded = new List<LiftCallButton>();

        private ZNetView nview;
        /// <summary>
        /// Time.time at which Update next refreshes the label; setting it to 0 forces a refresh on
        /// the next frame.
        /// </summary>
        private float nextText;

        /// <summary>
        /// Returns null to accept a command or a message saying why it is rejected, using saved ZDO
        /// data rather than loaded objects. The body is read in the order Link writes it: old lift
        /// key, then target lift key, then floor id.
        /// </summary>
        internal static string Authorize(
            ZDO button, long player, string command, ZPackage body)
        {
            if (command != "link")
            {
                return "Unknown call-button command.";
            }
            string oldKey = button.GetString(KLift, "");
            // Rejects a request built against a link that has since changed, so two editors cannot
            // overwrite each other without noticing.
            if (body.ReadString() != oldKey)
            {
                return "The button's link changed. Reopen its settings.";
            }
            if (!SavedMotionWorld.TryPreviousLink(
                    "DP_LiftPlatform", "dp_key", oldKey, "dp_locked", "dp_removing",
                    player, out bool unconfigured))
            {
                return "The linked lift is unavailable or locked.";
            }
            string liftKey = body.ReadString();
            string floorId = body.ReadString();
            string attachedLift = button.GetString("dp_lift", "");
            // A button attached to a cabin may only be linked to that cabin's lift.
            if (attachedLift.Length > 0 && attachedLift != liftKey)
            {
                return "An attached floor button must control its own lift.";
            }
            ZDO targetLift = SavedMotionWorld.FindRoot(
                "DP_LiftPlatform", "dp_key", liftKey);
            if (!SavedMotionWorld.Editable(
                    targetLift, "dp_locked", player) ||
                targetLift.GetBool("dp_removing", false))
            {
                return "The target lift is unavailable or locked.";
            }
            List<LiftFloor> floors = LiftFloors.Parse(
                targetLift.GetString("dp_floors", ""));
            if (LiftFloors.IndexById(floors, floorId) < 0)
            {
                return "That floor no longer exists.";
            }
            // Lift base is the saved base (or the ZDO position) plus the offset rotated by the
            // starting yaw; for example, a yaw of 90 and an offset of (1,0,0) add about (0,0,-1).
            Vector3 targetBase = targetLift.GetVec3(
                "dp_base", targetLift.GetPosition()) +
                Quaternion.Euler(0f, targetLift.GetFloat("dp_yaw0", 0f), 0f) *
                targetLift.GetVec3("dp_offset", Vector3.zero);
            // Only horizontal distance counts, and the range limit is skipped for attached
            // buttons.
            Vector3 flat = button.GetPosition() - targetBase;
            flat.y = 0f;
            if (!MotionAuthority.Finite(flat) ||
                (attachedLift.Length == 0 &&
                 flat.magnitude > PlatformLimits.CallRange.Value))
            {
                return "The button is outside this lift's linking range.";
            }
            // Counts every other saved button already linked to the target lift, excluding this
            // button.
            int buttonCount = SavedMotionWorld.ObjectsById.Values.Count(
                (z) =>
                    z != null && z.IsValid() &&
                    z.m_uid != button.m_uid &&
                    z.GetPrefab() == PrefabName.GetStableHashCode() &&
                    z.GetString(KLift, "") == liftKey);
            // Relinking to the same lift is never blocked by the cap; for example, with a cap of 4
            // and 4 other buttons linked, only a move from another lift is rejected.
            if (liftKey != oldKey && buttonCount >=
                PlatformLimits.Int(PlatformLimits.MaxButtons))
            {
                return "That lift has the maximum number of saved buttons.";
            }
            if (!MotionAuthority.StampButtonRecovery(
                    body, unconfigured, true))
            {
                return "Unexpected button command data.";
            }
            return null;
        }

        private void RegisterCommands()
        {
            if (Valid)
            {
                nview.Register<ZPackage>("DP_CallCmd", Command);
            }
        }

        /// <summary>
        /// Runs only on the ZDO owner, so just one client writes the link fields.
        /// </summary>
        private void Command(long sender, ZPackage envelope)
        {
            if (!Valid || !nview.IsOwner() ||
                !MotionAuthority.Read(
                    sender, envelope, out long _, out long player, out ZPackage body))
            {
                return;
            }
            try
            {
                string command = body.ReadString();
                // The player id written by Link is skipped; the player returned by
                // MotionAuthority.Read is used instead.
                body.ReadLong();
                // The sender's view of the current link must still match, just as in Authorize.
                if (body.ReadString() != LiftKey || command != "link")
                {
                    return;
                }
                string liftKey = body.ReadString();
                string floorId = body.ReadString();
                bool recovered = body.ReadBool();
                if (CabinKey.Length > 0 && CabinKey != liftKey)
                {
                    return;
                }
                LiftPlatform current = Lift;
                // A button linked to a loaded lift needs edit rights on that lift. A button linked
                // to a lift that is not loaded proceeds only when the recovered flag is set.
                // Unlinked buttons pass.
                if (current != null
                    ? (current.Dismantling || !current.CanEdit(player))
                    : (LiftKey.Length > 0 && !recovered))
                {
                    return;
                }
                LiftPlatform target = LiftPlatform.Find(liftKey);
                if (target == null || target.Dismantling || !target.CanEdit(player) ||
                    Distance(target) > PlatformLimits.CallRange.Value)
                {
                    return;
                }
                List<LiftFloor> floors = target.Floors;
                int index = LiftFloors.IndexById(floors, floorId);
                if (index < 0)
                {
                    return;
                }
                // The floor name is stored alongside the id so FloorName can show it while the
                // lift is not loaded.
                nview.GetZDO().Set(KLift, liftKey);
                nview.GetZDO().Set(KFloorId, floorId);
                nview.GetZDO().Set(KFloor, floors[index].Name);
                nextText = 0f;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning(
                    "Call-button change rejected: " + ex.GetBaseException().Message);
            }
        }

        internal bool Valid
        {
            get
            {
                return nview && nview.IsValid() && nview.GetZDO() != null;
            }
        }

        internal string LiftKey
        {
            get
            {
                if (!Valid)
                {
                    return "";
                }
                return nview.GetZDO().GetString(KLift, "");
            }
        }

        internal string FloorId
        {
            get
            {
                if (!Valid)
                {
                    return "";
                }
                return nview.GetZDO().GetString(KFloorId, "");
            }
        }

        /// <summary>
        /// Buttons saved without a floor id fall back to matching the stored floor name; otherwise
        /// the id is used.
        /// </summary>
        internal int FloorIndex(List<LiftFloor> floors)
        {
            if (FloorId.Length <= 0)
            {
                return LiftFloors.IndexOf(
                    floors, Valid ? nview.GetZDO().GetString(KFloor, "") : "");
            }
            return LiftFloors.IndexById(floors, FloorId);
        }

        /// <summary>
        /// Prefers the live floor name from the loaded lift, so a renamed floor shows its new name.
        /// Otherwise it falls back to the name stored at link time.
        /// </summary>
        internal string FloorName
        {
            get
            {
                List<LiftFloor> floors = Lift ? Lift.Floors : null;
                int index = floors == null ? -1 : FloorIndex(floors);
                if (index >= 0)
                {
                    return floors[index].Name;
                }
                if (!Valid)
                {
                    return "";
                }
                return nview.GetZDO().GetString(KFloor, "");
            }
        }

        internal LiftPlatform Lift
        {
            get
            {
                return LiftPlatform.Find(LiftKey);
            }
        }

        internal string CabinKey
        {
            get
            {
                if (!Valid)
                {
                    return "";
                }
                return nview.GetZDO().GetString("dp_lift", "");
            }
        }

        /// <summary>
        /// An attached button is configurable only while its cabin lift is loaded. Any other button
        /// is configurable when unlinked or when its lift is not loaded. In every case a lift that
        /// is found must not be dismantling and must be locally editable.
        /// </summary>
        internal bool CanConfigure
        {
            get
            {
                LiftPlatform lift = CabinKey.Length > 0 ? LiftPlatform.Find(CabinKey) : Lift;
                return (CabinKey.Length <= 0 || lift) &&
                       (!lift || (!lift.Dismantling && lift.LocalCanEdit));
            }
        }

        /// <summary>
        /// Invalid views are neither tracked nor given the RPC handler.
        /// </summary>
        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (Valid)
            {
                Loaded.Add(this);
                RegisterCommands();
            }
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        private void Update()
        {
            if (!Valid || Time.time < nextText)
            {
                return;
            }
            // Throttles the refresh below to once every 0.5 seconds.
            nextText = Time.time + 0.5f;
            LiftPlatform lift = Lift;
            // The owner fills in a missing floor id from a name match, after which FloorIndex
            // switches to id lookup.
            if (nview.IsOwner() && lift && FloorId.Length == 0)
            {
                List<LiftFloor> floors = lift.Floors;
                int index = FloorIndex(floors);
                if (index >= 0)
                {
                    nview.GetZDO().Set(KFloorId, floors[index].Id);
                }
            }
            // When a LiftControlPresentation is present, the plain text label is not written here.
            if (!GetComponent<LiftControlPresentation>())
            {
                PieceText.Set(gameObject, lift ? "CALL\n" + FloorName : "CALL\nnot linked");
            }
        }

        /// <summary>
        /// A button attached to this lift's cabin is at distance 0, so range checks always pass for
        /// it. Otherwise the distance is horizontal from the button to the lift base.
        /// </summary>
        internal float Distance(LiftPlatform lift)
        {
            if (CabinKey.Length > 0 && CabinKey == lift.Key)
            {
                return 0f;
            }
            Vector3 here = transform.position;
            Vector3 liftBase = lift.BasePosition;
            here.y = 0f;
            liftBase.y = 0f;
            return Vector3.Distance(here, liftBase);
        }

        /// <summary>
        /// Counts only loaded buttons, unlike Authorize, which counts all saved ones.
        /// </summary>
        internal int LinkedCount(LiftPlatform lift)
        {
            return Loaded.Count(
                (b) => b && b != this && b.LiftKey == lift.Key);
        }

        /// <summary>
        /// Returns a message for the player. An attached button links to the cabin floor nearest
        /// the cabin's current offset. Any other button picks the nearest loaded, editable lift
        /// within CallRange that is already its lift or has room under the cap.
        /// </summary>
        internal string AutoLink()
        {
            if (!CanConfigure)
            {
                return "The linked lift is locked or unavailable.";
            }
            if (CabinKey.Length > 0)
            {
                LiftPlatform cabin = LiftPlatform.Find(CabinKey);
                if (!cabin || !cabin.LocalCanEdit || cabin.Dismantling)
                {
                    return "The attached lift is unavailable or locked.";
                }
                List<LiftFloor> cabinFloors = cabin.Floors;
                int cabinIndex = LiftFloors.Nearest(cabinFloors, cabin.CurrentOffset);
                return Link(cabin, cabinFloors[cabinIndex].Id);
            }
            LiftPlatform best = null;
            float bestDistance = PlatformLimits.CallRange.Value;
            foreach (LiftPlatform lift in LiftPlatform.Loaded)
            {
                if (lift && lift.Valid && !lift.Dismantling && lift.LocalCanEdit &&
                    lift.Key.Length != 0)
                {
                    float distance = Distance(lift);
                    // With <=, a lift at equal distance later in LiftPlatform.Loaded replaces an
                    // earlier one.
                    if (distance <= bestDistance)
                    {
                        if (lift.Key == LiftKey ||
                            LinkedCount(lift) < PlatformLimits.Int(PlatformLimits.MaxButtons))
                        {
                            bestDistance = distance;
                            best = lift;
                        }
                    }
                }
            }
            if (!best)
            {
                return "No editable lift in range with room for this button.";
            }
            List<LiftFloor> floors = best.Floors;
            // Floor offset comes from button height minus 1.2 minus lift base height; for example,
            // a button at y 13.2 with base y 2 selects the floor nearest offset 10.
            int index = LiftFloors.Nearest(
                floors, transform.position.y - 1.2f - best.BasePosition.y);
            return Link(best, floors[index].Id);
        }

        /// <summary>
        /// Runs the local checks, then sends the request. The ZDO changes only when the owner's
        /// Command accepts it, so the returned text reports a request rather than a finished link.
        /// </summary>
        internal string Link(LiftPlatform lift, string floor)
        {
            if (!Valid || !lift)
            {
                return "";
            }
            if (CabinKey.Length > 0 && CabinKey != lift.Key)
            {
                return "A button attached to a lift must control that lift.";
            }
            if (!CanConfigure || !lift.LocalCanEdit || lift.Dismantling)
            {
                return "The current or target lift is locked or unavailable.";
            }
            if (Distance(lift) > PlatformLimits.CallRange.Value)
            {
                return "That lift is out of range.";
            }
            if (lift.Key != LiftKey &&
                LinkedCount(lift) >= PlatformLimits.Int(PlatformLimits.MaxButtons))
            {
                return "That lift already has the maximum number of call buttons.";
            }
            List<LiftFloor> floors = lift.Floors;
            int index = LiftFloors.IndexById(floors, floor);
            if (index < 0)
            {
                return "That floor no longer exists.";
            }
            // Field order here must match the reads in Command and Authorize.
            ZPackage package = new ZPackage();
            package.Write("link");
            package.Write(LiftPlatform.LocalPlayerId);
            package.Write(LiftKey);
            package.Write(lift.Key);
            package.Write(floors[index].Id);
            MotionAuthority.Send(nview, "DP_CallCmd", package);
            // Forces a label refresh so the change shows as soon as the owner writes it.
            nextText = 0f;
            return "Call button link requested for " + floors[index].Name + ".";
        }

        /// <summary>
        /// A display-only presentation supplies its own hover text. Otherwise the text reflects the
        /// direction the player is aiming at, or 0 without a presentation.
        /// </summary>
        public string GetHoverText()
        {
            LiftControlPresentation presentation = GetComponent<LiftControlPresentation>();
            if (!presentation || !presentation.DisplayOnly)
            {
                return HoverDirection(presentation ? presentation.AimedDirection() : 0);
            }
            return presentation.Hover(0);
        }

        /// <summary>
        /// Adds the editor prompt only when the button can be configured.
        /// </summary>
        internal string HoverDirection(int direction)
        {
            LiftPlatform lift = Lift;
            string action = direction > 0 ? "Call lift · Up"
                : direction < 0 ? "Call lift · Down"
                : "Call lift";
            string text = "Lift Call Button\n" +
                (lift ? "To " + FloorName + "\nLift: " + lift.CurrentFloorName : "Not linked") +
                "\n" + DynamicPlatformsPlugin.UsePromptText(lift ? action : "Link to nearest lift");
            if (!CanConfigure)
            {
                return text;
            }
            return text + "\n" + DynamicPlatformsPlugin.EditorPromptText("Display / button settings");
        }

        public string GetHoverName()
        {
            return "Lift Call Button";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Only a plain press acts; holding, or a display-only presentation, returns false.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            LiftControlPresentation presentation = GetComponent<LiftControlPresentation>();
            if (!hold)
            {
                if (!presentation || !presentation.DisplayOnly)
                {
                    return UseDirection(user, presentation ? presentation.AimedDirection() : 0);
                }
            }
            return false;
        }

        /// <summary>
        /// Acts only for the local player. With no linked lift the press runs AutoLink instead of
        /// calling.
        /// </summary>
        internal bool UseDirection(Humanoid user, int direction)
        {
            if (user != Player.m_localPlayer || !Valid)
            {
                return false;
            }
            LiftControlPresentation presentation = GetComponent<LiftControlPresentation>();
            if (presentation && presentation.DisplayOnly)
            {
                return false;
            }
            LiftPlatform lift = Lift;
            if (!lift)
            {
                user.Message(MessageHud.MessageType.Center, AutoLink());
                return true;
            }
            if (lift.BuildMode || lift.Dismantling)
            {
                user.Message(MessageHud.MessageType.Center, "The lift is not ready to travel.");
                return true;
            }
            List<LiftFloor> floors = lift.Floors;
            int index = FloorIndex(floors);
            if (index < 0)
            {
                user.Message(MessageHud.MessageType.Center,
                    "This button's floor no longer exists. Press " +
                    DynamicPlatformsPlugin.EditorKey.ToString() + " to relink.");
                return true;
            }
            // Cabin buttons always send direction 0. A hall button with no direction picks down on
            // the top floor and up elsewhere; with 3 floors, index 2 gives -1 and index 0 gives 1,
            // while a single-floor lift keeps 0.
            if (CabinKey.Length > 0)
            {
                direction = 0;
            }
            else if (floors.Count > 1 && direction == 0)
            {
                direction = index == floors.Count - 1 ? -1 : 1;
            }
            // The call carries the button's ZDO id, the floor id and the "dp_ctl_profile" string
            // stored on the button.
            lift.SendCall(nview.GetZDO().m_uid, floors[index].Id, direction,
                nview.GetZDO().GetString("dp_ctl_profile", ""));
            user.Message(MessageHud.MessageType.Center,
                "Requesting lift to " + floors[index].Name + "…");
            return true;
        }

        /// <summary>
        /// Using an item on the button does nothing and reports it as not handled.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
