using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// A barrel just placed stands at its family's height offset and records its family's current appearance;
    /// the placement ghost shows the family's template scale.
    /// </summary>
    internal static class AmmunitionBarrelPlacementPatches
    {
        private static readonly FieldInfo PlacementGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");

        /// <summary>
        /// Returns false if any hook is missing or fails to patch; the hooks that did patch stay active.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return false;
            }

            bool installed = PatchPostfix(harmony, AccessTools.Method(typeof(Piece), "SetCreator", new[] { typeof(long) }), nameof(SetCreatorPostfix), "Piece.SetCreator(long)");
            installed &= PatchPostfix(harmony, AccessTools.Method(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes), nameof(SetupPlacementGhostPostfix), "Player.SetupPlacementGhost()");
            return installed;
        }

        private static bool PatchPostfix(Harmony harmony, MethodBase target, string postfixName, string targetName)
        {
            if (target == null)
            {
                Jotunn.Logger.LogWarning(targetName + " not found; Ammunition Barrel placement appearance is unavailable.");
                return false;
            }

            try
            {
                harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(AmmunitionBarrelPlacementPatches), postfixName)));
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Ammunition Barrel placement hook failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The family component is read directly, because the new barrel's own Start has not run yet.
        /// </summary>
        private static BarrelAppearanceTemplate FamilyTemplate(GameObject barrel)
        {
            AmmunitionBarrelFamily family = barrel.GetComponent<AmmunitionBarrelFamily>();
            return DynamicStorageAmmunitionPilesPlugin.Current.GetAppearanceTemplate(family ? family.Kind : AmmunitionKind.Arrow);
        }

        // void Piece.SetCreator(long uid), called by the game on the piece it has just placed.
        private static void SetCreatorPostfix(Piece __instance)
        {
            AmmunitionBarrelAppearance appearance = __instance ? __instance.GetComponent<AmmunitionBarrelAppearance>() : null;
            if (!appearance || DynamicStorageAmmunitionPilesPlugin.Current == null)
            {
                return;
            }

            float heightOffset = FamilyTemplate(__instance.gameObject).HeightOffset;
            if (Mathf.Abs(heightOffset) > 0.0001f)
            {
                __instance.transform.position = __instance.transform.position + Vector3.up * heightOffset;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview && nview.IsValid())
                {
                    // The ZDO position is written as well, so the raised position is saved.
                    nview.GetZDO().SetPosition(__instance.transform.position);
                }
            }
            appearance.SavePlacementDefaults();
        }

        // void Player.SetupPlacementGhost(), which makes the ghost of the selected piece.
        private static void SetupPlacementGhostPostfix(Player __instance)
        {
            GameObject ghost = PlacementGhostField != null ? PlacementGhostField.GetValue(__instance) as GameObject : null;
            AmmunitionBarrelAppearance appearance = ghost ? ghost.GetComponent<AmmunitionBarrelAppearance>() : null;
            if (!appearance || DynamicStorageAmmunitionPilesPlugin.Current == null)
            {
                return;
            }

            appearance.ApplyPlacementPreview(FamilyTemplate(ghost).BarrelScale);
        }
    }
}
