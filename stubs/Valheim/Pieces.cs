// Stand-in for Valheim's build pieces (Piece, PieceTable, WearNTear, Container): not the game's code. A piece
// table lists what the player can build; a container keeps its inventory on its ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    internal long m_creator;

    public enum PieceCategory
    {
        Misc,
        Crafting,
        Furniture
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    /// <summary>The game calls this on the piece it has just placed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<Piece> m_enabledPieces = new List<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    /// <summary>Rebuilds the lists with each piece whose requirements' materials the player knows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_enabledPieces.Clear();
        m_availablePiecesByCategory = m_categories.ConvertAll(category => new List<Piece>());
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (!noPlacementCost && !Array.TrueForAll(piece.m_resources, requirement => player.IsMaterialKnown(requirement.m_resItem.m_itemData.m_shared.m_name))) { continue; }
            m_availablePieces.Add(piece);
            m_enabledPieces.Add(piece);
            int category = m_categories.IndexOf(piece.m_category);
            if (category >= 0) { m_availablePiecesByCategory[category].Add(piece); }
        }
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_autoCreateFragments = true;
}

public class Container : MonoBehaviour
{
    private const string ItemsKey = "items";
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;

    /// <summary>A container without a ZDO, such as a placement ghost, has no inventory.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) { return; }
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name;
    }

    /// <summary>Puts the stacks saved on the ZDO back on their slots; a stack whose slot lies outside the grid is lost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        m_loading = true;
        foreach (string saved in m_nview.GetZDO().GetString(ItemsKey, "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = saved.Split(',');
            ItemDrop.ItemData item = GameHost.NewItem(parts[0], int.Parse(parts[1]));
            m_inventory.AddItem(item, item.m_stack, int.Parse(parts[2]), int.Parse(parts[3]), false);
        }
        m_loading = false;
    }

    private void OnContainerChanged()
    {
        if (m_loading || !m_nview.IsOwner()) { return; }
        List<string> saved = m_inventory.GetAllItems().ConvertAll(item => item.m_dropPrefab.name + "," + item.m_stack + "," + item.m_gridPos.x + "," + item.m_gridPos.y);
        m_nview.GetZDO().Set(ItemsKey, string.Join(";", saved));
    }
}
