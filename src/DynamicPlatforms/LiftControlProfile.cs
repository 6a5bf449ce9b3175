/*
 * Holds the look and size settings of a lift control panel and converts them to a compact text
 * form and back. Encode writes 19 pipe-separated fields led by the format marker "1". TryParse
 * accepts only that exact shape, parses each field with the invariant culture and then runs Valid,
 * so any profile it returns lies within the ranges Valid checks. Legacy and Preset fill in
 * geometry from older sizes or from a chosen layout, and GeometryEquals compares only those size
 * fields. LiftControlState holds small pure checks for floor stepping, arrival and travel
 * direction.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace DynamicPlatforms
{
  internal sealed class LiftControlProfile
  {
    internal const string Key = "dp_ctl_profile";

    /// <summary>
    /// With a call button there are 5 style names; without one, the same first 4.
    /// </summary>
    internal static string[] Styles(bool callButton) =>
      callButton
        ? new[] { "Minimal", "Classic", "Side by side", "Basic", "Overhead display only" }
        : new[] { "Minimal", "Classic", "Side by side",
          "Basic" };

    /// <summary>
    /// Every field is a value type or a string, so the copy can be changed without affecting the
    /// source.
    /// </summary>
    internal LiftControlProfile Clone() => (LiftControlProfile)MemberwiseClone();

    /// <summary>
    /// The round-trip format lets float.Parse in TryParse recover the identical value.
    /// </summary>
    static string F(float n) =>
      n.ToString("R", CultureInfo.InvariantCulture);

    static string B(bool b) => b ? "1" : "0";

    /// <summary>
    /// Base64 keeps a '|' or any other character inside a label from splitting the encoded record.
    /// </summary>
    static string T(string s) =>
      Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// The field order fixes the indices TryParse reads: booleans at 1 and 9–13, colours at 14–15
    /// (six hex digits while within 0xFFFFFF), labels at 17–18.
    /// </summary>
    internal string Encode() => string.Join("|", new[]
    {
      "1", B(Display), ((int)Layout).ToString(),
      F(Width), F(Height), F(TextSize), F(ButtonSize),
      Font.ToString(), Alignment.ToString(), B(Readable),
      B(Halo), B(Outline), B(ShowStatus), B(ShowName),
      TextColour.ToString("X6"),
      ActiveColour.ToString("X6"),
      F(HaloStrength), T(Title), T(Alias)
    });

    static bool Range(float f, float min, float max) =>
      !float.IsNaN(f) && !float.IsInfinity(f) && f >= min && f <= max;

    /// <summary>
    /// An empty label passes; null, more than 48 UTF-16 chars or any control char fails.
    /// </summary>
    static bool Label(string s)
    {
      if (s == null || s.Length > 48) return false;
      foreach (char ch in s) if (char.IsControl(ch)) return false;
      return true;
    }

    /// <summary>
    /// Range rejects NaN and infinity explicitly, so a corrupt float can never slip through as an
    /// in-range value.
    /// </summary>
    internal bool Valid =>
      (int)Layout >= 0 && (int)Layout <= 3
      && Range(Width, .4F, 3F) && Range(Height, .3F, 3F)
      && Range(TextSize, .05F, .25F) && Range(ButtonSize, .12F, .4F)
      && Range(HaloStrength, 0F, 1F) && Font >= 0 && Font <= 2
      && Alignment >= 0 && Alignment <= 2
      && TextColour <= 0xFFFFFF && ActiveColour <= 0xFFFFFF
      && Label(Title) && Label(Alias);

    internal static bool TryParse(string text,
      out LiftControlProfile p)
    {
      p = null;
      // The length cap limits the work done on overlong input before splitting.
      if (string.IsNullOrEmpty(text) || text.Length > 512) return false;
      try
      {
        string[] v = text.Split('|');
        if (v.Length != 19 || v[0] != "1") return false;
        // Boolean fields must be exactly "0" or "1"; text such as "true" rejects the whole record.
        int[] bits = { 1, 9, 10, 11, 12, 13 };
        foreach (int i in bits)
          if (v[i] != "0" && v[i] != "1") return false;
        // Throwing on invalid bytes makes a malformed UTF-8 label raise an exception, which the
        // catch below turns into failure.
        var utf8 = new UTF8Encoding(false, true);
        p = new LiftControlProfile
        {
          Display = v[1] == "1",
          Layout = (LiftControlLayout)int.Parse(v[2],
            CultureInfo.InvariantCulture),
          Width = float.Parse(v[3], CultureInfo.InvariantCulture),
          Height = float.Parse(v[4], CultureInfo.InvariantCulture),
          TextSize = float.Parse(v[5], CultureInfo.InvariantCulture),
          ButtonSize = float.Parse(v[6], CultureInfo.InvariantCulture),
          Font = int.Parse(v[7], CultureInfo.InvariantCulture),
          Alignment = int.Parse(v[8], CultureInfo.InvariantCulture),
          Readable = v[9] == "1", Halo = v[10] == "1",
          Outline = v[11] == "1", ShowStatus = v[12] == "1",
          ShowName = v[13] == "1",
          TextColour = uint.Parse(v[14], NumberStyles.HexNumber,
            CultureInfo.InvariantCulture),
          ActiveColour = uint.Parse(v[15], NumberStyles.HexNumber,
            CultureInfo.InvariantCulture),
          HaloStrength = float.Parse(v[16],
            CultureInfo.InvariantCulture),
          Title = utf8.GetString(Convert.FromBase64String(v[17])),
          Alias = utf8.GetString(Convert.FromBase64String(v[18]))
        };
        // A record that parses but falls outside the allowed ranges is discarded, so the caller
        // never receives a partly bad profile.
        if (!p.Valid) { p = null; return false; }
        return true;
      }
      catch (Exception) { p = null; return false; }
    }

    /// <summary>
    /// Old sizes are scaled and then clamped: width 2 gives 2.4 and width 3 gives 3.6, clamped to
    /// 3; height 0.4 gives 0.22, raised to 0.3. A width outside 0.25–3, such as 5 or NaN, falls
    /// back to 1.2.
    /// </summary>
    internal static LiftControlProfile Legacy(float width, float height)
    {
      return new LiftControlProfile
      {
        Width = Range(width, .25F, 3F)
          ? Math.Max(.4F, Math.Min(3F, 1.2F * width)) : 1.2F,
        Height = Range(height, .25F, 3F)
          ? Math.Max(.3F, Math.Min(3F, .55F * height)) : .55F,
        Layout = LiftControlLayout.SideBySide,
        ButtonSize = .18F, TextSize = .075F,
        ShowStatus = false
      };
    }

    internal void Preset(LiftControlLayout layout, bool display)
    {
      Layout = layout;
      Display = display;
      // For Classic without a display this gives text 0.085, ShowName and ShowStatus true, a
      // 0.72×1.1 panel and 0.24 buttons; with a display, any layout gets 1.35×0.43 and hides the
      // name and status.
      TextSize = display || layout == LiftControlLayout.Basic
        || layout == LiftControlLayout.Minimal ? .1F : .085F;
      ShowName = !display && (layout == LiftControlLayout.Classic
        || layout == LiftControlLayout.SideBySide);
      ShowStatus = !display && layout != LiftControlLayout.Basic;
      // The final branch, taken by Minimal or any other value, matches the field defaults below.
      if (display) { Width = 1.35F; Height = .43F; ButtonSize = .18F; }
      else if (layout == LiftControlLayout.Basic)
      { Width = .78F; Height = .96F; ButtonSize = .22F; }
      else if (layout == LiftControlLayout.Classic)
      { Width = .72F; Height = 1.1F; ButtonSize = .24F; }
      else if (layout == LiftControlLayout.SideBySide)
      { Width = 1.1F; Height = .8F; ButtonSize = .22F; }
      else { Width = .72F; Height = .82F; ButtonSize = .24F; }
    }

    /// <summary>
    /// Floats are compared exactly, and text, colour and label settings are ignored.
    /// </summary>
    internal bool GeometryEquals(LiftControlProfile p) =>
      p != null && Display == p.Display && Layout == p.Layout
      && Width == p.Width && Height == p.Height
      && ButtonSize == p.ButtonSize;

    internal bool Display;
    internal LiftControlLayout Layout;
    internal float Width = .72F, Height = .82F, TextSize = .10F,
      ButtonSize = .24F, HaloStrength = .30F;
    internal bool Readable = true, Halo = true, Outline = true,
      ShowStatus = true, ShowName = false;
    internal int Font = 0, Alignment = 1;
    internal uint TextColour = 0xEDD9AD, ActiveColour = 0xFFD17A;
    internal string Title = "LIFT", Alias = "";
  }

  internal static class LiftControlState
  {
    /// <summary>
    /// With count 3, Up holds for indices 0 and 1 and Down for 1 and 2; indices outside the list
    /// give false for both.
    /// </summary>
    internal static bool Up(int index, int count) =>
      index >= 0 && index < count - 1;

    internal static bool Down(int index, int count) =>
      index > 0 && index < count;

    /// <summary>
    /// Arrival counts only while moving and outside build or removal, when the target floor is the
    /// linked one and the heights agree within 1 cm.
    /// </summary>
    internal static bool Accepted(bool moving, bool building, bool removing,
      string target, string linkedFloor, float targetHeight, float floorHeight) =>
      moving && !building && !removing && !string.IsNullOrEmpty(target)
      && target == linkedFloor && Math.Abs(targetHeight - floorHeight) < .01F;

    /// <summary>
    /// Returns 1 when rising, -1 when falling, and 0 when stopped or when both heights are equal.
    /// </summary>
    internal static int Travel(bool moving, float from, float to) =>
      !moving ? 0 : to > from ? 1 : to < from ? -1 : 0;
  }
  }
