/*
 * Recognises bridge pieces from a separate mod without a hard reference. It looks up three type
 * names by reflection when the class is first used, and treats any type it cannot find as absent.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace DynamicPlatforms;

internal static class LiftCompatibility {
  /// <summary>
  /// These are resolved once, at static initialisation; an assembly loaded after that is not seen,
  /// and its slot stays null.
  /// </summary>
  static readonly Type[] bridgeTypes = new[] {
    FindOptionalType("DynamicBridges.BridgeFrame"),
    FindOptionalType("DynamicBridges.BridgeButton"),
    FindOptionalType("DynamicBridges.BridgeAttachment")
  };

  static Type FindOptionalType(string name) {
    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
      var type = assembly.GetType(name, false);
      if (type != null) return type;
    }
    return null;
  }

  internal static bool IsBridgePiece(GameObject go) {
    if (!go) return false;
    foreach (var type in bridgeTypes)
      if (type != null && go.GetComponent(type)) return true;
    var nv = go.GetComponent<ZNetView>();
    // Falls back to the network object's saved data: a non-empty string under this key counts as a
    // bridge piece even when no matching component is present.
    return nv && nv.IsValid() && nv.GetZDO().GetString("dpb_bridge", "").Length > 0;
  }
}
