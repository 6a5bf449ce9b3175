// Stand-in for TextMesh Pro (TMPro) and UnityEngine.TextCore.LowLevel: text components whose textBounds
// grow with their text, font size and wrap width, and font assets made from a Font. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4169 }
}

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }
    public enum TextOverflowModes { Overflow }
    public enum TextWrappingModes { NoWrap, Normal }

    // Low byte: horizontal (1 left, 2 centre, 4 right); high byte: vertical (1 top, 2 middle, 4 bottom,
    // 0x20 capline, which is measured as middle).
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        CaplineLeft = 0x2001,
        Capline = 0x2002,
        CaplineRight = 0x2004,
    }

    public class TMP_FontAsset : Object
    {
        readonly HashSet<char> characters = new HashSet<char>();
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Font sourceFontFile { get; private set; }
        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public Texture2D atlasTexture => atlasTextures.Length > 0 ? atlasTextures[0] : null;

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            if (!font) return null;
            // The atlas starts at 1 x 1, as a dynamic atlas does until its first glyph arrives.
            var atlas = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = font.name + " Atlas" };
            return new TMP_FontAsset
            {
                name = font.name + " SDF",
                sourceFontFile = font,
                atlasPopulationMode = atlasPopulationMode,
                atlasTextures = new[] { atlas },
                material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Material" },
            };
        }

        /// <summary>True when every printable character of the text is in the asset's table.</summary>
        public bool HasCharacters(string text) => text != null && text.All(c => char.IsControl(c) || characters.Contains(c));

        /// <summary>A dynamic asset takes every character from its source font (which has them all here); a static one takes none.</summary>
        public bool TryAddCharacters(string text, out string missingCharacters)
        {
            var wanted = (text ?? "").Where(c => !char.IsControl(c)).Distinct().ToArray();
            if (atlasPopulationMode == AtlasPopulationMode.Static || !sourceFontFile)
            {
                missingCharacters = new string(wanted.Where(c => !characters.Contains(c)).ToArray());
                return missingCharacters.Length == 0;
            }
            characters.UnionWith(wanted);
            missingCharacters = "";
            return true;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Measures in em: a glyph advances half an em, a line is 1.2 em high.
        const float Advance = 0.5f, LineHeight = 1.2f;
        static readonly Regex Tags = new Regex("<[^>]*>");

        [SerializeField] internal string m_text = "";
        [SerializeField] internal TMP_FontAsset m_fontAsset;
        [SerializeField] internal Material m_sharedMaterial;
        [SerializeField] internal float m_fontSize = 36f;
        [SerializeField] internal TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] internal TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] internal TextOverflowModes m_overflowMode;
        [SerializeField] internal bool m_isRichText = true, m_enableAutoSizing, m_enableExtraPadding;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public bool extraPadding { get => m_enableExtraPadding; set => m_enableExtraPadding = value; }

        /// <summary>The text's bounds are measured when read, so a mesh update has nothing left to do.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public void UpdateMeshPadding() { }

        /// <summary>
        /// The laid-out text in the text's local space: the longest line's width by the line count's
        /// height, placed in the rect by the alignment. Wrapping breaks at spaces (long words by
        /// character) where a line would pass the rect's width.
        /// </summary>
        public Bounds textBounds
        {
            get
            {
                var rect = rectTransform ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                string shown = m_isRichText ? Tags.Replace(m_text, "") : m_text;
                float advance = Advance * m_fontSize;
                int perLine = m_TextWrappingMode == TextWrappingModes.NoWrap || advance <= 0f
                    ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt(rect.width / advance + 1e-4f));
                var lines = shown.Length == 0 ? new List<string>() : Wrap(shown, perLine);
                var size = new Vector3(lines.Count == 0 ? 0f : lines.Max(l => l.Length) * advance, lines.Count * LineHeight * m_fontSize, 0f);
                int horizontal = (int)m_textAlignment & 0xFF, vertical = (int)m_textAlignment >> 8;
                float x = horizontal == 1 ? rect.xMin + size.x * 0.5f : horizontal == 4 ? rect.xMax - size.x * 0.5f : rect.center.x;
                float y = vertical == 1 ? rect.yMax - size.y * 0.5f : vertical == 4 ? rect.yMin + size.y * 0.5f : rect.center.y;
                return new Bounds(new Vector3(x, y, 0f), size);
            }
        }

        static List<string> Wrap(string text, int perLine)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (var part in paragraph.Split(' '))
                {
                    string word = part;
                    string joined = line.Length == 0 ? word : line + " " + word;
                    if (joined.Length <= perLine) { line = joined; continue; }
                    if (line.Length > 0) lines.Add(line);
                    for (; word.Length > perLine; word = word.Substring(perLine)) lines.Add(word.Substring(0, perLine));
                    line = word;
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }
}
