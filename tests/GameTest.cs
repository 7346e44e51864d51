/*
 * Provides a harness for the barrel tests, plus the steps a player takes: placing, putting in,
 * taking out, pressing R and reloading. xUnit makes a new instance for each test, so the
 * constructor and Dispose bracket every test. The helpers share statics such as
 * Player.m_localPlayer and ZNetScene.instance, which is why parallel runs are off. Most helpers
 * end by running frames, so later-frame work happens before the checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using DynamicStorageAmmunitionPiles;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamicStorageAmmunitionPiles.Tests
{
    /// <summary>
    /// Each test loads the plugin as BepInEx does, starts the stand-in world (Jotunn raises OnPrefabsRegistered,
    /// the player spawns) and ends with the plugin unloaded and the world gone. What is printed is kept.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// Player.Message prints each message as a Message: line; these are kept for Output.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        protected GameTest()
        {
            // Redirected before the plugin loads, so its load-time output is kept too.
            Console.SetOut(output);
            Chainloader.LoadPlugins(typeof(DynamicStorageAmmunitionPilesPlugin).Assembly);
            // The plugin must exist before Start raises Jotunn's OnPrefabsRegistered and spawns
            // the player, whose hammer list is built at once.
            GameHost.Start();
        }

        public void Dispose()
        {
            // The plugin goes while the world still stands; Stop then destroys every object and
            // resets Jotunn.
            UnityEngine.Object.DestroyImmediate(Plugin);
            GameHost.Stop();
            Console.SetOut(console);
        }

        internal static DynamicStorageAmmunitionPilesPlugin Plugin => DynamicStorageAmmunitionPilesPlugin.Current;

        protected string Output => output.ToString();

        protected static Inventory Carried => Player.m_localPlayer.GetInventory();

        protected static void Set(string section, string key, object value)
        {
            Plugin.Config[section, key].BoxedValue = value;
        }

        /// <summary>The player learns the barrel's materials and the given ammunition, then places the barrel.</summary>
        protected static Container Place(string prefabName, params string[] ammunition)
        {
            // Pickup marks unknown items as known and rebuilds the hammer's list; a piece is
            // available only once all its materials are known.
            GameHost.Give("FineWood", 10);
            GameHost.Give("Bronze", 2);
            foreach (string item in ammunition)
            {
                // 250 arrows make stacks of 100, 100 and 50.
                GameHost.Give(item, item.StartsWith("Arrow") ? 250 : 20);
            }
            Assert.True(Player.m_localPlayer.SelectPiece(ZNetScene.instance.GetPrefab(prefabName)));
            GameObject placed = Player.m_localPlayer.PlacePiece();
            Frames.Run(0.5f);
            return placed.GetComponent<Container>();
        }

        /// <summary>Quick-moves each of the player's stacks of the item, then waits past the message rate limit.</summary>
        protected static void Put(Container barrel, string item)
        {
            // FindAll returns a new list, so moves that remove stacks from the player do not
            // disturb the loop.
            foreach (ItemDrop.ItemData stack in Carried.GetAllItems().FindAll(stack => stack.m_dropPrefab.name == item))
            {
                barrel.GetInventory().MoveItemToThis(Carried, stack);
            }
            Frames.Run(1f);
        }

        protected static void TakeAll(Container barrel)
        {
            // A copy is needed because each move removes the stack from the barrel. A stack the
            // player has no room for stays in the barrel.
            foreach (ItemDrop.ItemData stack in barrel.GetInventory().GetAllItems().ToArray())
            {
                Carried.MoveItemToThis(barrel.GetInventory(), stack);
            }
            Frames.Run(0.5f);
        }

        protected static int Count(Inventory inventory, string item)
        {
            return inventory.GetAllItems().Where(stack => stack.m_dropPrefab.name == item).Sum(stack => stack.m_stack);
        }

        protected static Container Reloaded(Container barrel)
        {
            // The ZDO is kept because Reload destroys this barrel; FindInstance maps it to the new
            // barrel.
            ZDO zdo = barrel.GetComponent<ZNetView>().GetZDO();
            GameHost.Reload();
            Frames.Run(1.5f);
            return ZNetScene.instance.FindInstance(zdo).GetComponent<Container>();
        }

        protected static int VisibleModels(Container barrel)
        {
            // The search includes inactive parts but counts only those whose own active flag is
            // set.
            return barrel.GetComponentsInChildren<Transform>(true).Count(part => part.name.StartsWith("AmmoVisual_") && part.gameObject.activeSelf);
        }

        protected static string PressR(Container barrel)
        {
            Input.PressForOneFrame(KeyCode.R);
            // The hover is read in the frame of the press, before later frames run.
            string hover = barrel.GetHoverText();
            Frames.Run(0.5f);
            return hover;
        }

        protected static IEnumerable<string> Buildable()
        {
            return ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_availablePieces.Select(piece => piece.gameObject.name);
        }
    }
}
