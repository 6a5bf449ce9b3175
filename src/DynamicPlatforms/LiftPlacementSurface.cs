/*
 * Makes pieces standing on a stopped lift in build mode look like static ground to the game's
 * placement code. It does this by rewriting the patched method so its single read of
 * Collider.attachedRigidbody becomes a call to PlacementRigidbody.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace DynamicPlatforms;

internal static class LiftPlacementSurface {
  internal static Rigidbody PlacementRigidbody(Collider collider) {
    if (!collider) return null;
    var rb = collider.attachedRigidbody;
    if (!rb) return rb;
    var lift = rb.GetComponent<LiftPlatform>();
    if (!lift) {
      var member = rb.GetComponent<LiftAttachment>();
      if (member) lift = member.Lift;
    }
    // A lift is found either on the rigidbody itself or through a member's LiftAttachment; a null
    // result lets placement snap to it as if it had no rigidbody.
    return lift && lift.Valid && lift.isActiveAndEnabled && lift.BuildMode && !lift.Moving
      ? null : rb;
  }

  internal static IEnumerable<CodeInstruction> Transpile(
      IEnumerable<CodeInstruction> instructions) {
    var code = instructions.ToList();
    var getter = AccessTools.PropertyGetter(typeof(Collider), "attachedRigidbody");
    var helper = AccessTools.Method(typeof(LiftPlacementSurface), nameof(PlacementRigidbody));
    var count = code.Count(instruction => instruction.Calls(getter));
    // Zero or several matching reads would make the target ambiguous, so the IL is returned
    // untouched and a warning is logged.
    if (getter == null || helper == null || count != 1) {
      Jotunn.Logger.LogWarning("DynamicPlatforms: placement surface hook requires " +
        "exactly one Rigidbody check; found " + count + ". Leaving vanilla placement unchanged.");
      return code;
    }
    var replacement = code.First(instruction => instruction.Calls(getter));
    // A static call works here because the helper takes the Collider already on the stack and
    // returns a Rigidbody, so the stack shape is the same as the instance getter's.
    replacement.opcode = OpCodes.Call;
    replacement.operand = helper;
    return code;
  }
}
