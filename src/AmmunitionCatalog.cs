/*
 * Keeps a fixed list of vanilla ammunition prefab names with display names and a kind. Initialize
 * copies into a lookup only those whose prefab exists and carries an ItemDrop. Every lookup first
 * normalizes the name and then consults that lookup, so nothing counts as supported until
 * Initialize has run. Kind queries, display names, prefab retrieval, stack size and
 * player-knowledge checks all build on it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// One immutable catalog entry. Its fields are set once by the constructor.
    /// </summary>
    internal sealed class AmmunitionDefinition
    {
        internal readonly string PrefabName;
        internal readonly string DisplayName;
        internal readonly AmmunitionKind Kind;

        internal AmmunitionDefinition(string prefabName, string displayName, AmmunitionKind kind)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            Kind = kind;
        }
    }

    internal static class AmmunitionCatalog
    {
        // Vanilla ammunition prefabs recognized by the barrel, with display names and ammunition family.
        private static readonly AmmunitionDefinition[] Candidates =
        {
            new AmmunitionDefinition("ArrowWood", "Wood arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowFlint", "Flinthead arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowBronze", "Bronzehead arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowFire", "Fire arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowIron", "Ironhead arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowPoison", "Poison arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowObsidian", "Obsidian arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowFrost", "Frost arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowSilver", "Silver arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowNeedle", "Needle arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowCarapace", "Carapace arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowCharred", "Charred arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("ArrowBloodGold", "Bloodgold arrow", AmmunitionKind.Arrow),
            new AmmunitionDefinition("BoltBone", "Bone bolt", AmmunitionKind.CrossbowBolt),
            new AmmunitionDefinition("BoltIron", "Iron bolt", AmmunitionKind.CrossbowBolt),
            new AmmunitionDefinition("BoltBlackmetal", "Black metal bolt", AmmunitionKind.CrossbowBolt),
            new AmmunitionDefinition("BoltCarapace", "Carapace bolt", AmmunitionKind.CrossbowBolt),
            new AmmunitionDefinition("BoltCharred", "Charred bolt", AmmunitionKind.CrossbowBolt),
            new AmmunitionDefinition("BoltBloodGold", "Bloodgold bolt", AmmunitionKind.CrossbowBolt),
            new AmmunitionDefinition("TurretBoltWood", "Wooden missile", AmmunitionKind.BallistaMissile),
            new AmmunitionDefinition("TurretBolt", "Black metal missile", AmmunitionKind.BallistaMissile),
            new AmmunitionDefinition("TurretBoltFlametal", "Flametal missile", AmmunitionKind.BallistaMissile),
            new AmmunitionDefinition("TurretBoltBloodgold", "Bloodgold missile", AmmunitionKind.BallistaMissile),
            new AmmunitionDefinition("TurretBoltBone", "Bone missile", AmmunitionKind.BallistaMissile),
        };

        /// <summary>
        /// Keys are case-sensitive ordinal prefab names.
        /// </summary>
        private static readonly Dictionary<string, AmmunitionDefinition> Supported =
            new Dictionary<string, AmmunitionDefinition>(StringComparer.Ordinal);
        internal static int SupportedCount { get { return Supported.Count; } }

        internal static void Initialize()
        {
            // Clearing first makes a repeated Initialize rebuild the set from scratch.
            Supported.Clear();
            foreach (AmmunitionDefinition candidate in Candidates)
            {
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(candidate.PrefabName);
                // Entries whose prefab is missing or lacks an ItemDrop are skipped and stay
                // unsupported.
                if (!prefab || !prefab.GetComponent<global::ItemDrop>())
                {
                    Jotunn.Logger.LogWarning("Ammunition prefab not found or not an ItemDrop: " + candidate.PrefabName);
                    continue;
                }

                // Indexer assignment means a repeated name would overwrite the earlier entry
                // instead of throwing.
                Supported[candidate.PrefabName] = candidate;
            }

            Jotunn.Logger.LogInfo("Ammunition catalog initialized: " + Supported.Count + "/" +
                Candidates.Length + " supported vanilla ammunition prefabs found.");
        }

        internal static bool IsSupported(string prefabName)
        {
            prefabName = NormalizePrefabName(prefabName);
            return !string.IsNullOrEmpty(prefabName) && Supported.ContainsKey(prefabName);
        }

        internal static bool TryGetKind(string prefabName, out AmmunitionKind kind)
        {
            prefabName = NormalizePrefabName(prefabName);
            if (!string.IsNullOrEmpty(prefabName) && Supported.TryGetValue(prefabName, out AmmunitionDefinition definition))
            {
                kind = definition.Kind;
                return true;
            }

            // The out value is Arrow on failure, so callers must check the return value rather
            // than the kind.
            kind = AmmunitionKind.Arrow;
            return false;
        }

        internal static bool TryGetKind(global::ItemDrop.ItemData item, out AmmunitionKind kind)
        {
            // Uses the item's drop prefab name. An item without one resolves to null and is
            // reported as unknown.
            return TryGetKind(PrefabName(item), out kind);
        }

        internal static bool IsKind(string prefabName, AmmunitionKind kind)
        {
            return TryGetKind(prefabName, out AmmunitionKind found) && found == kind;
        }


        /// <summary>
        /// Returns true if the player knows any supported item of the given kind, matched by the
        /// shared item name from its ItemDrop.
        /// </summary>
        internal static bool IsFamilyKnown(Player player, AmmunitionKind kind)
        {
            if (!player) return false;

            foreach (AmmunitionDefinition definition in Supported.Values)
            {
                if (definition.Kind != kind) continue;
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(definition.PrefabName);
                global::ItemDrop itemDrop = prefab ? prefab.GetComponent<global::ItemDrop>() : null;
                string itemName = itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null
                    ? itemDrop.m_itemData.m_shared.m_name
                    : null;
                if (!string.IsNullOrEmpty(itemName) && player.IsMaterialKnown(itemName)) return true;
            }

            return false;
        }

        internal static string FamilyDisplayName(AmmunitionKind kind)
        {
            if (kind == AmmunitionKind.CrossbowBolt) return "crossbow bolts";
            if (kind == AmmunitionKind.BallistaMissile) return "Ballista missiles";
            return "arrows";
        }

        internal static string DisplayName(string prefabName)
        {
            prefabName = NormalizePrefabName(prefabName);
            // Unknown names come back normalized, or null, rather than as a display name.
            if (string.IsNullOrEmpty(prefabName) || !Supported.TryGetValue(prefabName, out AmmunitionDefinition definition))
                return prefabName;

            return definition.DisplayName;
        }

        internal static GameObject GetPrefab(string prefabName)
        {
            prefabName = NormalizePrefabName(prefabName);
            // Only catalog entries are fetched. Other names return null even if a prefab with that
            // name exists.
            if (!IsSupported(prefabName)) return null;
            return Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
        }

        internal static int GetMaxStackSize(string prefabName)
        {
            GameObject prefab = GetPrefab(prefabName);
            global::ItemDrop itemDrop = prefab ? prefab.GetComponent<global::ItemDrop>() : null;
            // Falls back to 100 when the prefab or its item data is unavailable.
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                return 100;
            // The result is at least 1, so fill calculations can divide by it.
            return Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
        }

        internal static string PrefabName(global::ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item.m_dropPrefab) return NormalizePrefabName(item.m_dropPrefab.name);
            return null;
        }

        /// <summary>
        /// For example, "ArrowWood (Clone)" loses its suffix and is trimmed to "ArrowWood".
        /// "ArrowWood(Clone) " keeps the suffix, because the trailing space makes the EndsWith
        /// check fail. A whitespace-only string becomes empty rather than null.
        /// </summary>
        internal static string NormalizePrefabName(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            if (value.EndsWith("(Clone)", StringComparison.Ordinal))
                value = value.Substring(0, value.Length - "(Clone)".Length);
            return value.Trim();
        }
    }
}
