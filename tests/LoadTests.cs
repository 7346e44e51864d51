/*
 * Checks what loading and unloading the plugin leave behind: the log line, the Harmony patches
 * owned by the plugin GUID, the bound config defaults, and the three barrel prefabs added to the
 * hammer. It also covers per-family scaling of those templates and that destroying the plugin
 * removes its patches and clears Current.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DynamicStorageAmmunitionPiles.Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void J1_LoadBindsEverySettingWithItsDefaultAndInstallsEveryHook()
        {
            Assert.Contains("[Info   :DynamicStorage Ammunition Piles] DynamicStorage Ammunition Piles 1.0.2 loaded.", Output);
            Assert.DoesNotContain("not found", Output);
            // Counts only methods whose patch owners include the plugin GUID, so patches from
            // other Harmony instances do not change the total of 12.
            int hooks = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(DynamicStorageAmmunitionPilesPlugin.PluginGuid));
            Assert.Equal(12, hooks);

            Assert.Equal(20, Plugin.Config["Server Settings", "Ammunition Barrel Slots"].BoxedValue);
            Assert.Equal(false, Plugin.Config["Appearance Editor", "Barrel Appearance Editor"].BoxedValue);
            Assert.Equal(false, Plugin.Config["Advanced Debug", "Show Storage Debug Tooltip"].BoxedValue);
            // Each tuple holds one family's default Barrel Scale and Ammunition Model Scale; the
            // other three appearance settings share the same defaults across families.
            foreach ((string family, float scale, float ammoScale) in new[] { ("Arrow", 1f, 0.8f), ("Bolt", 0.6f, 1.8f), ("Missile", 1.5f, 0.6f) })
            {
                string section = family + " Barrel Appearance";
                Assert.Equal(scale, Plugin.Config[section, "Barrel Scale"].BoxedValue);
                Assert.Equal(0f, Plugin.Config[section, "Barrel Height Offset"].BoxedValue);
                Assert.Equal(ammoScale, Plugin.Config[section, "Ammunition Model Scale"].BoxedValue);
                Assert.Equal("Occupied Slots", Plugin.Config[section, "Fill Based On"].BoxedValue);
                Assert.Equal("50%", Plugin.Config[section, "Looks Full At"].BoxedValue);
            }
        }

        [Fact]
        public void J2_ThreeBarrelsAreRegisteredFromTheChestBarrel()
        {
            // The log reports how many barrels of the three were registered, the slot capacity and
            // the number of supported ammunition types.
            Assert.Contains("Registered 3/3 family-specific ammunition barrels; capacity=20, supportedAmmo=24.", Output);
            PieceTable hammer = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
            foreach ((string prefabName, string displayName, AmmunitionKind kind) in new[]
            {
                ("DSAP_ArrowBarrel", "Arrow Barrel", AmmunitionKind.Arrow),
                ("DSAP_BoltBarrel", "Bolt Barrel", AmmunitionKind.CrossbowBolt),
                ("DSAP_MissileBarrel", "Missile Barrel", AmmunitionKind.BallistaMissile)
            })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                Assert.Contains(prefab, hammer.m_pieces);
                Assert.Equal(kind, prefab.GetComponent<AmmunitionBarrelFamily>().Kind);
                Piece piece = prefab.GetComponent<Piece>();
                Assert.Equal(displayName, piece.m_name);
                Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
                // The recipe of 10 FineWood and 2 Bronze matches the materials the discovery test
                // gives before the barrel appears.
                Assert.Equal(new[] { ("$item_finewood", 10), ("$item_bronze", 2) }, piece.m_resources.Select(requirement => (requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount)));
                // Exactly one collider is expected across the whole prefab, inactive children
                // included.
                Assert.Single(prefab.GetComponentsInChildren<Collider>(true));
                Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                Assert.Equal(2, renderers.Length);
                // Of the two renderers, only the one named DSAP_OpenBarrelVisual is enabled and
                // the other is disabled.
                Assert.All(renderers, renderer => Assert.Equal(renderer.gameObject.name == "DSAP_OpenBarrelVisual", renderer.enabled));
                Container container = prefab.GetComponent<Container>();
                // A 5 by 4 grid gives 20 slots, matching the default Ammunition Barrel Slots of
                // 20.
                Assert.Equal((displayName, 5, 4), (container.m_name, container.m_width, container.m_height));
            }
        }

        [Fact]
        public void J10_BarrelScaleRescalesOnlyItsFamilysTemplateFromItsUnscaledSize()
        {
            // The bolt barrel is placed before any scale change, so its 0.6 default scale must
            // stay fixed later.
            Container placed = Place("DSAP_BoltBarrel", "BoltIron");
            Transform bolt = ZNetScene.instance.GetPrefab("DSAP_BoltBarrel").transform;
            Set("Bolt Barrel Appearance", "Barrel Scale", 2f);
            Assert.Equal(2f, bolt.localScale.x, 3);
            // Setting 1.5 after 2 must give 1.5, not 3, so each new scale is applied to the
            // unscaled size rather than multiplied onto the last one.
            Set("Bolt Barrel Appearance", "Barrel Scale", 1.5f);
            Assert.Equal(1.5f, bolt.localScale.y, 3);
            // Changing the bolt setting leaves the arrow template at 1 and the missile template at
            // its own default of 1.5.
            Assert.Equal(1f, ZNetScene.instance.GetPrefab("DSAP_ArrowBarrel").transform.localScale.x, 3);
            Assert.Equal(1.5f, ZNetScene.instance.GetPrefab("DSAP_MissileBarrel").transform.localScale.x, 3);
            // Template rescaling does not reach barrels already placed.
            Assert.Equal(0.6f, placed.transform.localScale.x, 3);
        }

        [Fact]
        public void J11_UnloadRemovesThePatchesAndClearsCurrent()
        {
            Container barrel = Place("DSAP_ArrowBarrel", "ArrowWood", "BoltIron");
            Put(barrel, "BoltIron");
            // While the plugin is loaded, the arrow barrel refuses all 20 bolts.
            Assert.Equal(0, Count(barrel.GetInventory(), "BoltIron"));

            // Destroying the plugin component must remove its patches, so the same barrel then
            // acts like a plain container and takes all 20 bolts.
            UnityEngine.Object.DestroyImmediate(Plugin);
            Assert.Null(DynamicStorageAmmunitionPilesPlugin.Current);
            Put(barrel, "BoltIron");
            Assert.Equal(20, Count(barrel.GetInventory(), "BoltIron"));
        }
    }
}
