// Stand-in for Valheim's items and inventories (ItemDrop, Vector2i, Inventory): not the game's code. An inventory
// is a grid of stacks; its owner hears of every change.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        /// <summary>A new stack of the same item: the shared data is shared.</summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;
    public Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() { return m_width; }

    public int GetHeight() { return m_height; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    /// <summary>Room counts the free part of stacks of the same item and every empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int room = 0;
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                ItemDrop.ItemData at = GetItemAt(x, y);
                if (at == null) { room += item.m_shared.m_maxStackSize; }
                else if (at.m_shared.m_name == item.m_shared.m_name) { room += Math.Max(0, at.m_shared.m_maxStackSize - at.m_stack); }
            }
        }
        return room >= (stack < 0 ? item.m_stack : stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Fills stacks of the same item first; what is left goes, as this item, into the first empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) { return false; }
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (ReferenceEquals(other, item) || other.m_shared.m_name != item.m_shared.m_name) { continue; }
            int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            if (moved <= 0) { continue; }
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Puts amount of the item onto slot x,y, empty or holding the same item with room; test only answers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool test)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) { return false; }
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || at.m_stack + amount > at.m_shared.m_maxStackSize)) { return false; }
        if (test) { return true; }
        if (at != null)
        {
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    /// <summary>A quick move of the whole stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) { return; }
        fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
    }

    /// <summary>A drag of amount of the item onto slot x,y.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (!AddItem(item, amount, x, y, false)) { return false; }
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    private void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) { m_inventory.Remove(item); }
        Changed();
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) { return new Vector2i(x, y); }
            }
        }
        return new Vector2i(-1, -1);
    }

    private void Changed()
    {
        if (m_onChanged != null) { m_onChanged(); }
    }
}
