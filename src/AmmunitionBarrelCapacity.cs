using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// Gives a placed barrel the grid of the server slot capacity. A stored stack is never cut off: while one lies
    /// outside the capacity's grid, the barrel keeps the safe grid and its hover text warns.
    /// </summary>
    internal sealed class AmmunitionBarrelCapacity : MonoBehaviour
    {
        /// <summary>
        /// Not a listed capacity, so GetSafeStorageGrid gives 8x10, which holds every listed layout.
        /// </summary>
        private const int SafeCapacity = 80;
        private static readonly List<AmmunitionBarrelCapacity> Live = new List<AmmunitionBarrelCapacity>();
        private static readonly FieldInfo InventoryWidthField = AccessTools.Field(typeof(Inventory), "m_width");
        private static readonly FieldInfo InventoryHeightField = AccessTools.Field(typeof(Inventory), "m_height");

        /// <summary>
        /// 20 is used only when no plugin instance exists.
        /// </summary>
        private static int Capacity
        {
            get
            {
                var plugin = DynamicStorageAmmunitionPilesPlugin.Current;
                return plugin != null ? plugin.BarrelStorageCapacity : 20;
            }
        }

        internal string SafetyWarning
        {
            get
            {
                int beyond = CountStacksBeyondCapacity();
                if (beyond == 0)
                {
                    return String.Empty;
                }
                return "\n<color=#FF6B6B><b>" + beyond + " stack(s) lie beyond the " + Capacity + "-slot capacity.</b></color>"
                    + "\n<color=#AAB4BC>Take them out; the barrel keeps room for them until then.</color>";
            }
        }

        internal string DebugStatus
        {
            get
            {
                Inventory inventory = GetInventory();
                string grid = inventory != null ? inventory.GetWidth() + "x" + inventory.GetHeight() : "none";
                int stacks = inventory != null ? inventory.GetAllItems().Count : 0;
                return "\n<color=#8AD7FF>Storage debug:</color> <color=#FFFFFF>capacity " + Capacity + " · grid " + grid
                    + " · stacks " + stacks + " · protection " + (AmmunitionBarrelCapacityPatches.ProtectionAvailable ? "on" : "off") + "</color>";
            }
        }

        private void Awake()
        {
            Live.Add(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        /// <summary>
        /// Once the stacks beyond the capacity are taken out, the barrel returns to the capacity's grid.
        /// </summary>
        private void Update()
        {
            Inventory inventory = GetInventory();
            if (inventory != null && inventory.GetWidth() * inventory.GetHeight() > Capacity && CountStacksBeyondCapacity() == 0)
            {
                Apply();
            }
        }

        /// <summary>
        /// Applies the current capacity to every live barrel. A destroyed barrel drops out.
        /// </summary>
        internal static void RefreshAll()
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (!Live[i])
                {
                    Live.RemoveAt(i);
                    continue;
                }
                Live[i].Apply();
            }
        }

        /// <summary>
        /// Without the load protection the prefab's fixed grid stays, since a smaller grid would lose stacks on the
        /// next load.
        /// </summary>
        internal void Apply()
        {
            if (!AmmunitionBarrelCapacityPatches.ProtectionAvailable)
            {
                return;
            }
            int width;
            int height;
            DynamicStorageAmmunitionPilesPlugin.GetStorageGrid(Capacity, out width, out height);
            if (CountStacksBeyondCapacity() > 0)
            {
                DynamicStorageAmmunitionPilesPlugin.GetSafeStorageGrid(SafeCapacity, out width, out height);
            }
            SetGrid(width, height);
        }

        /// <summary>
        /// Widens the grid before the saved stacks are placed, so that none falls outside it and is lost.
        /// </summary>
        internal void PrepareForLoad()
        {
            int width;
            int height;
            DynamicStorageAmmunitionPilesPlugin.GetSafeStorageGrid(SafeCapacity, out width, out height);
            SetGrid(width, height);
        }

        private Inventory GetInventory()
        {
            Container container = GetComponent<Container>();
            return container ? container.GetInventory() : null;
        }

        private int CountStacksBeyondCapacity()
        {
            Inventory inventory = GetInventory();
            if (inventory == null)
            {
                return 0;
            }
            int width;
            int height;
            DynamicStorageAmmunitionPilesPlugin.GetStorageGrid(Capacity, out width, out height);
            int beyond = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_gridPos.x >= width || item.m_gridPos.y >= height)
                {
                    beyond++;
                }
            }
            return beyond;
        }

        /// <summary>
        /// The grid is set on the runtime Container and on its inventory; a barrel without an inventory, such as a
        /// placement ghost, is left alone.
        /// </summary>
        private void SetGrid(int width, int height)
        {
            Container container = GetComponent<Container>();
            Inventory inventory = container ? container.GetInventory() : null;
            if (inventory == null || InventoryWidthField == null || InventoryHeightField == null)
            {
                return;
            }
            container.m_width = width;
            container.m_height = height;
            InventoryWidthField.SetValue(inventory, width);
            InventoryHeightField.SetValue(inventory, height);
        }
    }

    /// <summary>
    /// Keeps stored stacks safe while the barrel grid follows the slot setting: a barrel's saved stacks are loaded
    /// into the safe grid, and the capacity is applied after them.
    /// </summary>
    internal static class AmmunitionBarrelCapacityPatches
    {
        internal static bool ProtectionAvailable { get; private set; }

        internal static bool Install(Harmony harmony)
        {
            ProtectionAvailable = false;
            if (harmony == null)
            {
                return false;
            }

            MethodInfo load = AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes);
            if (load == null)
            {
                Jotunn.Logger.LogWarning("Container.Load() not found; Ammunition Barrels keep a fixed 10x10 grid.");
                return false;
            }

            try
            {
                harmony.Patch(
                    load,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(AmmunitionBarrelCapacityPatches), nameof(LoadPrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(AmmunitionBarrelCapacityPatches), nameof(LoadPostfix))));
                ProtectionAvailable = true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Could not install Ammunition Barrel storage protection: " + ex.Message);
            }
            return ProtectionAvailable;
        }

        private static void LoadPrefix(Container __instance)
        {
            AmmunitionBarrelCapacity capacity = __instance.GetComponent<AmmunitionBarrelCapacity>();
            if (capacity)
            {
                capacity.PrepareForLoad();
            }
        }

        private static void LoadPostfix(Container __instance)
        {
            AmmunitionBarrelCapacity capacity = __instance.GetComponent<AmmunitionBarrelCapacity>();
            if (capacity)
            {
                capacity.Apply();
            }
        }
    }
}
