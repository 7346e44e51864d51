// Stand-in for Jotunn's managers (PrefabManager with its asset cache, PieceManager): not Jotunn's code. Cloned
// prefabs sit under an inactive holder so that they never wake; an added piece joins its table and the game's
// prefabs at once.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject holder;

        public static PrefabManager Instance { get; internal set; } = new PrefabManager();

        public static event Action OnPrefabsRegistered;

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!holder)
            {
                holder = new GameObject("_JotunnPrefabs");
                holder.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            clone.name = name;
            prefabs[name] = clone;
            return clone;
        }

        /// <summary>Jotunn's own prefabs first, then the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject prefab) && prefab) { return prefab; }
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>Raised by the host once the world's prefabs are up.</summary>
        internal static void RaisePrefabsRegistered()
        {
            if (OnPrefabsRegistered != null) { OnPrefabsRegistered(); }
        }

        public static class Cache
        {
            internal static readonly List<UnityEngine.Object> Assets = new List<UnityEngine.Object>();

            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                foreach (UnityEngine.Object asset in Assets)
                {
                    if (asset is T match && asset.name == name) { return match; }
                }
                return null;
            }
        }
    }

    public class PieceManager
    {
        private readonly HashSet<string> added = new HashSet<string>();

        public static PieceManager Instance { get; internal set; } = new PieceManager();

        /// <summary>False for a name already added or a piece table that does not exist.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject tablePrefab = PrefabManager.Instance.GetPrefab(customPiece.Config.PieceTable);
            PieceTable table = tablePrefab ? tablePrefab.GetComponent<PieceTable>() : null;
            if (!table || !added.Add(customPiece.PiecePrefab.name)) { return false; }
            Piece piece = customPiece.PiecePrefab.GetComponent<Piece>();
            piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), customPiece.Config.Category);
            piece.m_resources = customPiece.Config.Requirements.ConvertAll(requirement => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(requirement.Item).GetComponent<ItemDrop>(),
                m_amount = requirement.Amount,
                m_amountPerLevel = requirement.AmountPerLevel,
                m_recover = requirement.Recover
            }).ToArray();
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }
}
