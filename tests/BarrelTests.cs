using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DynamicStorageAmmunitionPiles.Tests
{
    public class BarrelTests : GameTest
    {
        /// <summary>
        /// Config section names; Set looks an entry up by section and key.
        /// </summary>
        private const string Arrow = "Arrow Barrel Appearance";
        private const string Slots = "Server Settings";

        private static ZDO Zdo(Container barrel) => barrel.GetComponent<ZNetView>().GetZDO();

        private static Vector2i GridOf(Container barrel) => new Vector2i(barrel.GetInventory().GetWidth(), barrel.GetInventory().GetHeight());

        [Fact]
        public void J4_APlacedBarrelKeepsItsFamilysSettingsOfThatMoment()
        {
            Set(Arrow, "Barrel Scale", 1.5f);
            Set(Arrow, "Barrel Height Offset", 0.5f);
            Set(Arrow, "Ammunition Model Scale", 1.2f);
            Set(Arrow, "Fill Based On", "Storage Capacity");
            Set(Arrow, "Looks Full At", "75%");
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood");
            // The ghost is private to Player and is read by reflection. Its scale shows that the
            // family's scale already applies before placement.
            GameObject ghost = (GameObject)AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(Player.m_localPlayer);
            Assert.Equal(1.5f, ghost.transform.localScale.x, 3);

            Set(Arrow, "Barrel Scale", 2f);
            Set(Arrow, "Barrel Height Offset", -1f);
            Set(Arrow, "Looks Full At", "25%");
            // The settings just changed must not reach this barrel: every expected value below is
            // the one in force at placement.
            barrel = Reloaded(barrel);
            ZDO zdo = Zdo(barrel);
            Assert.Equal(1.5f, zdo.GetFloat("DSAP.Appearance.Scale"));
            Assert.Equal(0.5f, zdo.GetFloat("DSAP.Appearance.HeightOffset"));
            Assert.Equal(1.2f, zdo.GetFloat("DSAP.Appearance.AmmoModelScale"));
            Assert.Equal("Storage Capacity", zdo.GetString("DSAP.Appearance.FillBasis"));
            Assert.Equal("75%", zdo.GetString("DSAP.Appearance.LooksFullAt"));
            Assert.Equal(1.5f, barrel.transform.localScale.x, 3);
            // The ghost stood at the player's height, y 0, so y 0.5 is the saved height offset.
            Assert.Equal(0.5f, barrel.transform.position.y, 3);
        }

        [Fact]
        public void J8_TheSlotSettingRegridsLiveAndNewBarrels()
        {
            Container first = Place("DSAP_ArrowBarrel", "ArrowWood");
            // The default is 20 slots as 5 by 4. At 40 slots the standing barrel becomes 8 by 5
            // without a reload.
            Assert.Equal(new Vector2i(5, 4), GridOf(first));
            Set(Slots, "Ammunition Barrel Slots", 40);
            Assert.Equal(new Vector2i(8, 5), GridOf(first));
            Container second = Place("DSAP_ArrowBarrel");
            Assert.Equal(new Vector2i(8, 5), GridOf(second));
        }

        /// <summary>At 40 slots ten arrows go onto slot 7,4; then the capacity drops to 10 slots.</summary>
        private static Container BarrelWithAStackBeyondTenSlots()
        {
            Set(Slots, "Ammunition Barrel Slots", 40);
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood");
            // Index 2 is the first ArrowWood stack of 100, after one FineWood stack and one Bronze
            // stack; 250 arrows arrive as 100, 100 and 50. Slot 7,4 is the last slot of the 8 by 5
            // grid, the 40th counting row by row.
            Assert.True(barrel.GetInventory().MoveItemToThis(Carried, Carried.GetAllItems()[2], 10, 7, 4));
            Set(Slots, "Ammunition Barrel Slots", 10);
            return barrel;
        }

        [Fact]
        public void AStackBeyondAShrunkCapacityStaysWithAWarningUntilItIsTakenOut()
        {
            Container barrel = BarrelWithAStackBeyondTenSlots();
            // While the stack lies beyond the capacity, the expected grid is 8 by 10, which still
            // holds slot 7,4.
            Assert.Equal(new Vector2i(8, 10), GridOf(barrel));
            Assert.Equal(new Vector2i(7, 4), barrel.GetInventory().GetAllItems()[0].m_gridPos);
            Assert.Contains("1 stack(s) lie beyond the 10-slot capacity.", barrel.GetHoverText());

            TakeAll(barrel);
            // Once the barrel is empty, the grid takes the 10-slot shape, 5 by 2.
            Assert.Equal(new Vector2i(5, 2), GridOf(barrel));
            Assert.DoesNotContain("beyond", barrel.GetHoverText());
        }

        [Fact]
        public void AReloadKeepsAStackBeyondTheCapacity()
        {
            Container barrel = Reloaded(BarrelWithAStackBeyondTenSlots());
            Assert.Equal(new Vector2i(8, 10), GridOf(barrel));
            // Container.Load puts each saved stack back on its saved slot, so the 10 arrows must
            // reappear at 7,4.
            Assert.Equal(10, barrel.GetInventory().GetItemAt(7, 4).m_stack);
        }

        [Fact]
        public void TheDebugLineShowsOnlyWithItsSetting()
        {
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood");
            Assert.Equal("Arrow Barrel", barrel.GetHoverText());
            Set("Advanced Debug", "Show Storage Debug Tooltip", true);
            // No stack has been put in, and capacity 20 matches the default 5 by 4 grid.
            Assert.Contains("capacity 20 · grid 5x4 · stacks 0 · protection on", barrel.GetHoverText());
        }

        [Fact]
        public void J9_RAppliesTheFamilysCurrentSettingsToTheLookedAtBarrel()
        {
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood");
            Put(barrel, "ArrowWood");
            Set("Appearance Editor", "Barrel Appearance Editor", true);
            Assert.Contains("<color=#8AD7FF>Barrel scale:</color> <color=#FFFFFF>1</color>", barrel.GetHoverText());
            Set(Arrow, "Barrel Scale", 2f);
            Set(Arrow, "Barrel Height Offset", 0.5f);
            Set(Arrow, "Looks Full At", "Always Full");

            // Before the press the hover showed scale 1 although the settings had changed; the
            // press applies them.
            Assert.Contains("<color=#8AD7FF>Barrel scale:</color> <color=#FFFFFF>2</color>", PressR(barrel));
            Assert.Contains("Message: Applied current arrows barrel appearance configuration.", Output);
            Assert.Equal(2f, Zdo(barrel).GetFloat("DSAP.Appearance.Scale"));
            Assert.Equal(2f, barrel.transform.localScale.x, 3);
            Assert.Equal(0.5f, barrel.transform.position.y, 3);
            Assert.Equal(0.5f, Zdo(barrel).GetPosition().y, 3);
            // With Looks Full At set to Always Full, 20 ammunition parts are expected to be
            // active.
            Assert.Equal(20, VisibleModels(barrel));
        }

        [Fact]
        public void RChangesNothingWithTheEditorOffOrOnABarrelOwnedElsewhere()
        {
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood");
            Set(Arrow, "Barrel Scale", 2f);
            // With the editor off, R leaves the hover plain.
            Assert.Equal("Arrow Barrel", PressR(barrel));

            Set("Appearance Editor", "Barrel Appearance Editor", true);
            // ZDO.IsOwner compares against the local owner 1, so owner 2 makes this client a
            // non-owner.
            Zdo(barrel).SetOwner(2L);
            PressR(barrel);
            Assert.Contains("Message: Cannot apply: this client is not the ZDO owner.", Output);
            // Neither press applied the scale of 2: the value 1 stored at placement stays.
            Assert.Equal(1f, Zdo(barrel).GetFloat("DSAP.Appearance.Scale"));
            Assert.Equal(1f, barrel.transform.localScale.x, 3);
        }
    }
}
