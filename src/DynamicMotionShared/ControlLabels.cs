/*
 * Builds world-space TextMeshPro labels whose font, glow and size are set from plain arguments.
 * Initialize creates the text child and must run first, because Set returns early until it has a
 * label. Set chooses a font through Font, gives the label its own material, and scales the text so
 * a capital H is glyphHeight tall and wraps at width. Font first looks for a loaded static game
 * font and otherwise builds a dynamic SDF font from a source font. Both font caches are static and
 * shared by every label, and Release destroys the fonts that were built here and empties both
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DynamicMotionShared
{
  /// <summary>
  /// Empty component that Initialize adds to the label root; it has no fields or behaviour.
  /// </summary>
  internal sealed class ControlDecoration : MonoBehaviour
  {
  }

  internal sealed class WorldControlText : MonoBehaviour
  {
    /// <summary>
    /// Static font per choice number. A failed search is also stored as a null entry, so it is not
    /// repeated until Release clears the cache.
    /// </summary>
    private static readonly Dictionary<int, TMP_FontAsset> native = new Dictionary<int, TMP_FontAsset>();
    /// <summary>
    /// Dynamic font assets built by Font, keyed by the instance ID of their source font; only these
    /// are destroyed in Release.
    /// </summary>
    private static readonly Dictionary<int, TMP_FontAsset> owned = new Dictionary<int, TMP_FontAsset>();
    private TextMeshPro label;
    private Material material;
    private TMP_FontAsset fallback;
    /// <summary>
    /// Key made from the last arguments to Set; an identical call returns without touching the
    /// label.
    /// </summary>
    private string signature;

    /// <summary>
    /// Measured height after the last Set, in this object's local units; ActualWidth and
    /// LocalBounds use the same scale.
    /// </summary>
    internal float ActualHeight { get; private set; }
    internal float ActualWidth { get; private set; }
    internal Bounds LocalBounds { get; private set; }

    /// <summary>
    /// Text goes on a child object so that Set can scale and offset it while this object's
    /// transform stays as the caller left it. Rich text is off, so tags are shown as literal
    /// characters.
    /// </summary>
    internal void Initialize(TMP_FontAsset reference)
    {
      fallback = reference;
      var child = new GameObject("Text", typeof(RectTransform));
      child.layer = gameObject.layer;
      child.transform.SetParent(transform, false);
      label = child.AddComponent<TextMeshPro>();
      label.richText = false;
      label.enableAutoSizing = false;
      label.extraPadding = true;
      label.overflowMode = TextOverflowModes.Overflow;
      label.textWrappingMode = TextWrappingModes.Normal;
      var renderer = child.GetComponent<MeshRenderer>();
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      renderer.sortingOrder = ControlFaceOrder.For("Text");
      gameObject.AddComponent<ControlDecoration>();
    }

    /// <summary>
    /// Choice 2 means averiasans, 1 means norse, and anything else means averiaserif. Static assets
    /// whose name does not contain "bold" sort first. The static asset is returned when it holds
    /// every character of text; otherwise the source font is taken from that asset, then from a
    /// loaded Font with a matching name, then (for norse only) from the reference asset, then from
    /// AveriaSerif.
    /// </summary>
    private static TMP_FontAsset Font(int choice, TMP_FontAsset fallback, string text)
    {
      TMP_FontAsset asset;
      if (!native.TryGetValue(choice, out asset))
      {
        var token = choice == 2 ? "averiasans" : (choice == 1 ? "norse" : "averiaserif");
        asset = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
          .Where(f => f && f.atlasPopulationMode == AtlasPopulationMode.Static && f.atlasTexture && f.material &&
            f.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
          .OrderBy(f => f.name.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0).FirstOrDefault();
        native[choice] = asset;
      }

      if (asset && asset.HasCharacters(text))
      {
        return asset;
      }

      var requested = choice == 2 ? "averiasans" : (choice == 1 ? "norse" : "averiaserif");
      var source = asset
        ? asset.sourceFontFile
        : Resources.FindObjectsOfTypeAll<UnityEngine.Font>().Where(f => f && f.name.IndexOf(requested, StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault();
      if (!source && choice == 1 && fallback)
      {
        source = fallback.sourceFontFile;
      }

      if (!source && GUIManager.Instance != null)
      {
        source = GUIManager.Instance.AveriaSerif;
      }

      // Without any source font, the static asset is used even though it lacks characters; if
      // there is none, the reference is used.
      if (!source)
      {
        return asset ? asset : fallback;
      }

      var sourceId = source.GetInstanceID();
      TMP_FontAsset dynamicAsset;
      if (!owned.TryGetValue(sourceId, out dynamicAsset) || !dynamicAsset)
      {
        // At most 8 generated assets are kept. Destroyed entries still count, so later new sources
        // fall back to the static asset or the reference.
        if (owned.Count >= 8)
        {
          return asset ? asset : fallback;
        }

        // Dynamic SDF asset with a 64-point sample size, padding 12 and a 2048x2048 atlas, so
        // missing glyphs can be added at run time.
        dynamicAsset = TMP_FontAsset.CreateFontAsset(source, 64, 12, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048,
          AtlasPopulationMode.Dynamic, false);
        if (!dynamicAsset)
        {
          return asset ? asset : fallback;
        }

        dynamicAsset.name = "DP_ControlSDF_" + source.name;
        dynamicAsset.hideFlags = HideFlags.DontSave;
        owned[sourceId] = dynamicAsset;
      }

      string missing;
      // Glyphs the source font cannot supply are ignored, and the dynamic asset is returned
      // anyway.
      dynamicAsset.TryAddCharacters(text, out missing);
      return dynamicAsset;
    }

    /// <summary>
    /// Font and colour come first, then sizing. Sizing renders "H" at size 24 without wrapping to
    /// find the factor from text units to local units, then renders the real text. For example,
    /// glyphHeight 0.1 and an H height of 2.0 give unitHeight 0.05; width 1.0 becomes a rect width
    /// of 20, so after scaling by 0.05 the text wraps at 1.0.
    /// </summary>
    internal void Set(string text, float glyphHeight, float width, int font, int alignment, Color colour, bool readable,
      bool halo, bool outline, float strength)
    {
      if (!label)
      {
        return;
      }

      var next = text + "|" + glyphHeight + "|" + width + "|" + font + "|" + alignment + "|" + colour + "|" + readable +
        halo + outline + strength;
      if (next == signature)
      {
        return;
      }

      // The key is stored before the font lookup, so a call that finds no font is not retried with
      // the same arguments.
      signature = next;
      var asset = Font(font, fallback, text);
      if (!asset)
      {
        return;
      }

      // Each label owns a copy of the font material, so the properties set below never change the
      // shared font material. The old copy is destroyed when the font changes.
      if (label.font != asset || !material)
      {
        if (material)
        {
          Destroy(material);
        }

        label.font = asset;
        material = new Material(asset.material) { name = "DP_ControlOwnedSDF", hideFlags = HideFlags.DontSave };
        label.fontSharedMaterial = material;
      }

      // Surface shader only when neither readable nor halo is set. If Shader.Find fails, the
      // copied shader stays.
      var shader = Shader.Find(readable || halo ? "TextMeshPro/Distance Field" : "TextMeshPro/Distance Field (Surface)");
      if (shader)
      {
        material.shader = shader;
      }

      label.color = colour;
      // 0 aligns left, 2 aligns right, and any other value centres; all three use the capline.
      label.alignment = alignment == 2 ? TextAlignmentOptions.CaplineRight : (alignment == 0 ? TextAlignmentOptions.CaplineLeft : TextAlignmentOptions.Capline);
      SetColour("_FaceColor", Color.white);
      SetColour("_OutlineColor", Color.black);
      SetFloat("_OutlineWidth", outline ? 0.025f : 0f);
      SetFloat("_FaceDilate", 0f);
      SetFloat("_ZTestMode", 4f); // UnityEngine.Rendering.CompareFunction.LessEqual.
      // Halo turns on both glow and underlay. Without halo, their colours get zero alpha below.
      if (halo)
      {
        material.EnableKeyword("GLOW_ON");
      }
      else
      {
        material.DisableKeyword("GLOW_ON");
      }

      if (halo)
      {
        material.EnableKeyword("UNDERLAY_ON");
      }
      else
      {
        material.DisableKeyword("UNDERLAY_ON");
      }

      material.DisableKeyword("UNDERLAY_INNER");
      SetColour("_GlowColor", new Color(colour.r, colour.g, colour.b, halo ? 0.7f : 0f));
      SetFloat("_GlowOffset", 0f);
      SetFloat("_GlowInner", 0.02f);
      // Mathf.Lerp clamps strength to 0..1, so 0.5 gives 0.175 and 3 gives 0.25.
      SetFloat("_GlowOuter", Mathf.Lerp(0.1f, 0.25f, strength));
      SetFloat("_GlowPower", 0.35f);
      SetColour("_UnderlayColor", new Color(colour.r, colour.g, colour.b, halo ? 0.65f : 0f));
      SetFloat("_UnderlayOffsetX", 0f);
      SetFloat("_UnderlayOffsetY", 0f);
      SetFloat("_UnderlayDilate", 0.04f);
      SetFloat("_UnderlaySoftness", 0.25f);
      // Padding is recomputed after the outline, glow and underlay values change, so that these
      // effects are not clipped.
      label.UpdateMeshPadding();
      label.transform.localScale = Vector3.one;
      label.fontSize = 24f;
      label.textWrappingMode = TextWrappingModes.NoWrap;
      label.rectTransform.sizeDelta = new Vector2(10000f, 10000f);
      label.text = "H";
      label.ForceMeshUpdate(true, true);
      // Mathf.Max guards against an H with zero height.
      var unitHeight = glyphHeight / Mathf.Max(0.001f, label.textBounds.size.y);
      label.text = text;
      label.textWrappingMode = TextWrappingModes.Normal;
      // Width is never below 0.02 local units.
      label.rectTransform.sizeDelta = new Vector2(Mathf.Max(0.02f, width) / unitHeight, 10000f);
      label.ForceMeshUpdate(true, true);
      var bounds = label.textBounds;
      ActualHeight = bounds.size.y * unitHeight;
      ActualWidth = bounds.size.x * unitHeight;
      label.transform.localScale = Vector3.one * unitHeight;
      // Moves the text so that its bounds are centred vertically on this object; LocalBounds
      // records the horizontal offset instead.
      label.transform.localPosition = new Vector3(0f, -bounds.center.y * unitHeight, 0f);
      LocalBounds = new Bounds(new Vector3(bounds.center.x * unitHeight, 0f, 0f), bounds.size * unitHeight);
    }

    /// <summary>
    /// Properties missing from the current shader are skipped, so either shader accepts the same
    /// calls.
    /// </summary>
    private void SetFloat(string key, float value)
    {
      if (material.HasProperty(key))
      {
        material.SetFloat(key, value);
      }
    }

    private void SetColour(string key, Color value)
    {
      if (material.HasProperty(key))
      {
        material.SetColor(key, value);
      }
    }

    /// <summary>
    /// Only the material copy owned by this label is destroyed here; font assets are shared and
    /// left to Release.
    /// </summary>
    private void OnDestroy()
    {
      if (material)
      {
        Destroy(material);
      }
    }

    /// <summary>
    /// Destroys each generated font's atlas textures, material and asset. Static game fonts in
    /// native are only forgotten, not destroyed.
    /// </summary>
    internal static void Release()
    {
      foreach (var font in owned.Values)
      {
        if (!font)
        {
          continue;
        }

        foreach (var texture in font.atlasTextures)
        {
          if (texture)
          {
            Destroy(texture);
          }
        }

        if (font.material)
        {
          Destroy(font.material);
        }

        Destroy(font);
      }

      owned.Clear();
      native.Clear();
    }
  }
}
