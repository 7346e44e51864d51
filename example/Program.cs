// The example host: it loads the plugin through the BepInEx stand-in, starts the stand-in world (Jotunn raises
// OnPrefabsRegistered, the local player spawns), then carries out the player actions read from standard input,
// one a line, with half a second of game frames after each. The README lists the actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Set once after the plugins load; Set reaches the plugin's settings through it.
    /// </summary>
    private static BaseUnityPlugin plugin;
    /// <summary>
    /// This is null until the first place action, and each place replaces it, so the actions reach
    /// only the most recently placed piece.
    /// </summary>
    private static ZDO barrel;

    private static void Main()
    {
        // The plugin is added and awakened before the world starts.
        Chainloader.LoadPlugins(Assembly.Load("DynamicStorageAmmunitionPiles"));
        GameHost.Start();
        // This finds the first BaseUnityPlugin component on the manager object.
        plugin = Chainloader.ManagerObject.GetComponent<BaseUnityPlugin>();
        // A first half second of frames runs before any input is read.
        Frames.Run(0.5f);
        string line;
        // Input ends at end of stream or at a line that trims to exactly "quit"; "quit now" goes
        // on to Act and is reported as an unknown action.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Only spaces separate words, and runs of them count as one. A blank line is skipped
            // without an echo or any frames.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { continue; }
            Console.WriteLine("> " + line.Trim());
            try
            {
                Act(words, line.Trim());
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidOperationException || ex is ArgumentException)
            {
                Console.WriteLine("error: " + ex.Message);
            }
            // Frames run after every echoed line, including one that failed.
            Frames.Run(0.5f);
        }
    }

    private static void Act(string[] words, string line)
    {
        // Action names match case-sensitively.
        switch (words[0])
        {
            case "give":
                Check(GameHost.Give(words[1], int.Parse(words[2])), "unknown item " + words[1]);
                break;
            case "pieces":
                foreach (Piece piece in ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_availablePieces)
                {
                    Console.WriteLine(piece.gameObject.name);
                }
                break;
            case "place":
                Place(words[1]);
                break;
            case "put":
                Put(words);
                break;
            case "add":
                // The new stack goes straight into the barrel without passing through the player's
                // inventory.
                ItemDrop.ItemData item = GameHost.NewItem(words[1], int.Parse(words[2]));
                Check(item != null, "unknown item " + words[1]);
                Console.WriteLine(Barrel().GetInventory().AddItem(item) ? "added" : "not added");
                break;
            case "take":
                Inventory stored = Barrel().GetInventory();
                // The stacks are copied first, since moving a stack takes it out of the list being
                // walked.
                foreach (ItemDrop.ItemData stack in stored.GetAllItems().ToArray())
                {
                    Player.m_localPlayer.GetInventory().MoveItemToThis(stored, stack);
                }
                break;
            case "hover":
                Console.WriteLine(Barrel().GetHoverText());
                break;
            case "press":
                Container looked = Barrel();
                // The key name is parsed ignoring case, so "press e" gives KeyCode.E.
                Input.PressForOneFrame((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                Console.WriteLine(looked.GetHoverText());
                break;
            case "set":
                // This drops "set " from the trimmed line. A bare "set" makes Substring throw
                // ArgumentOutOfRangeException, an ArgumentException, which is reported.
                Set(line.Substring(4));
                break;
            case "reload":
                GameHost.Reload();
                break;
            case "wait":
                // The invariant culture makes "wait 1.5" mean one and a half seconds under any
                // locale.
                Frames.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
                break;
            case "status":
                Status();
                break;
            default:
                Console.WriteLine("error: unknown action " + words[0]);
                break;
        }
    }

    private static void Check(bool condition, string error)
    {
        if (!condition) { throw new InvalidOperationException(error); }
    }

    /// <summary>The newest placed barrel, found again from its ZDO after a reload.</summary>
    private static Container Barrel()
    {
        // With no placed piece the view stays null. A destroyed object also converts to false in
        // Check, so both cases report "no barrel placed".
        ZNetView view = barrel != null ? ZNetScene.instance.FindInstance(barrel) : null;
        Check(view, "no barrel placed");
        return view.GetComponent<Container>();
    }

    private static void Place(string prefabName)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        Check(prefab && prefab.GetComponent<Piece>(), "unknown piece " + prefabName);
        Check(Player.m_localPlayer.SelectPiece(prefab), prefabName + " is not in the hammer's list");
        GameObject placed = Player.m_localPlayer.PlacePiece();
        // The ZDO is kept rather than the object, so Barrel can find the piece again.
        barrel = placed.GetComponent<ZNetView>().GetZDO();
        Console.WriteLine("placed " + placed.name);
    }

    /// <summary>put ITEM quick-moves every stack; put ITEM COUNT [X Y] drags onto a slot, the first empty one by default.</summary>
    private static void Put(string[] words)
    {
        // A count of 0 makes an item only to test that the name is known.
        Check(GameHost.NewItem(words[1], 0) != null, "unknown item " + words[1]);
        Inventory from = Player.m_localPlayer.GetInventory();
        Inventory to = Barrel().GetInventory();
        List<ItemDrop.ItemData> stacks = from.GetAllItems().FindAll(stack => stack.m_dropPrefab.name == words[1]);
        Check(stacks.Count > 0, "the player holds no " + words[1]);
        if (words.Length == 2)
        {
            foreach (ItemDrop.ItemData stack in stacks) { to.MoveItemToThis(from, stack); }
            return;
        }
        int x = 0;
        int y = 0;
        // With only an X given (four words), the slot search below is used instead.
        if (words.Length >= 5)
        {
            x = int.Parse(words[3]);
            y = int.Parse(words[4]);
        }
        else
        {
            // The scan runs row by row, left to right. On a 4-wide grid with (0,0) and (1,0)
            // taken, it stops at x 2, y 0. A full grid ends it at x 0 with y equal to the height.
            while (to.GetItemAt(x, y) != null && y < to.GetHeight()) { if (++x == to.GetWidth()) { x = 0; y++; } }
        }
        // COUNT is taken from the first matching stack only.
        Console.WriteLine(to.MoveItemToThis(from, stacks[0], int.Parse(words[2]), x, y) ? "moved" : "not moved");
    }

    private static void Set(string setting)
    {
        int slash = setting.IndexOf('/');
        int equals = setting.IndexOf('=');
        // The first '/' and the first '=' split the text, so "A/B=3" gives section "A", key "B"
        // and value "3". The section must not be empty, and '=' must come after '/'.
        Check(slash > 0 && equals > slash, "use set SECTION/KEY=VALUE");
        try
        {
            // A value that cannot be converted throws from here and is reported by Main.
            plugin.Config[setting.Substring(0, slash).Trim(), setting.Substring(slash + 1, equals - slash - 1).Trim()].SetSerializedValue(setting.Substring(equals + 1).Trim());
        }
        catch (KeyNotFoundException)
        {
            // Rethrown as a type Main catches; the message shows the text before '='.
            throw new InvalidOperationException("unknown setting " + setting.Substring(0, equals));
        }
    }

    private static void Status()
    {
        Container container = Barrel();
        Inventory inventory = container.GetInventory();
        int stored = 0;
        // stored sums the stack sizes, while slots below counts the stacks.
        foreach (ItemDrop.ItemData stack in inventory.GetAllItems()) { stored += stack.m_stack; }
        int visible = 0;
        // Inactive children are included so every visual is found; only those switched on
        // themselves are counted.
        foreach (Transform part in container.GetComponentsInChildren<Transform>(true))
        {
            if (part.name.StartsWith("AmmoVisual_", StringComparison.Ordinal) && part.gameObject.activeSelf) { visible++; }
        }
        // An empty string, the default, is printed as "none".
        string assigned = barrel.GetString("DSAP.AssignedAmmo", "");
        Transform body = container.transform;
        // The invariant culture prints scale and height with a dot, as in "scale=1.25".
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "{0}: assigned={1} stored={2} slots={3} grid={4}x{5} visible={6}/20 scale={7:0.00} y={8:0.00}",
            container.GetComponent<Piece>().m_name, assigned.Length > 0 ? assigned : "none", stored, inventory.GetAllItems().Count,
            inventory.GetWidth(), inventory.GetHeight(), visible, body.localScale.x, body.position.y));
    }
}
