/*
 * Exercises barrel behaviour in a running game host: when the build piece appears, which
 * ammunition a barrel accepts, how its type assignment clears and survives a reload, and how many
 * ammunition models its pile shows. Each test builds its state through base-class helpers such as
 * Place, Put, TakeAll and Count. It then checks the inventories, the barrel's ZDO key
 * DSAP.AssignedAmmo and the game's Output log.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DynamicStorageAmmunitionPiles.Tests
{
    public class GameplayTests : GameTest
    {
        [Fact]
        public void J3_ABarrelIsListedOnceItsFamilyIsDiscovered()
        {
            // Crafting materials alone must not unlock any piece with the DSAP_ prefix; only
            // owning ammunition of a family does.
            GameHost.Give("FineWood", 10);
            GameHost.Give("Bronze", 2);
            Assert.DoesNotContain(Buildable(), name => name.StartsWith("DSAP_"));

            // Owning arrows discovers the arrow family, so exactly one "New build piece" message
            // is expected, not one per arrow type.
            GameHost.Give("ArrowWood", 50);
            GameHost.Give("ArrowFlint", 50);
            Assert.Single(Regex.Matches(Output, "New build piece"));
            Assert.Contains("Message: New build piece: Arrow Barrel", Output);
            Assert.Equal(new[] { "DSAP_ArrowBarrel" }, Buildable().Where(name => name.StartsWith("DSAP_")));
            PieceTable hammer = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
            // The per-category piece lists are private, so they are read through Harmony
            // reflection to prove the barrel is really selectable and not just registered.
            List<List<Piece>> byCategory = (List<List<Piece>>)AccessTools.Field(typeof(PieceTable), "m_availablePiecesByCategory").GetValue(hammer);
            // The outer list is indexed by the Misc category's position in m_categories, so a
            // different category order still finds the right inner list.
            Assert.Equal(new[] { "DSAP_ArrowBarrel" }, byCategory[hammer.m_categories.IndexOf(Piece.PieceCategory.Misc)].Select(piece => piece.gameObject.name));
        }

        [Fact]
        public void J5_AnArrowBarrelTakesArrowsOnlyAndLocksToItsFirstType()
        {
            // The barrel starts empty and unassigned, so refusing bolts first shows that the
            // family check runs before any type lock.
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood", "ArrowFlint", "BoltIron");
            Put(barrel, "BoltIron");
            Assert.Contains("Message: This barrel only accepts arrows.", Output);
            // Wood arrows go in first and fix the barrel's type, so the flint arrows after them
            // get the type-lock message.
            Put(barrel, "ArrowWood");
            Put(barrel, "ArrowFlint");
            Assert.Contains("Message: This barrel can only hold Wood arrow.", Output);
            // All 250 wood arrows move, while the refused 20 bolts and 250 flint arrows stay
            // carried in full.
            Assert.Equal(250, Count(barrel.GetInventory(), "ArrowWood"));
            Assert.Equal(20, Count(Carried, "BoltIron"));
            Assert.Equal(250, Count(Carried, "ArrowFlint"));
        }

        [Fact]
        public void RefusedDragsAndAddsLeaveBothInventoriesAsTheyWere()
        {
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood", "ArrowFlint", "BoltIron");
            Inventory stored = barrel.GetInventory();
            // Calling Inventory directly, without Put, tests refusal at the inventory level;
            // moving 30 wood arrows into slot (1,1) assigns the barrel.
            Assert.True(stored.MoveItemToThis(Carried, Carried.GetAllItems().First(stack => stack.m_dropPrefab.name == "ArrowWood"), 30, 1, 1));
            Frames.Run(1f);

            ItemDrop.ItemData flint = Carried.GetAllItems().First(stack => stack.m_dropPrefab.name == "ArrowFlint");
            // A refused drag must return false and take nothing from the carried flint stack.
            Assert.False(stored.MoveItemToThis(Carried, flint, 40, 0, 0));
            Assert.Equal(250, Count(Carried, "ArrowFlint"));
            Assert.False(stored.CanAddItem(flint));
            Assert.False(stored.AddItem(GameHost.NewItem("BoltIron", 5)));
            // The positioned AddItem overload is refused too, so no path into the inventory skips
            // the lock.
            Assert.False(stored.AddItem(GameHost.NewItem("ArrowFlint", 5), 5, 2, 2, false));
            // Only the single stack of 30 wood arrows remains after every refused attempt.
            Assert.Equal(new[] { ("ArrowWood", 30) }, stored.GetAllItems().Select(stack => (stack.m_dropPrefab.name, stack.m_stack)));
        }

        [Fact]
        public void AnEmptiedBarrelTakesAnotherTypeOfItsFamily()
        {
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood", "ArrowFlint");
            Put(barrel, "ArrowWood");
            TakeAll(barrel);
            // The default "-" tells a missing key apart from a cleared one: emptying the barrel
            // must store an empty string, not remove the key.
            Assert.Equal("", barrel.GetComponent<ZNetView>().GetZDO().GetString("DSAP.AssignedAmmo", "-"));
            Put(barrel, "ArrowFlint");
            Assert.Equal(250, Count(barrel.GetInventory(), "ArrowFlint"));
            Assert.Equal("ArrowFlint", barrel.GetComponent<ZNetView>().GetZDO().GetString("DSAP.AssignedAmmo", ""));
        }

        [Fact]
        public void J6_TheAssignmentStacksAndPileSurviveAReload()
        {
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood", "ArrowFlint");
            Put(barrel, "ArrowWood");
            Container reloaded = Reloaded(barrel);

            // A destroyed Unity object converts to false, so this confirms the original instance
            // is gone and the reloaded barrel is a new object.
            Assert.False(barrel);
            Assert.Equal("ArrowWood", reloaded.GetComponent<ZNetView>().GetZDO().GetString("DSAP.AssignedAmmo", ""));
            // The 250 arrows come back as stacks of 100, 100 and 50, in slot order.
            Assert.Equal(new[] { 100, 100, 50 }, reloaded.GetInventory().GetAllItems().Select(stack => stack.m_stack));
            Assert.Equal(6, VisibleModels(reloaded));
            Put(reloaded, "ArrowFlint");
            // The reloaded assignment still locks out flint arrows.
            Assert.Equal(0, Count(reloaded.GetInventory(), "ArrowFlint"));
        }

        [Fact]
        public void J7_ThePileFollowsTheOccupiedSlots()
        {
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood");
            // An empty barrel shows no ammunition models.
            Assert.Equal(0, VisibleModels(barrel));
            Put(barrel, "ArrowWood");
            Assert.Equal(6, VisibleModels(barrel));
        }

        [Fact]
        public void StorageCapacityFillBasisCountsTheStoredAmmunition()
        {
            Set("Arrow Barrel Appearance", "Fill Based On", "Storage Capacity");
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood");
            Put(barrel, "ArrowWood");
            Assert.Equal("Storage Capacity", barrel.GetComponent<AmmunitionBarrelAppearance>().CurrentFillBasis);
            // Counting against the whole storage capacity instead of occupied slots gives 5 models
            // where occupied slots give 6 for the same 250 arrows.
            Assert.Equal(5, VisibleModels(barrel));
        }
    }
}
