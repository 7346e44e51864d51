/*
 * Guards the inventory entry points of barrels that have an AmmunitionBarrelStorage with Harmony
 * prefixes on Inventory's check, add and move methods. Each prefix asks
 * AmmunitionBarrelStorage.ForInventory whether the target inventory belongs to a barrel. If it
 * does not, or if the barrel allows the item, the prefix returns true and the game method runs
 * unchanged. Otherwise the prefix returns false to skip the game method, and sets __result to
 * false where the method returns bool. Real add and move attempts also show the player a throttled
 * rejection message, and a rejected move puts the item back into its source inventory if it has
 * gone missing.
 */
namespace DynamicStorageAmmunitionPiles
{
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;

    // The prefab's Container cannot express a per-prefab allow-list, so the inventory
    // insertion/move entry points are guarded here.
    internal static class AmmunitionBarrelInventoryPatches
    {
        /// <summary>
        /// Returns true only if all six hooks were patched. Because `&amp;=` always evaluates its
        /// right side, a missing overload does not stop the remaining hooks from being tried, so a
        /// partial install is possible and shows up only as warnings and a false result.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            bool installed = true;
            if (harmony == null)
            {
                return false;
            }

            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }), nameof(CanAddItemData));
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "CanAddItem", new[] { typeof(GameObject), typeof(int) }), nameof(CanAddPrefab));
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }), nameof(AddItemData));
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }), nameof(AddItemAt));
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) }), nameof(MoveItemToThisSimple));
            installed &= PatchPrefix(harmony, AccessTools.Method(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }), nameof(MoveItemToThisAt));
            return installed;
        }

        /// <summary>
        /// The prefix is looked up by name in this class, so each nameof argument must match a
        /// static method here. Harmony binds the prefix's parameters by name: __instance, __result,
        /// and the original method's own parameter names such as item, prefab and fromInventory.
        /// </summary>
        private static bool PatchPrefix(Harmony harmony, MethodBase target, string prefixName)
        {
            if (target == null)
            {
                Jotunn.Logger.LogWarning("An Ammunition Barrel inventory restriction hook was not found in this Valheim build.");
                return false;
            }

            // PatchPrefix gets `prefix` from this reflection lookup and passes it to Harmony. A
            // Patch exception is logged and counted as a failure instead of aborting the rest of
            // Install.
            MethodInfo prefix = AccessTools.Method(typeof(AmmunitionBarrelInventoryPatches), prefixName);
            try
            {
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Ammunition Barrel restriction hook failed: " + ex.Message);
                return false;
            }
        }

        // bool Inventory.CanAddItem(ItemData item, int stack = -1)
        private static bool CanAddItemData(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // CanAddItem is only a query, so this prefix rejects silently without calling
            // NotifyRejected. The stack argument is not bound and plays no part in the decision.
            AmmunitionBarrelStorage storage = AmmunitionBarrelStorage.ForInventory(__instance);
            if (!storage || storage.Allows(item))
            {
                return true;
            }

            // When a Harmony prefix returns false, the original method is skipped and the caller
            // sees this __result.
            __result = false;
            return false;
        }

        // bool Inventory.CanAddItem(GameObject prefab, int stack = -1)
        private static bool CanAddPrefab(Inventory __instance, GameObject prefab, ref bool __result)
        {
            // AllowsPrefab(GameObject) returns false for a null prefab, so a null prefab is
            // rejected for any inventory that is registered as a barrel.
            AmmunitionBarrelStorage storage = AmmunitionBarrelStorage.ForInventory(__instance);
            if (!storage || storage.AllowsPrefab(prefab))
            {
                return true;
            }

            __result = false;
            return false;
        }

        // bool Inventory.AddItem(ItemData item)
        private static bool AddItemData(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            AmmunitionBarrelStorage storage = AmmunitionBarrelStorage.ForInventory(__instance);
            if (!storage || storage.Allows(item))
            {
                return true;
            }

            // This is an actual insert attempt, so the player is told why it failed.
            // NotifyRejected limits these messages to one per 0.6 seconds.
            storage.NotifyRejected(AmmunitionCatalog.PrefabName(item));
            __result = false;
            return false;
        }

        // bool Inventory.AddItem(ItemData item, int amount, int x, int y, bool test)
        private static bool AddItemAt(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only item is bound. Amount, position and the test flag are ignored, so a test-only
            // call with a disallowed item is also rejected and also triggers the message.
            AmmunitionBarrelStorage storage = AmmunitionBarrelStorage.ForInventory(__instance);
            if (!storage || storage.Allows(item))
            {
                return true;
            }

            storage.NotifyRejected(AmmunitionCatalog.PrefabName(item));
            __result = false;
            return false;
        }

        // Inventory.MoveItemToThis moves items between inventories. For an incompatible item
        // the move is skipped, and the item is put back into the source inventory if it is
        // no longer there.
        private static bool MoveItemToThisSimple(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            AmmunitionBarrelStorage storage = AmmunitionBarrelStorage.ForInventory(__instance);
            // A move from the barrel's own inventory back into itself always passes, so existing
            // contents, including mixed ones, can be rearranged. Only moves coming in from another
            // inventory are filtered.
            if (storage == null || ReferenceEquals(fromInventory, __instance) || storage.Allows(item))
            {
                return true;
            }

            // The game method is skipped after this call, so the item does not reach the barrel.
            RejectMoveAndRestore(storage, fromInventory, item);
            return false;
        }

        private static bool MoveItemToThisAt(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            AmmunitionBarrelStorage storage = AmmunitionBarrelStorage.ForInventory(__instance);
            if (storage == null || ReferenceEquals(fromInventory, __instance) || storage.Allows(item))
            {
                return true;
            }

            RejectMoveAndRestore(storage, fromInventory, item);
            return false;
        }

        private static void RejectMoveAndRestore(AmmunitionBarrelStorage storage, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // Unity's bool conversion on the component, so a destroyed storage gives no message,
            // but the restore below still runs.
            if (storage)
            {
                storage.NotifyRejected(AmmunitionCatalog.PrefabName(item));
            }

            // Only restore if the item is no longer in the source inventory.
            if (fromInventory == null || item == null)
            {
                return;
            }

            // Checks by reference and not by equal contents. If the item is still in the source
            // inventory it has not been lost, and adding it again would duplicate it.
            if (ContainsReference(fromInventory, item))
            {
                return;
            }

            try
            {
                // The old grid position is kept only for the log. AddItem(item) picks its own
                // slot, which can be a different one.
                Vector2i previous = item.m_gridPos;
                if (fromInventory.AddItem(item))
                {
                    Jotunn.Logger.LogInfo($"Rejected incompatible Ammunition Barrel swap and restored '{AmmunitionCatalog.PrefabName(item)}' " +
                        $"to the source inventory (previous grid {previous.x},{previous.y}).");
                }
                else
                {
                    Jotunn.Logger.LogError($"Rejected incompatible Ammunition Barrel swap but could not restore '{AmmunitionCatalog.PrefabName(item)}' to the source inventory. Leave the inventories open and report this log before moving more items.");
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Rejected incompatible Ammunition Barrel swap restoration failed: " + ex);
            }
        }

        /// <summary>
        /// Returns false for a null inventory, a null item or a null item list, so
        /// RejectMoveAndRestore then goes on to try the restore.
        /// </summary>
        private static bool ContainsReference(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item == null)
            {
                return false;
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null)
            {
                return false;
            }

            foreach (ItemDrop.ItemData candidate in items)
            {
                if (ReferenceEquals(candidate, item))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
