/*
 * Small shared helpers: a fixed sort order for control-face parts, lookups for a sign's text and
 * solid collider, and a one-time load of an embedded icon into a sprite for UI images. The icon's
 * texture and sprite are cached statically until Release.
 */
using System;
using System.Reflection;
using Jotunn.Utils;

namespace DynamicMotionShared
{
    internal static class ControlFaceOrder
    {
        /// <summary>
        /// Unknown part names get 30, which places them between Readout (20) and TravelArrow (35).
        /// </summary>
        internal static int For(string part)
        {
            switch (part)
            {
                case "Board": return 0;
                case "BronzeTrim": return 10;
                case "InsetAndFixings": return 12;
                case "Readout": return 20;
                case "TravelArrow": return 35;
                case "Text": return 40;
                default: return 30;
            }
        }
    }

    internal static class ControlSignBinding
    {
        /// <summary>
        /// Searches inactive children too, skipping text under a ControlDecoration; returns null
        /// when none is found.
        /// </summary>
        internal static TMPro.TMP_Text Text(UnityEngine.GameObject root)
        {
            return System.Linq.Enumerable.FirstOrDefault(root.GetComponentsInChildren<TMPro.TMP_Text>(true),
                text => !text.GetComponentInParent<ControlDecoration>());
        }

        /// <summary>
        /// Returns the first non-trigger collider; when stale is set, stale and everything under it
        /// are excluded.
        /// </summary>
        internal static UnityEngine.Collider Solid(UnityEngine.GameObject root, UnityEngine.Transform stale)
        {
            return System.Linq.Enumerable.FirstOrDefault(root.GetComponentsInChildren<UnityEngine.Collider>(true),
                collider => !collider.isTrigger && (!stale || !collider.transform.IsChildOf(stale)));
        }
    }

    internal static class EditorBranding
    {
        internal const string ResourceName = "DynamicPlatforms.EditorIcon.png";
        static UnityEngine.Sprite sprite;
        static UnityEngine.Texture2D texture;
        static bool attempted;

        /// <summary>
        /// The load is attempted only once. After a failure, Apply keeps returning false until
        /// Release clears the flag.
        /// </summary>
        internal static bool Apply(UnityEngine.UI.Image image)
        {
            if (!image) return false;
            if (!attempted)
            {
                attempted = true;
                try
                {
                    using var source = typeof(EditorBranding).Assembly.GetManifestResourceStream(ResourceName);
                    using var buffer = new System.IO.MemoryStream();
                    if (source == null) throw new System.IO.InvalidDataException("Editor icon resource is missing.");
                    source.CopyTo(buffer);
                    // The 2x2 size is replaced by LoadImage; Apply(false, true) then uploads the
                    // texture and drops its CPU-side copy.
                    texture = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                    texture.name = "DynamicPlatformsEditorIcon";
                    if (!Jotunn.Utils.AssetUtils.LoadImage(texture, buffer.ToArray()))
                        throw new System.IO.InvalidDataException("Editor icon is not a valid image.");
                    texture.Apply(false, true);
                    texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                    texture.filterMode = UnityEngine.FilterMode.Bilinear;
                    sprite = UnityEngine.Sprite.Create(texture,
                        new UnityEngine.Rect(0, 0, texture.width, texture.height),
                        new UnityEngine.Vector2(0.5f, 0.5f));
                    sprite.name = "DynamicPlatformsEditorIcon";
                }
                catch (System.Exception error)
                {
                    // On failure the sprite stays null, so this and later calls return false.
                    if (texture) UnityEngine.Object.Destroy(texture);
                    texture = null;
                    Jotunn.Logger.LogWarning("Could not load editor artwork: " + error.Message);
                }
            }
            if (!sprite) return false;
            image.sprite = sprite;
            image.type = UnityEngine.UI.Image.Type.Simple;
            image.preserveAspect = true;
            image.color = UnityEngine.Color.white;
            // Keeps the icon from intercepting pointer clicks meant for controls beneath it.
            image.raycastTarget = false;
            return true;
        }

        /// <summary>
        /// Destroys both cached assets and lets the next Apply load them again.
        /// </summary>
        internal static void Release()
        {
            if (sprite) UnityEngine.Object.Destroy(sprite);
            if (texture) UnityEngine.Object.Destroy(texture);
            sprite = null;
            texture = null;
            attempted = false;
        }
    }
}
