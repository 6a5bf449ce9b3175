/*
 * Manages a lift's floor list, where each floor has a name, a height and an id that is either
 * "ground" or 32 hex digits. Parse reads stored ';'-separated rows and gives id-less rows a
 * hash-based id. Normalize then repairs the result into an ascending list with ground first,
 * centimetre heights, 0.25 m spacing and caps on height and count. Serialize writes id|name|height
 * rows that Parse reads back. TryEdit is the strict path for edits and rejects the whole table on
 * any bad row instead of repairing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace DynamicPlatforms
{
  internal sealed class LiftFloor
  {
    internal LiftFloor(string name, float height, string id = null)
    { Name = name; Height = height;
      // A floor built at exactly 0 with no id becomes "ground"; any other gets a new 32-digit
      // GUID.
      Id = id ?? (height == 0 ? "ground" : Guid.NewGuid().ToString("N")); }
    internal string Name;
    internal string Id;
    internal float Height;
  }

  internal static class LiftFloors
  {
    internal const string GroundName = "Ground";
    internal static string Clean(string name)
    {
      if (string.IsNullOrEmpty(name)) return "";
      var sb = new StringBuilder();
      foreach (char c in name.Trim())
        if (c != '|' && c != ';' && !char.IsControl(c)) sb.Append(c);
      string s = sb.ToString().Trim();
      return s.Length <= 24 ? s : s.Substring(0, 24);
    }
    internal static List<LiftFloor> Parse(string text)
    {
      var floors = new List<LiftFloor>();
      if (!string.IsNullOrEmpty(text))
        foreach (var entry in text.Split(';'))
        {
          var row = entry.Split('|');
          if (row.Length != 2 && row.Length != 3) continue;
          float h;
          if (float.TryParse(row[row.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out h)
            && !float.IsNaN(h) && !float.IsInfinity(h))
          {
            string n = Clean(row[row.Length - 2]);
            // Two-field rows hash their name and height, so the same row gets the same id on every
            // load.
            string id = row.Length == 3 ? row[0] : LegacyId(n, h);
            if (ValidId(id)) floors.Add(new LiftFloor(n, h, id));
          }
        }
      return Normalize(floors, PlatformLimits.MaxHeight.Max,
        Mathf.RoundToInt(PlatformLimits.MaxFloors.Max));
    }
    internal static List<LiftFloor> Normalize(List<LiftFloor> floors,
      float maxHeight, int maxFloors)
    {
      var result = new List<LiftFloor>();
      var zero = floors.FirstOrDefault(f => Mathf.Abs(f.Height) < .01F);
      // Ground is always the first entry, with id "ground"; it takes the name of a floor within 1
      // cm of zero if that floor has one.
      result.Add(new LiftFloor(zero != null && zero.Name.Length > 0
          ? zero.Name : GroundName, 0));
      // Heights below 0.25, including zero and negatives, and heights above the limit are dropped;
      // the rest are visited in ascending order.
      foreach (var floor in floors.Where(f => f.Height >= .25F
        && f.Height <= maxHeight + .001F).OrderBy(f => f.Height))
      {
        // The count includes ground, so maxFloors 3 keeps ground plus two floors.
        if (result.Count >= maxFloors) break;
        // Floors at 3 and 3.1 keep only 3; the test uses the unrounded height against the stored
        // rounded ones.
        if (result.Any(f => Mathf.Abs(f.Height - floor.Height) < .25F)) continue;
        float height = Mathf.Round(floor.Height * 100F) / 100F;
        // A repeated id, including a second "ground", is dropped.
        if (result.Any(f => f.Id == floor.Id)) continue;
        // An unnamed floor is named after the number of floors already kept, so the third entry
        // becomes "Floor 2".
        result.Add(new LiftFloor(floor.Name.Length > 0 ? floor.Name
          : "Floor " + result.Count.ToString(), height, floor.Id));
      }
      return result;
    }
    internal static string Serialize(List<LiftFloor> floors)
    {
      return string.Join(";", floors.Select(f => f.Id + "|" + Clean(f.Name) + "|"
        + f.Height.ToString("0.###", CultureInfo.InvariantCulture)).ToArray());
    }
    static bool ValidId(string id)
    {
      if (id == "ground") return true;
      // Uri.IsHexDigit accepts both upper and lower case.
      return id.Length == 32 && id.All(Uri.IsHexDigit);
    }
    static string LegacyId(string name, float height)
    {
      if (Mathf.Abs(height) < .01F) return "ground";
      // The first 16 hash bytes give 32 lowercase hex digits, so the id passes ValidId.
      using (var sha = SHA256.Create())
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(name + "|"
          + height.ToString("R", CultureInfo.InvariantCulture))).Take(16)
          .Select(b => b.ToString("x2")));
    }
    internal static int IndexById(List<LiftFloor> floors, string id)
    { return floors.FindIndex(f => f.Id == id); }
    internal static bool TryEdit(string text, List<LiftFloor> previous,
      float maxHeight, int maxFloors, out List<LiftFloor> result, out string error)
    {
      result = new List<LiftFloor>();
      error = "Invalid floor table. No changes were saved.";
      // The generic error stays unless a more specific check replaces it.
      if (string.IsNullOrEmpty(text) || text.Length > 16384) return false;
      foreach (string entry in text.Split(';'))
      {
        var row = entry.Split('|');
        float h;
        // Each row needs three fields, a valid id not seen earlier in the text, and a finite,
        // non-negative height.
        if (row.Length != 3 || !ValidId(row[0])
          || !float.TryParse(row[2], NumberStyles.Float, CultureInfo.InvariantCulture, out h)
          || float.IsNaN(h) || float.IsInfinity(h) || h < 0f
          || result.Any(f => f.Id == row[0])) return false;
        string name = Clean(row[1]);
        if (name.Length == 0) return false;
        h = Mathf.Round(h * 100f) / 100f;
        // Ground must round to 0 and every other floor to at least 0.25, so 0.244 rounds to 0.24
        // and is rejected.
        if (row[0] == "ground" ? h != 0f : h < .25f) return false;
        var original = previous.FirstOrDefault(f => f.Id == row[0]);
        // A height above the limit passes only when the same id already had it, so an existing
        // tall floor can still be renamed.
        if (h > maxHeight + .001f && (original == null || Mathf.Abs(original.Height - h) > .001f))
        { error = "That changed height exceeds the server limit."; return false; }
        // Spacing is checked against earlier rows in the text, so each pair is compared once.
        if (result.Any(f => Mathf.Abs(f.Height - h) < .25f))
        { error = "Floors must be at least 0.25 m apart."; return false; }
        result.Add(new LiftFloor(name, h, row[0]));
      }
      if (!result.Any(f => f.Id == "ground")) return false;
      if (result.Count > maxFloors)
      {
        // An over-limit table is accepted only if it has no more floors than before and no new
        // ids, so it can be edited or trimmed but not grown.
        if (result.Count > previous.Count ||
          result.Any(f => previous.All(p => p.Id != f.Id)))
        { error = "The server floor limit has been reached.";
          return false; }
      }
      // Rows may arrive in any order, so they are sorted by height at the end.
      result = result.OrderBy(f => f.Height).ToList();
      error = "";
      return true;
    }
    internal static int Nearest(List<LiftFloor> floors, float height)
    {
      int best = 0;
      float err = float.MaxValue;
      for (int i = 0; i < floors.Count; i++)
      {
        float e = Mathf.Abs(floors[i].Height - height);
        // The strict comparison keeps the earlier index on a tie.
        if (e < err) { err = e; best = i; }
      }
      return best;
    }
    internal static int IndexOf(List<LiftFloor> floors, string name)
    {
      var hits = floors.Select((f, i) => new { f, i })
        .Where(x => string.Equals(x.f.Name, name, StringComparison.OrdinalIgnoreCase))
        .ToList();
      // A missing name or one shared by several floors (ignoring case) gives -1.
      return hits.Count == 1 ? hits[0].i : -1;
    }
  }
}
