/*
 * Connects a placed control panel to its lift and to the game's hover and interact hooks.
 * LiftControls finds the lift through a LiftAttachment on the same object and refreshes its label
 * twice a second unless a LiftControlPresentation is present. When the local player interacts, it
 * opens the lift panel. PieceText writes that label into a text component found by reflection, and
 * LiftControlHit forwards hover and use on a call button to its owning presentation, together with
 * its direction.
 */
using System;
using System.Reflection;
using UnityEngine;
using DynamicMotionShared;

namespace DynamicPlatforms
{
  public sealed class LiftControls : MonoBehaviour, Hoverable, Interactable
  {
    internal const string PrefabName = "DP_LiftControls";
    LiftAttachment attachment;
    float nextText;
    internal LiftPlatform Lift
    {
      get
      {
        // Unity's overloaded bool makes a destroyed attachment test as null, which triggers a
        // fresh lookup.
        if (!attachment) attachment = GetComponent<LiftAttachment>();
        return attachment ? attachment.Lift : null;
      }
    }
    void Update()
    {
      // Runs at most once every 0.5 s of game time.
      if (Time.time < nextText) return;
      nextText = Time.time + .5f;
      var l = Lift;
      if (!GetComponent<LiftControlPresentation>())
        PieceText.Set(gameObject, l
          ? "LIFT\n" + l.CurrentFloorName : "LIFT\nnot linked");
    }
    public string GetHoverText()
    {
      var l = Lift;
      if (!l)
        return "Lift Controls\n<color=red>Not anchored to a lift</color>";
      return "Lift Controls\n"
        + (l.BuildMode ? "<color=orange>Build mode</color>"
        : l.CurrentFloorName) + "\n"
        + DynamicPlatformsPlugin.UsePromptText("Lift panel") + "\n"
        + DynamicPlatformsPlugin.EditorPrompt;
    }
    public string GetHoverName() => "Lift Controls";
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      // Held presses and players other than the local one are refused.
      if (hold || user != Player.m_localPlayer) return false;
      var l = Lift;
      if (!l)
      {
        user.Message(MessageHud.MessageType.Center,
          "These controls are not anchored to a lift.");
        return false;
      }
      // Success is reported even when no panel instance exists.
      LiftPanel.Instance?.Open(l);
      return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  }

  internal static class PieceText
  {
    internal static void Set(GameObject root, string text)
    {
      foreach (var c in root.GetComponentsInChildren<Component>(true))
      {
        if (!c) continue;
        var type = c.GetType();
        // Types are matched by name and reached by reflection, so the code needs no direct
        // reference to TextMeshPro types.
        if (type.Name.IndexOf("TextMeshPro", StringComparison.Ordinal) < 0
          && type.Name != "TMP_Text") continue;
        var p = type.GetProperty("text");
        if (p == null || !p.CanWrite) continue;
        var rich = type.GetProperty("richText");
        // With rich text off, a floor name containing markup is shown literally.
        if (rich != null && rich.CanWrite) rich.SetValue(c, false, null);
        if ((string)p.GetValue(c, null) != text)
          p.SetValue(c, text, null);
        // Only the first matching text component is written.
        return;
      }
    }
  }

  internal sealed class LiftControlHit : MonoBehaviour, Hoverable,
    Interactable
  {
    internal LiftControlPresentation Owner;
    internal int Direction;
    public string GetHoverText() =>
      !Owner ? "" : Owner.Hover(Direction);
    public string GetHoverName() => "Lift Call Button";
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt) =>
      !hold && Owner && Owner.Use(user, Direction);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  }
  }
