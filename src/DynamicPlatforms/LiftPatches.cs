/*
 * Hooks the game's placement, removal, structural support, damage, chest and character-grounding
 * methods so that pieces belonging to a lift platform are checked and protected. Install first
 * resolves private fields and methods by reflection, then applies the patches; a missing target
 * only logs a warning and disables that one hook. Placement runs through GhostPostfix every frame
 * and PlacePrefix on the actual attempt, both asking LiftRules for a verdict. RemovePiece and
 * UpdateSupport are bracketed by a prefix and a finalizer that set shared state (hammerRemoving, a
 * SupportEvaluation scope), which CanRemovePostfix and GetSupportPostfix read while the original
 * method runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DynamicMotionShared;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace DynamicPlatforms
{
  internal static class LiftPatches
  {
    /// <summary>
    /// Reflected handle to Player.m_placementGhost; if it is null, both placement hooks see no
    /// ghost and let placement through.
    /// </summary>
    private static FieldInfo ghostField;
    private static FieldInfo statusField;
    private static MethodInfo setGhostValid;
    /// <summary>
    /// The placement status enum's "Invalid" member, parsed once in Install; if it stays null,
    /// GhostPostfix never marks a ghost.
    /// </summary>
    private static object invalidStatus;
    /// <summary>
    /// Time.time before which PlacePrefix shows no further blocked message, limiting the message to
    /// one per second.
    /// </summary>
    private static float nextBlockedMessage;
    private static MethodInfo maxSupport;
    /// <summary>
    /// True only while Player.RemovePiece is on the stack, which lets CanRemovePostfix tell a
    /// hammer removal from other permission checks.
    /// </summary>
    private static bool hammerRemoving;
    /// <summary>
    /// Shared by every hook: after the first logged exception, all later ones are swallowed without
    /// output.
    /// </summary>
    private static bool logged;
    private static string blockedReason = "";
    internal static void Install(Harmony harmony)
    {
      ghostField = AccessTools.Field(typeof(Player), "m_placementGhost");
      statusField = AccessTools.Field(typeof(Player), "m_placementStatus");
      setGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
      // Enum.Parse throws when the enum has no "Invalid" name; the catch leaves invalidStatus null
      // instead of failing Install.
      if (statusField != null && statusField.FieldType.IsEnum)
      {
        try
        {
          invalidStatus = Enum.Parse(statusField.FieldType, "Invalid");
        }
        catch
        {
          invalidStatus = null;
        }
      }
      maxSupport = AccessTools.Method(typeof(WearNTear), "GetMaxSupport");
      Patch(harmony, typeof(Player), "UpdatePlacementGhost", postfix: "GhostPostfix");
      Patch(harmony, typeof(Player), "PieceRayTest", transpiler: "PlacementRayTranspiler");
      // Every declared overload of both TryPlacePiece and PlacePiece gets the same prefix, so
      // placement is refused whichever of them the game calls.
      MethodInfo[] placeMethods = AccessTools.GetDeclaredMethods(typeof(Player))
          .Where(m => m.Name == "TryPlacePiece" || m.Name == "PlacePiece")
          .ToArray();
      foreach (MethodInfo p in placeMethods)
        PatchMethod(harmony, p, prefix: "PlacePrefix");
      Patch(harmony, typeof(Piece), "SetCreator", postfix: "SetCreatorPostfix");
      Patch(harmony, typeof(Piece), "Awake", postfix: "PieceAwakePostfix");
      Patch(harmony, typeof(Player), "CheckCanRemovePiece", postfix: "CanRemovePostfix");
      MethodInfo removePiece = AccessTools.Method(typeof(Player), "RemovePiece");
      // Patched directly rather than through Patch so it can take a finalizer, which runs even
      // when the original throws and so always restores hammerRemoving.
      if (removePiece != null)
        harmony.Patch(removePiece, prefix: new HarmonyMethod(typeof(LiftPatches), "HammerRemovePrefix"), finalizer: new HarmonyMethod(typeof(LiftPatches), "HammerRemoveFinalizer"));
      Patch(harmony, typeof(WearNTear), "HaveSupport", postfix: "HaveSupportPostfix");
      Patch(harmony, typeof(WearNTear), "GetSupport", postfix: "GetSupportPostfix");
      MethodInfo updateSupport = AccessTools.Method(typeof(WearNTear), "UpdateSupport");
      if (updateSupport != null)
        harmony.Patch(updateSupport, prefix: new HarmonyMethod(typeof(LiftPatches), "SupportPrefix"), finalizer: new HarmonyMethod(typeof(LiftPatches), "SupportFinalizer"));
      // The positional third argument is the prefix name.
      Patch(harmony, typeof(WearNTear), "Damage", "DamagePrefix");
      Patch(harmony, typeof(WearNTear), "RPC_Remove", "RemoveWhileBusyPrefix");
      Patch(harmony, typeof(Container), "Interact", "ContainerInteractPrefix");
      Patch(harmony, typeof(Character), "UpdateGroundContact", postfix: "GroundContactPostfix");
    }

    /// <summary>
    /// Takes the first declared method with that name, so when the name is overloaded only one
    /// overload is patched.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string name, string prefix = null, string postfix = null, string transpiler = null)
    {
      MethodInfo method = AccessTools.GetDeclaredMethods(type).FirstOrDefault(m => m.Name == name);
      if (method == null) { Jotunn.Logger.LogWarning("DynamicPlatforms: " + type.Name + "." + name + " not found; related lift behaviour is disabled."); return; }
      PatchMethod(harmony, method, prefix, postfix, transpiler);
    }

    /// <summary>
    /// A failing patch is logged rather than thrown, so one broken hook does not stop the remaining
    /// ones from being installed.
    /// </summary>
    private static void PatchMethod(Harmony harmony, MethodInfo method, string prefix = null, string postfix = null, string transpiler = null)
    {
      try
      {
        harmony.Patch(method,
            prefix: prefix == null ? null : new HarmonyMethod(typeof(LiftPatches), prefix),
            postfix: postfix == null ? null : new HarmonyMethod(typeof(LiftPatches), postfix),
            transpiler: transpiler == null ? null : new HarmonyMethod(typeof(LiftPatches), transpiler));
      }
      catch (Exception e)
      {
        Jotunn.Logger.LogWarning("DynamicPlatforms: could not patch " + method.DeclaringType?.Name + "." + method.Name + ": " + e.GetBaseException().Message);
      }
    }

    private static IEnumerable<CodeInstruction> PlacementRayTranspiler(IEnumerable<CodeInstruction> instructions)
    {
      return LiftPlacementSurface.Transpile(instructions);
    }

    /// <summary>
    /// Runs after the game has computed the ghost's status, and only for the local player;
    /// blockedReason is cleared first so it describes only the current frame.
    /// </summary>
    private static void GhostPostfix(Player __instance)
    {
      if (__instance != Player.m_localPlayer) return;
      blockedReason = "";
      try
      {
        GameObject ghost = ghostField?.GetValue(__instance) as GameObject;
        if (!ghost || !ghost.activeSelf || statusField == null || invalidStatus == null) return;
        // The status is compared by its underlying integer, so only a status whose value is 0 can
        // be overwritten by the lift check.
        if (Convert.ToInt32(statusField.GetValue(__instance)) != 0) return; // leave existing invalid/custom states alone
        if (LiftRules.Evaluate(ghost, out LiftPlatform lift, out string block) != PlacementVerdict.Blocked) return;
        blockedReason = block;
        statusField.SetValue(__instance, invalidStatus);
        // Also switches the ghost's valid/invalid visual, so it matches the status written above.
        setGhostValid?.Invoke(__instance, new object[] { false });
      }
      catch (Exception e) { LogOnce("placement check", e); }
    }

    /// <summary>
    /// Evaluates the ghost again at the moment of placing rather than trusting the ghost status;
    /// returning false skips the original placement method.
    /// </summary>
    private static bool PlacePrefix(Player __instance)
    {
      if (__instance != Player.m_localPlayer) return true;
      GameObject ghost = ghostField?.GetValue(__instance) as GameObject;
      if (!ghost || !ghost.activeSelf) { blockedReason = ""; return true; }
      if (LiftRules.Evaluate(ghost, out LiftPlatform lift, out string block) != PlacementVerdict.Blocked) { blockedReason = ""; return true; }
      blockedReason = block;
      // For example, a block at Time.time 10.2 shows the message and sets the next to 11.2; a
      // retry at 10.8 is still refused but shows nothing.
      if (Time.time >= nextBlockedMessage) { nextBlockedMessage = Time.time + 1f; __instance.Message(MessageHud.MessageType.Center, blockedReason); }
      return false;
    }

    /// <summary>
    /// Runs when a placed piece receives its creator; only the client owning the piece's ZNetView
    /// links it, and bridge pieces are ignored.
    /// </summary>
    private static void SetCreatorPostfix(Piece __instance)
    {
      try
      {
        if (!__instance || LiftCompatibility.IsBridgePiece(__instance.gameObject)) return;
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;

        LiftControlPresentation presentation = __instance.GetComponent<LiftControlPresentation>();
        presentation?.InitializePlaced();

        LiftCallButton button = __instance.GetComponent<LiftCallButton>();
        if (button)
        {
          // A call button attaches to a lift only if it is not already linked and the verdict is
          // Attach with a lift found; an empty LiftKey then triggers AutoLink, whose returned text
          // is shown.
          if (!LiftAttachment.IsLinked(view) && LiftRules.Evaluate(__instance.gameObject, out LiftPlatform candidate, out string reason) == PlacementVerdict.Attach && candidate)
            LiftAttachment.Attach(__instance.gameObject, candidate);
          if (button.LiftKey.Length == 0) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, button.AutoLink());
          return;
        }

        // Lift frames themselves and already linked pieces are not attached again.
        if (__instance.GetComponent<LiftPlatform>() || LiftAttachment.IsLinked(view)) return;
        if (LiftRules.Evaluate(__instance.gameObject, out LiftPlatform lift, out string attachReason) == PlacementVerdict.Attach && lift)
          LiftAttachment.Attach(__instance.gameObject, lift);
      }
      catch (Exception e) { LogOnce("attach on placement", e); }
    }

    /// <summary>
    /// On load, a piece whose network data says it is linked gets a LiftAttachment component,
    /// unless it already has one or is a bridge piece.
    /// </summary>
    private static void PieceAwakePostfix(Piece __instance)
    {
      if (!__instance || __instance.GetComponent<LiftAttachment>() || LiftCompatibility.IsBridgePiece(__instance.gameObject)) return;
      if (LiftAttachment.IsLinked(__instance.GetComponent<ZNetView>())) __instance.gameObject.AddComponent<LiftAttachment>();
    }

    /// <summary>
    /// A LiftPlatform on the component itself wins and sets isFrame; otherwise the attachment's
    /// Lift is returned, which can still be null.
    /// </summary>
    private static LiftPlatform LiftOf(Component component, out bool isFrame)
    {
      isFrame = false;
      if (!component) return null;
      LiftPlatform frame = component.GetComponent<LiftPlatform>();
      if (frame) { isFrame = true; return frame; }
      LiftAttachment attachment = component.GetComponent<LiftAttachment>();
      return attachment ? attachment.Lift : null;
    }

    // Natural removal permission comes first; these checks only raise the authority boundary.
    private static void CanRemovePostfix(Piece __0, ref bool __result)
    {
      Piece piece = __0;
      if (!__result || !piece) return;
      LiftPlatform lift = LiftOf(piece, out bool isFrame);
      if (!lift) return;
      string message = "";
      if (lift.Dismantling) message = "This lift is being dismantled.";
      else if (!lift.BuildMode) message = "Turn on the lift's build mode to remove its pieces.";
      else if (!lift.LocalCanEdit) message = "This lift is locked by its builder.";
      else if (isFrame && hammerRemoving)
      {
        __result = false;
        if (lift.Moving || lift.Dismantling) message = "Wait for the lift to stop before removing it.";
        else if (lift.Members.Any(m => m)) message = "Use Your lifts to dismantle this platform safely, including its saved pieces.";
        else if (piece.CanBeRemoved()) { lift.Send("removeempty"); }
        else message = "This lift base is protected from removal.";
      }
      if (message.Length == 0) return;
      __result = false;
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
    }

    /// <summary>
    /// The previous value is saved in __state so the finalizer restores it, not simply false, when
    /// calls nest.
    /// </summary>
    private static void HammerRemovePrefix(out bool __state)
    {
      __state = hammerRemoving;
      hammerRemoving = true;
    }

    private static Exception HammerRemoveFinalizer(Exception __exception, bool __state)
    {
      hammerRemoving = __state;
      return __exception;
    }

    /// <summary>
    /// Only upgrades a failed check: any piece on a lift counts as supported whatever the game
    /// found beneath it.
    /// </summary>
    private static void HaveSupportPostfix(WearNTear __instance, ref bool __result)
    {
      if (__result) return;
      if (LiftOf(__instance, out bool _)) __result = true;
    }

    /// <summary>
    /// Opens a SupportEvaluation scope noting whether the piece belongs to a lift; SupportFinalizer
    /// closes it even if UpdateSupport throws.
    /// </summary>
    private static void SupportPrefix(WearNTear __instance, out SupportEvaluation.State __state)
    {
      __state = SupportEvaluation.Enter(LiftOf(__instance, out bool _) != null);
    }

    private static Exception SupportFinalizer(Exception __exception, SupportEvaluation.State __state)
    {
      SupportEvaluation.Exit(__state);
      return __exception;
    }

    /// <summary>
    /// Inside an active evaluation that is not for a moving assembly, lift pieces report 0.
    /// Otherwise the result is raised to at least the piece's maximum support, or 1500 if that
    /// cannot be read; a result of 200 with a maximum of 1000 becomes 1000.
    /// </summary>
    private static void GetSupportPostfix(WearNTear __instance, ref float __result)
    {
      if (!LiftOf(__instance, out bool _)) return;
      if (SupportEvaluation.Active && !SupportEvaluation.MovingAssembly) { __result = 0f; return; }
      float max = 1500f;
      try { if (maxSupport != null) max = Convert.ToSingle(maxSupport.Invoke(__instance, null)); } catch { }
      if (__result < max) __result = max;
    }

    /// <summary>
    /// Damage to a lift piece is allowed only when build mode is on and the lift is not being
    /// dismantled; pieces not on a lift are unaffected.
    /// </summary>
    private static bool DamagePrefix(WearNTear __instance) { LiftPlatform lift = LiftOf(__instance, out bool _); return !lift || lift.BuildMode && !lift.Dismantling; }

    /// <summary>
    /// Chests on a dismantling lift cannot be opened, and the player is told why.
    /// </summary>
    private static bool ContainerInteractPrefix(Container __instance)
    {
      LiftPlatform lift = LiftOf(__instance, out bool _);
      if (!lift || !lift.Dismantling) return true;
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This lift is being dismantled.");
      return false;
    }

    // An opened storage chest also has WearNTear on the same object. Natively RPC_Remove
    // fails while the Container is used; that must not be mistaken for admin dismantling.
    private static bool RemoveWhileBusyPrefix(WearNTear __instance)
    {
      // The native removal is skipped only when the lift is dismantling and some container on this
      // object or below it is in use.
      LiftPlatform lift = LiftOf(__instance, out bool _);
      return !lift || !lift.Dismantling || !__instance.GetComponentsInChildren<Container>().Any(c => c.IsInUse());
    }

    /// <summary>
    /// After each ground-contact update, the lift decides how to handle the character as a rider;
    /// an error is logged once and then ignored.
    /// </summary>
    private static void GroundContactPostfix(Character __instance)
    {
      try { LiftPlatform.UpdateRider(__instance); }
      catch (Exception e) { LogOnce("rider parenting", e); }
    }

    private static void LogOnce(string what, Exception e)
    {
      if (logged) return;
      logged = true;
      Jotunn.Logger.LogWarning("DynamicPlatforms " + what + " failed: " + e.GetBaseException().Message);
    }
  }
}
