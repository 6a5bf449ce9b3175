// Stand-in for the modding library's custom pieces: CustomPiece and PieceManager, which registers a
// piece's prefab in the scene and on its piece table with its name, description, category and cost.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal PieceConfig Config { get; }

        /// <summary>
        /// The fixReference argument is ignored in this stub. In Jotunn it marks the prefab so that
        /// its mock references are resolved.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
            Config = pieceConfig;
        }

        public override string ToString() => PiecePrefab ? PiecePrefab.name : "(no prefab)";
    }
}

namespace Jotunn.Managers
{
    public class PieceManager
    {
        static PieceManager instance;
        public static PieceManager Instance => instance ?? (instance = new PieceManager());
        static PieceManager() { EngineLoop.Resetting += () => instance = null; }

        readonly List<CustomPiece> pieces = new List<CustomPiece>();
        readonly Dictionary<string, Piece.PieceCategory> categories = new Dictionary<string, Piece.PieceCategory>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || !customPiece.Piece || customPiece.Config == null)
            {
                Logger.LogError("Custom piece " + customPiece + " has no prefab with a Piece, or no config.");
                return false;
            }
            var prefab = customPiece.PiecePrefab;
            if (pieces.Any(p => p.PiecePrefab.name == prefab.name))
            {
                Logger.LogWarning("Custom piece " + prefab.name + " already exists.");
                return false;
            }
            // This stub registers the piece at once and fails when ZNetScene or the table does not
            // exist yet. Jotunn instead keeps the piece and adds it to the scene and its piece
            // table later, once the game has loaded them.
            var scene = ZNetScene.instance;
            var tableObject = scene ? scene.GetPrefab(customPiece.Config.PieceTable ?? "") : null;
            var table = tableObject ? tableObject.GetComponent<PieceTable>() : null;
            if (!table)
            {
                Logger.LogWarning("Piece table " + customPiece.Config.PieceTable + " for " + prefab.name + " not found.");
                return false;
            }
            Apply(customPiece.Piece, customPiece.Config);
            pieces.Add(customPiece);
            scene.Register(prefab);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            return true;
        }

        void Apply(Piece piece, PieceConfig config)
        {
            if (config.Name != null) piece.m_name = config.Name;
            if (config.Description != null) piece.m_description = config.Description;
            if (!string.IsNullOrEmpty(config.Category)) piece.m_category = AddPieceCategory(config.Category);
            var requirements = new List<Piece.Requirement>();
            foreach (var need in config.Requirements ?? new RequirementConfig[0])
            {
                var item = PrefabManager.Instance.GetPrefab(need.Item);
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                if (!drop) { Logger.LogWarning("Requirement item " + need.Item + " for " + config.Name + " not found."); continue; }
                requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = need.Amount, m_amountPerLevel = need.AmountPerLevel, m_recover = need.Recover });
            }
            piece.m_resources = requirements.ToArray();
        }

        /// <summary>The game's category of that name, or a new value after the game's own ones.</summary>
        Piece.PieceCategory AddPieceCategory(string name)
        {
            var found = GetPieceCategory(name);
            if (found.HasValue) return found.Value;
            int next = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Where(v => v < (int)Piece.PieceCategory.All)
                .Concat(categories.Values.Cast<int>()).Max() + 1;
            return categories[name] = (Piece.PieceCategory)next;
        }

        public Piece.PieceCategory? GetPieceCategory(string name)
        {
            if (categories.TryGetValue(name, out var custom)) return custom;
            if (Enum.TryParse(name, false, out Piece.PieceCategory vanilla) && Enum.IsDefined(typeof(Piece.PieceCategory), vanilla)) return vanilla;
            return null;
        }
    }
}
