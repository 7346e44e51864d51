/*
 * Hides each registered ammunition barrel piece from the local player's build menu until that
 * player knows its ammunition family, and announces the unlock. RegisterPiece stores one piece per
 * AmmunitionKind. A postfix on PieceTable.UpdateAvailable removes those pieces from the available
 * lists and adds them back only when IsFamilyKnown is true for the player. A prefix and postfix
 * pair on Player.AddKnownItem compares whether the family was known before and after the call, and
 * on the change from unknown to known it rebuilds the menu through UpdateAvailablePiecesList and
 * shows a message.
 */
namespace DynamicStorageAmmunitionPiles
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    internal static class AmmunitionBarrelUnlocks
    {
        /// <summary>
        /// Keyed by family. Registering a second piece for the same kind replaces the first.
        /// </summary>
        private static readonly Dictionary<AmmunitionKind, Piece> FamilyPieces = new Dictionary<AmmunitionKind, Piece>();
        /// <summary>
        /// Private field read by reflection. If it is missing, the per-category lists are left as
        /// the game built them.
        /// </summary>
        private static readonly FieldInfo AvailableByCategoryField = AccessTools.Field(typeof(PieceTable), "m_availablePiecesByCategory");
        private static readonly MethodInfo UpdateAvailablePiecesMethod = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList", Type.EmptyTypes);

        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            // The prefix and postfix share Harmony's __state, so the postfix can tell a newly
            // learned family from one that was already known.
            MethodInfo addKnownItem = AccessTools.Method(typeof(Player), "AddKnownItem", new[] { typeof(ItemDrop.ItemData) });
            if (addKnownItem != null)
            {
                harmony.Patch(
                    addKnownItem,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(AmmunitionBarrelUnlocks), nameof(AddKnownItemPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(AmmunitionBarrelUnlocks), nameof(AddKnownItemPostfix))));
            }
            else
            {
                Jotunn.Logger.LogWarning("Could not install Ammunition Barrel discovery hook: Player.AddKnownItem(ItemData) was not found.");
            }

            MethodInfo updateAvailable = AccessTools.Method(
                typeof(PieceTable),
                "UpdateAvailable",
                new[] { typeof(HashSet<string>), typeof(Player), typeof(bool), typeof(bool) });
            if (updateAvailable != null)
            {
                harmony.Patch(
                    updateAvailable,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(AmmunitionBarrelUnlocks), nameof(PieceTableUpdateAvailablePostfix))));
            }
            else
            {
                Jotunn.Logger.LogWarning("Could not install Ammunition Barrel build-menu discovery hook: PieceTable.UpdateAvailable was not found.");
            }
        }

        internal static void RegisterPiece(AmmunitionKind kind, Piece piece)
        {
            if (!piece)
            {
                return;
            }

            FamilyPieces[kind] = piece;
        }

        private static void AddKnownItemPrefix(Player __instance, ItemDrop.ItemData item, ref bool __state)
        {
            // __state defaults to false for other players and for items that are not ammunition.
            // The postfix repeats the same checks and returns early for those.
            __state = false;
            if (!__instance || __instance != Player.m_localPlayer || item == null)
            {
                return;
            }

            AmmunitionKind kind;
            if (!AmmunitionCatalog.TryGetKind(item, out kind))
            {
                return;
            }

            __state = AmmunitionCatalog.IsFamilyKnown(__instance, kind);
        }

        private static void AddKnownItemPostfix(Player __instance, ItemDrop.ItemData item, bool __state)
        {
            if (!__instance || __instance != Player.m_localPlayer || item == null)
            {
                return;
            }

            AmmunitionKind kind;
            if (!AmmunitionCatalog.TryGetKind(item, out kind))
            {
                return;
            }

            // Only the change from unknown to known goes on. A family that was already known, or
            // is still unknown, stops here.
            if (__state || !AmmunitionCatalog.IsFamilyKnown(__instance, kind))
            {
                return;
            }

            RefreshBuildPieces(__instance);

            Piece piece;
            if (FamilyPieces.TryGetValue(kind, out piece) && piece)
            {
                // The message uses the piece's m_name as stored, so it shows whatever text that
                // field holds.
                __instance.Message(MessageHud.MessageType.Center, "New build piece: " + piece.m_name);
            }
        }

        /// <summary>
        /// __1 is Harmony's positional binding for the original's second argument, the Player.
        /// </summary>
        private static void PieceTableUpdateAvailablePostfix(PieceTable __instance, Player __1)
        {
            Player player = __1;
            if (!__instance || !player || player != Player.m_localPlayer)
            {
                return;
            }

            List<List<Piece>> availableByCategory = null;
            if (AvailableByCategoryField != null)
            {
                try
                {
                    availableByCategory = AvailableByCategoryField.GetValue(__instance) as List<List<Piece>>;
                }
                catch
                {
                }
            }

            foreach (KeyValuePair<AmmunitionKind, Piece> pair in FamilyPieces)
            {
                Piece piece = pair.Value;
                // Pieces that do not belong to this table are skipped, so other tables are left
                // alone.
                if (!piece || !piece.gameObject || !__instance.m_pieces.Contains(piece.gameObject))
                {
                    continue;
                }

                // Removes first and without condition, so repeated calls never add duplicates and
                // an unknown family stays hidden whatever the game method added.
                __instance.m_availablePieces.Remove(piece);
                __instance.m_enabledPieces.Remove(piece);
                if (availableByCategory != null)
                {
                    foreach (List<Piece> category in availableByCategory)
                    {
                        if (category != null)
                        {
                            category.Remove(piece);
                        }
                    }
                }

                if (!AmmunitionCatalog.IsFamilyKnown(player, pair.Key))
                {
                    continue;
                }

                // A piece added back goes to the end of each list, so its menu position can differ
                // from its place in m_pieces.
                __instance.m_availablePieces.Add(piece);
                __instance.m_enabledPieces.Add(piece);
                if (availableByCategory != null)
                {
                    // The category list is found by the piece's category position in m_categories.
                    // An index outside the reflected list is skipped.
                    int categoryIndex = __instance.m_categories.IndexOf(piece.m_category);
                    if (categoryIndex >= 0 && categoryIndex < availableByCategory.Count)
                    {
                        List<Piece> category = availableByCategory[categoryIndex];
                        if (category != null && !category.Contains(piece))
                        {
                            category.Add(piece);
                        }
                    }
                }
            }
        }

        private static void RefreshBuildPieces(Player player)
        {
            if (!player || UpdateAvailablePiecesMethod == null)
            {
                return;
            }

            try
            {
                // Invoked with no arguments because the method takes none. Reflection wraps any
                // exception, so GetBaseException is used to log the inner error.
                UpdateAvailablePiecesMethod.Invoke(player, null);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Could not refresh Ammunition Barrel discovery list: " + ex.GetBaseException().Message);
            }
        }
    }
}
