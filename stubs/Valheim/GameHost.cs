// The host side of the stand-in game: not Valheim's code. It makes the game's content that the plugin names (the
// chest barrel, the ammunition and materials, the hammer and the assets in Jotunn's cache), starts the world the
// way the game and Jotunn do, and does what logout, login and picking items up do.
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

public static class GameHost
{
    private static readonly string[] Ammunition =
    {
        "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowFire", "ArrowIron", "ArrowPoison", "ArrowObsidian",
        "ArrowFrost", "ArrowSilver", "ArrowNeedle", "ArrowCarapace", "ArrowCharred", "ArrowBloodGold",
        "BoltBone", "BoltIron", "BoltBlackmetal", "BoltCarapace", "BoltCharred", "BoltBloodGold",
        "TurretBoltWood", "TurretBolt", "TurretBoltFlametal", "TurretBoltBloodgold", "TurretBoltBone"
    };
    private static GameObject prefabRoot;

    /// <summary>The game's prefabs come up, Jotunn raises OnPrefabsRegistered, then the local player spawns.</summary>
    public static void Start()
    {
        prefabRoot = new GameObject("_GamePrefabs");
        prefabRoot.SetActive(false);
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        foreach (string name in Ammunition)
        {
            Item(name, 100);
        }
        ItemDrop fineWood = Item("FineWood", 50);
        Item("Bronze", 50);

        GameObject barrel = Prefab("piece_chest_barrel");
        barrel.AddComponent<ZNetView>();
        Piece piece = barrel.AddComponent<Piece>();
        piece.m_name = "$piece_chestbarrel";
        piece.m_icon = new Sprite { name = "chest_barrel" };
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = fineWood, m_amount = 10 } };
        barrel.AddComponent<WearNTear>();
        Container container = barrel.AddComponent<Container>();
        container.m_name = "$piece_chestbarrel";
        container.m_width = 6;
        container.m_height = 2;
        barrel.AddComponent<BoxCollider>();
        GameObject body = new GameObject("New");
        body.transform.SetParent(barrel.transform, false);
        Model(body, "blackmetalchest", new Vector3(0.9f, 1f, 0.9f));

        PieceTable hammer = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        hammer.m_categories = new List<Piece.PieceCategory> { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.Furniture };
        hammer.m_pieces.Add(barrel);

        PrefabManager.Cache.Assets.Add(new Mesh { name = "barrel", bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.88f, 1f, 0.89f)) });
        PrefabManager.Cache.Assets.Add(new Material { name = "barrelplayer_mat" });
        PrefabManager.RaisePrefabsRegistered();
        new GameObject("Player").AddComponent<Player>();
    }

    /// <summary>Ends the world: every object goes, and Jotunn starts afresh.</summary>
    public static void Stop()
    {
        UnityEngine.Object.DestroyAll();
        PrefabManager.Instance = new PrefabManager();
        PieceManager.Instance = new PieceManager();
        PrefabManager.Cache.Assets.Clear();
    }

    /// <summary>A new stack of a game item, or null for a name that is no item.</summary>
    public static ItemDrop.ItemData NewItem(string prefabName, int stack)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) { return null; }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>The local player picks up count of an item, a full stack at a time; false for an unknown item.</summary>
    public static bool Give(string prefabName, int count)
    {
        ItemDrop.ItemData sample = NewItem(prefabName, 0);
        if (sample == null) { return false; }
        for (int left = count; left > 0; left -= sample.m_shared.m_maxStackSize)
        {
            Player.m_localPlayer.Pickup(NewItem(prefabName, Math.Min(left, sample.m_shared.m_maxStackSize)));
        }
        return true;
    }

    /// <summary>Logout and login: every placed object is destroyed and made again from its saved ZDO.</summary>
    public static void Reload()
    {
        ZNetScene scene = ZNetScene.instance;
        foreach (ZNetView view in new List<ZNetView>(scene.m_instances.Values))
        {
            UnityEngine.Object.DestroyImmediate(view.gameObject);
        }
        foreach (ZDO zdo in scene.m_zdos)
        {
            ZNetView.m_initZDO = zdo;
            UnityEngine.Object.Instantiate(scene.GetPrefab(zdo.m_prefab), zdo.GetPosition(), Quaternion.identity);
        }
    }

    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(prefabRoot.transform, false);
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    private static ItemDrop Item(string name, int maxStackSize)
    {
        GameObject prefab = Prefab(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxStackSize = maxStackSize;
        drop.m_itemData.m_dropPrefab = prefab;
        Model(prefab, "model", new Vector3(0.08f, 0.08f, 1f));
        return drop;
    }

    private static void Model(GameObject parent, string name, Vector3 size)
    {
        GameObject model = new GameObject(name);
        model.transform.SetParent(parent.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = name };
    }
}
