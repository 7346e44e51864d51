// Stand-in for Valheim's local player (Player, MessageHud): not the game's code. The player picks items up and
// learns them, holds the hammer, selects a piece (its placement ghost appears) and places it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private const long PlayerID = 1L;
    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private PieceTable m_buildPieces;
    private GameObject m_selectedPiece;
    private GameObject m_placementGhost;

    /// <summary>The player spawns holding the hammer.</summary>
    private void Awake()
    {
        m_localPlayer = this;
        m_buildPieces = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
        UpdateAvailablePiecesList();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) { m_localPlayer = null; }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsMaterialKnown(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        System.Console.WriteLine("Message: " + msg);
    }

    /// <summary>Picks up a stack; an item not yet known is learned and the build pieces are listed again.</summary>
    public bool Pickup(ItemDrop.ItemData item)
    {
        if (!m_inventory.AddItem(item)) { return false; }
        if (!IsMaterialKnown(item.m_shared.m_name))
        {
            AddKnownItem(item);
            UpdateAvailablePiecesList();
        }
        return true;
    }

    /// <summary>Selects a hammer piece that the player can build now, and makes its placement ghost.</summary>
    public bool SelectPiece(GameObject piecePrefab)
    {
        if (!m_buildPieces.m_availablePieces.Contains(piecePrefab.GetComponent<Piece>())) { return false; }
        m_selectedPiece = piecePrefab;
        SetupPlacementGhost();
        return true;
    }

    /// <summary>Places the selected piece where its ghost stands.</summary>
    public GameObject PlacePiece()
    {
        GameObject placed = Object.Instantiate(m_selectedPiece, m_placementGhost.transform.position, Quaternion.identity);
        placed.GetComponent<Piece>().SetCreator(PlayerID);
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownItem(ItemDrop.ItemData item)
    {
        m_knownMaterial.Add(item.m_shared.m_name);
    }

    private void UpdateAvailablePiecesList()
    {
        m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost) { Object.DestroyImmediate(m_placementGhost); }
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Object.Instantiate(m_selectedPiece, transform.position + Vector3.forward * 2f, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
    }
}
