// Stand-in for Jotunn, the mod library that registers the plug-in's pieces with the game, which can't be had here: only the
// members the plug-in calls, doing their work on the game's stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }
    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub, whereas Jotunn keeps them on the attribute and
        /// uses them to check mod compatibility between peers.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforcement, VersionStrictness versionStrictness) { }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public int Amount = 1;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here, whereas Jotunn uses it to mark the prefab so that its mock
        /// references get resolved to the game's real assets.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_icon = pieceConfig.Icon;
            Piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement { m_amount = r.Amount }).ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's scene has come up with its prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        GameObject m_container;

        static PrefabManager() => ObjectDB.Awoken += () => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Its own prefabs first, then the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out var own) && own) return own;
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>An empty prefab kept under a hidden, inactive container, so nothing on it wakes.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (!m_container)
            {
                m_container = new GameObject("_JotunnPrefabContainer");
                m_container.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(m_container.transform, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            m_prefabs[name] = prefab;
            return prefab;
        }

        public void RegisterToZNetScene(GameObject prefab)
        {
            if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        PieceManager() => ObjectDB.Awoken += () => m_pieces.ForEach(AddToGame);

        /// <summary>Puts the piece into the prefab scene and its table and category when the object database wakes.</summary>
        public void AddPiece(CustomPiece customPiece)
        {
            m_pieces.Add(customPiece);
        }

        void AddToGame(CustomPiece piece)
        {
            PrefabManager.Instance.RegisterToZNetScene(piece.PiecePrefab);
            RegisterPieceInPieceTable(piece.PiecePrefab, piece.PieceTable, piece.Category);
        }

        public PieceTable GetPieceTable(string name)
            => ObjectDB.instance ? ObjectDB.instance.m_pieceTables.FirstOrDefault(t => t.name == name || t.name == "_" + name + "PieceTable") : null;

        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            var table = GetPieceTable(pieceTable) ?? throw new Exception("Could not find piece table " + pieceTable);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            table.m_categories[prefab] = category;
        }

        /// <summary>Takes the piece out of its table and out of this manager.</summary>
        public void RemovePiece(string pieceName)
        {
            var piece = m_pieces.FirstOrDefault(p => p.PiecePrefab && p.PiecePrefab.name == pieceName)
                        ?? throw new Exception("Could not remove piece " + pieceName + ": not found");
            m_pieces.Remove(piece);
            var table = GetPieceTable(piece.PieceTable);
            if (table != null) { table.m_pieces.Remove(piece.PiecePrefab); table.m_categories.Remove(piece.PiecePrefab); }
        }
    }
}
