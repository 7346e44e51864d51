/*
 * Stores each barrel's appearance in its networked ZDO: scale, height offset, ammo model scale,
 * fill basis and looks-full threshold. It also adds an inspect hover that shows those values and
 * lets the owner reapply the current config with R. At Start, and then every quarter second until
 * applied, ApplyOrSave reads the ZDO keys, has the owner fill any missing key from the family
 * template, and passes the result through ApplyAppearance to the transform scale and the visual
 * component. SavePlacementDefaults holds template values until this client owns the ZDO, for up to
 * 15 seconds. After that, config edits reach a placed barrel only through
 * ApplyCurrentTemplateFromConfig, which rewrites every key and shifts the position by the change
 * in height offset.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using System;
using UnityEngine;

namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// Synchronized per-family barrel templates.
    /// BarrelScale affects the whole group: barrel shell, pole, padding, icons, and thin blockers.
    /// Ammo models shrink by default but use their own multiplier so inserted arrows/bolts/missiles do not bleed out.
    /// FillBasis controls whether visual fill follows occupied stack slots or maximum insertable storage.
    /// OccupiedSlots is the default because empty wrong-size source slots occupy parent space and should not be decorative.
    /// </summary>
    public sealed class AmmunitionBarrelAppearance : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys for the per-barrel snapshot. If a key string changes, barrels saved under the
        /// old key look unsaved, and ApplyOrSave refills that value from the current template.
        /// </summary>
        private const string ZdoScaleKey = "DSAP.Appearance.Scale";
        private const string ZdoHeightOffsetKey = "DSAP.Appearance.HeightOffset";
        private const string ZdoLooksFullAtKey = "DSAP.Appearance.LooksFullAt";
        private const string ZdoAmmoModelScaleKey = "DSAP.Appearance.AmmoModelScale";
        private const string ZdoFillBasisKey = "DSAP.Appearance.FillBasis";

        internal const string DefaultLooksFullAt = "50%";
        internal const string DefaultFillBasis = "Occupied Slots";
        internal const float DefaultAmmoModelScale = 0.8f;
        /// <summary>
        /// NormalizeLooksFullAt accepts these five strings in any case and maps anything else to
        /// "50%".
        /// </summary>
        internal static readonly string[] LooksFullAtOptions = { "25%", "50%", "75%", "100%", "Always Full" };
        /// <summary>
        /// The only two canonical fill-basis values; NormalizeFillBasis folds every other string
        /// into the first one.
        /// </summary>
        internal static readonly string[] FillBasisOptions = { DefaultFillBasis, "Storage Capacity" };

        [SerializeField]
        private Vector3 baseScale = Vector3.one;
        private ZNetView nview;
        private AmmunitionBarrelFamily family;
        private float currentScaleMultiplier = 1f;
        /// <summary>
        /// Once true, Update stops polling. It stays false while a placement snapshot is pending or
        /// after ApplyOrSave returns early.
        /// </summary>
        private bool applied;
        /// <summary>
        /// Unscaled time at which Update may next call ApplyOrSave.
        /// </summary>
        private float nextCheck;
        private float currentHeightOffset;
        private float currentAmmoModelScale = DefaultAmmoModelScale;
        private string currentFillBasis = DefaultFillBasis;
        private string currentLooksFullAt = DefaultLooksFullAt;
        /// <summary>
        /// This field and the pending fields below hold template values captured by
        /// SavePlacementDefaults until TryCommitPendingPlacementSnapshot finds the ZDO owned. The
        /// deadline is Time.time plus 15 seconds.
        /// </summary>
        private bool pendingPlacementSnapshot;
        private float pendingScale;
        private float pendingHeightOffset;
        private float pendingAmmoModelScale;
        private string pendingFillBasis;
        private string pendingLooksFullAt;
        private float pendingDeadline;

        internal float CurrentScaleMultiplier => currentScaleMultiplier;
        internal float CurrentHeightOffset => currentHeightOffset;
        internal float CurrentAmmoModelScale => currentAmmoModelScale;
        /// <summary>
        /// The getters normalize again, so the hover text always shows a canonical option.
        /// </summary>
        internal string CurrentFillBasis => NormalizeFillBasis(currentFillBasis);
        internal string CurrentLooksFullAt => NormalizeLooksFullAt(currentLooksFullAt);
        /// <summary>
        /// Reports Arrow when there is no family component, the same fallback CurrentTemplate uses.
        /// </summary>
        internal AmmunitionKind FamilyKind => family ? family.Kind : AmmunitionKind.Arrow;
        /// <summary>
        /// Time.time at Start. ApplyOrSave uses it for a one-second grace window before saving a
        /// missing looks-full value.
        /// </summary>
        private float startedAt;

        /// <summary>
        /// Must run before the first ApplyAppearance or ApplyPlacementPreview if scaling should
        /// start from the prefab's own scale; otherwise the serialized Vector3.one is used.
        /// </summary>
        internal void Setup(Vector3 originalBaseScale)
        {
            baseScale = originalBaseScale;
        }


        private void Start()
        {
            startedAt = Time.time;
            nview = GetComponent<ZNetView>();
            family = GetComponent<AmmunitionBarrelFamily>();
            ApplyOrSave();
        }

        private void Update()
        {
            // Stops once applied. Otherwise it retries at most four times per second, measured in
            // unscaled time, so a zero time scale does not stop the retries.
            if (applied || Time.unscaledTime < nextCheck)
            {
                return;
            }

            nextCheck = Time.unscaledTime + 0.25f;
            ApplyOrSave();
        }

        /// <summary>
        /// Asks the plugin for the template of this barrel's family. Without a plugin instance it
        /// returns neutral values: scale 1, no height offset, and the default ammo scale, fill
        /// basis and looks-full threshold.
        /// </summary>
        private BarrelAppearanceTemplate CurrentTemplate()
        {
            if (!family)
            {
                family = GetComponent<AmmunitionBarrelFamily>();
            }
            var plugin = DynamicStorageAmmunitionPilesPlugin.Current;
            if (plugin != null)
            {
                return plugin.GetAppearanceTemplate(family ? family.Kind : AmmunitionKind.Arrow);
            }
            return new BarrelAppearanceTemplate(1f, 0f, DefaultAmmoModelScale, DefaultFillBasis, DefaultLooksFullAt);
        }

        private void ApplyOrSave()
        {
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }
            if (!family)
            {
                family = GetComponent<AmmunitionBarrelFamily>();
            }
            // With no valid ZDO nothing is read or applied and applied stays false, so Update
            // tries again.
            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                return;
            }

            // Handle the one-frame ownership race: if AmmunitionBarrelPlacementPatches wrote our
            // placement choice but this script's initial Start() call ran before the
            // client became ZDO owner, commit the snapshot immediately on ownership.
            if (pendingPlacementSnapshot)
            {
                TryCommitPendingPlacementSnapshot();
            }

            var template = CurrentTemplate();
            var zdo = nview.GetZDO();

            // Scale and ammo scale treat zero or below as unsaved. Height uses NaN because zero
            // and negative offsets are legal. The strings treat empty as unsaved.
            var savedScale = zdo.GetFloat(ZdoScaleKey, -1f);
            var hasScale = savedScale > 0f;

            var savedHeight = zdo.GetFloat(ZdoHeightOffsetKey, float.NaN);
            var hasHeight = !float.IsNaN(savedHeight);

            var savedAmmoScale = zdo.GetFloat(ZdoAmmoModelScaleKey, -1f);
            var hasAmmoScale = savedAmmoScale > 0f;

            var savedFillBasis = zdo.GetString(ZdoFillBasisKey, "");
            var hasFillBasis = !string.IsNullOrEmpty(savedFillBasis);

            var savedFull = zdo.GetString(ZdoLooksFullAtKey, "");
            var hasFull = !string.IsNullOrEmpty(savedFull);

            // Fill in any snapshot values that are missing from the ZDO with the current template.
            // After this save, host config edits still do not affect that barrel unless the editor applies them.
            if (!hasScale || !hasHeight || !hasAmmoScale || !hasFillBasis || !hasFull)
            {
                // Only the owner writes missing keys. Other clients take the template values below
                // for display and save nothing.
                if (nview.IsOwner())
                {
                    if (!hasScale)
                    {
                        savedScale = template.BarrelScale;
                        zdo.Set(ZdoScaleKey, savedScale);
                    }
                    if (!hasHeight)
                    {
                        savedHeight = template.HeightOffset;
                        zdo.Set(ZdoHeightOffsetKey, savedHeight);
                    }
                    if (!hasAmmoScale)
                    {
                        savedAmmoScale = template.AmmoModelScale;
                        zdo.Set(ZdoAmmoModelScaleKey, savedAmmoScale);
                    }
                    if (!hasFillBasis)
                    {
                        savedFillBasis = NormalizeFillBasis(template.FillBasis);
                        zdo.Set(ZdoFillBasisKey, savedFillBasis);
                    }
                    if (!hasFull)
                    {
                        // During the first second of the barrel's life, wait and retry so a
                        // pending placement snapshot can land before config defaults are saved.
                        if (Time.time - startedAt < 1f && !pendingPlacementSnapshot)
                        {
                            // This returns before applying, so applied stays false and Update
                            // retries. Keys already written above in this call are kept.
                            return;
                        }
                        savedFull = NormalizeLooksFullAt(template.LooksFullAt);
                        zdo.Set(ZdoLooksFullAtKey, savedFull);
                    }
                }
            }

            // Fallbacks for non-owners and for any value still unsaved. These are used locally and
            // never written to the ZDO.
            if (savedScale <= 0f)
            {
                savedScale = template.BarrelScale;
            }
            if (float.IsNaN(savedHeight))
            {
                savedHeight = template.HeightOffset;
            }
            if (savedAmmoScale <= 0f)
            {
                savedAmmoScale = template.AmmoModelScale;
            }
            savedFillBasis = NormalizeFillBasis(String.IsNullOrEmpty(savedFillBasis) ? template.FillBasis : savedFillBasis);
            savedFull = NormalizeLooksFullAt(String.IsNullOrEmpty(savedFull) ? template.LooksFullAt : savedFull);

            // Setting applied stops the Update polling, so it stays false while a placement snapshot
            // still waits for ownership. After this, config changes reach this barrel only through
            // ApplyCurrentTemplateFromConfig.
            ApplyAppearance(savedScale, savedHeight, savedAmmoScale, savedFillBasis, savedFull);
            applied = !pendingPlacementSnapshot;
        }

        /// <summary>
        /// Captures the template at placement time, clears applied so Update resumes polling, and
        /// tries an immediate commit. If that fails, each later ApplyOrSave call retries it.
        /// </summary>
        internal void SavePlacementDefaults()
        {
            // Placement spawning can occur before the new object is cleanly recognized
            // as owned by this client, so defer the write until Start/Update have a ZDO.
            // Use current configured defaults unless the editor later changes them.
            var template = CurrentTemplate();
            pendingScale = template.BarrelScale;
            pendingHeightOffset = template.HeightOffset;
            pendingAmmoModelScale = template.AmmoModelScale;
            pendingFillBasis = template.FillBasis;
            pendingLooksFullAt = template.LooksFullAt;
            pendingPlacementSnapshot = true;
            pendingDeadline = Time.time + 15f;
            applied = false; // force re-apply on next Update cycle
            TryCommitPendingPlacementSnapshot();
        }

        private bool TryCommitPendingPlacementSnapshot()
        {
            if (!pendingPlacementSnapshot)
            {
                return false;
            }
            // Past the deadline the snapshot is dropped with a warning. The normal ApplyOrSave
            // path then fills missing keys from the template once this client owns the ZDO.
            if (Time.time > pendingDeadline)
            {
                Jotunn.Logger.LogWarning(gameObject.name + ": Ammunition Barrel placement appearance snapshot timed out before ZDO ownership became ready.");
                pendingPlacementSnapshot = false;
                return false;
            }
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }
            // Returns false without clearing the snapshot, so it stays pending until ownership
            // arrives or the deadline passes.
            if (!nview || !nview.IsValid() || nview.GetZDO() == null || !nview.IsOwner())
            {
                return false;
            }
            var zdo = nview.GetZDO();
            // Uses the same ranges ApplyAppearance enforces: scale 0.5 to 3, height −2 to 2, ammo
            // model 0.35 to 2.5. Unlike ApplyOrSave, which fills only missing keys, these writes
            // overwrite values already in the ZDO.
            zdo.Set(ZdoScaleKey, Mathf.Clamp(pendingScale, 0.5f, 3.0f));
            zdo.Set(ZdoHeightOffsetKey, Mathf.Clamp(pendingHeightOffset, -2.0f, 2.0f));
            zdo.Set(ZdoAmmoModelScaleKey, Mathf.Clamp(pendingAmmoModelScale, 0.35f, 2.5f));
            zdo.Set(ZdoFillBasisKey, NormalizeFillBasis(pendingFillBasis));
            zdo.Set(ZdoLooksFullAtKey, NormalizeLooksFullAt(pendingLooksFullAt));
            pendingPlacementSnapshot = false;
            Jotunn.Logger.LogInfo(gameObject.name + ": saved per-barrel scale/height/ammo-model/fill-basis/looks-full-at placement snapshot.");
            return true;
        }

        /// <summary>
        /// Scales the transform only: no ZDO write, no visual refresh, and height and fill state
        /// are left unchanged. For example, base (1,1,1) with 4 is clamped to 3 and gives (3,3,3).
        /// </summary>
        internal void ApplyPlacementPreview(float scaleMultiplier)
        {
            scaleMultiplier = Mathf.Clamp(scaleMultiplier, 0.5f, 3.0f);
            currentScaleMultiplier = scaleMultiplier;
            transform.localScale = new Vector3(
                baseScale.x * scaleMultiplier,
                baseScale.y * scaleMultiplier,
                baseScale.z * scaleMultiplier
            );
        }

        /// <summary>
        /// Owner-only way to push the current config onto a placed barrel. Whether it succeeds or
        /// not, result holds a message meant for the player.
        /// </summary>
        internal bool ApplyCurrentTemplateFromConfig(out string result)
        {
            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }
            if (!family)
            {
                family = GetComponent<AmmunitionBarrelFamily>();
            }

            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
            {
                result = "Placed barrel has no writable ZDO.";
                return false;
            }
            if (!nview.IsOwner())
            {
                result = "Cannot apply: this client is not the ZDO owner.";
                return false;
            }

            var template = CurrentTemplate();
            var scale = Mathf.Clamp(template.BarrelScale, 0.5f, 3.0f);
            var height = Mathf.Clamp(template.HeightOffset, -2.0f, 2.0f);
            var ammoScale = Mathf.Clamp(template.AmmoModelScale, 0.35f, 2.5f);
            var fillBasis = NormalizeFillBasis(template.FillBasis);
            var full = NormalizeLooksFullAt(template.LooksFullAt);
            // The move is the difference from the offset currently applied, read from this
            // component rather than the ZDO. For example, a current offset of 0.5 and a template
            // offset of 0.2 moves the barrel down by 0.3, so repeated applies do not stack.
            var previousHeight = currentHeightOffset;
            var verticalDelta = height - previousHeight;

            var zdo = nview.GetZDO();
            zdo.Set(ZdoScaleKey, scale);
            zdo.Set(ZdoHeightOffsetKey, height);
            zdo.Set(ZdoAmmoModelScaleKey, ammoScale);
            zdo.Set(ZdoFillBasisKey, fillBasis);
            zdo.Set(ZdoLooksFullAtKey, full);

            // Changes of 0.0001 or less skip both the move and the ZDO position write.
            if (Mathf.Abs(verticalDelta) > 0.0001f)
            {
                transform.position = transform.position + Vector3.up * verticalDelta;
                try
                {
                    // A failure here is only logged. The local move and key writes stay, and the
                    // method still returns true.
                    zdo.SetPosition(transform.position);
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning(gameObject.name + ": applied height offset locally but could not write ZDO position: " + ex.Message);
                }
            }

            ApplyAppearance(scale, height, ammoScale, fillBasis, full);
            // Stops Update polling, because the ZDO now holds a complete snapshot written by this
            // owner.
            applied = true;
            var familyName = AmmunitionCatalog.FamilyDisplayName(FamilyKind);
            result = "Applied current " + familyName + " barrel appearance configuration.";
            Jotunn.Logger.LogInfo(gameObject.name + ": " + result);
            return true;
        }

        /// <summary>
        /// Clamps and normalizes every input, stores it as the current value, and rescales the
        /// transform from baseScale. It then refreshes the visual with the storage's assigned
        /// prefab and count, or null and 0 without a storage component. The height offset is only
        /// recorded here; this method never moves the transform.
        /// </summary>
        private void ApplyAppearance(
            float scaleMultiplier,
            float heightOffset,
            float ammoModelScale,
            string fillBasis,
            string looksFullAt)
        {
            scaleMultiplier = Mathf.Clamp(scaleMultiplier, 0.5f, 3.0f);
            currentScaleMultiplier = scaleMultiplier;
            currentHeightOffset = Mathf.Clamp(heightOffset, -2.0f, 2.0f);
            currentAmmoModelScale = Mathf.Clamp(ammoModelScale, 0.35f, 2.5f);
            currentFillBasis = NormalizeFillBasis(fillBasis);
            currentLooksFullAt = NormalizeLooksFullAt(looksFullAt);

            transform.localScale = new Vector3(
                baseScale.x * scaleMultiplier,
                baseScale.y * scaleMultiplier,
                baseScale.z * scaleMultiplier
            );

            var visual = GetComponent<AmmunitionBarrelVisual>();
            var storage = GetComponent<AmmunitionBarrelStorage>();
            if (visual)
            {
                visual.Refresh(
                    storage ? storage.AssignedPrefabName : null,
                    storage ? storage.StoredCount : 0);
            }
        }

        /// <summary>
        /// "Storage Capacity" in any case returns itself; every other input, including null and unknown strings,
        /// returns "Occupied Slots".
        /// </summary>
        internal static string NormalizeFillBasis(string value)
        {
            if (String.Equals(value, "Occupied Slots", StringComparison.OrdinalIgnoreCase))
            {
                return "Occupied Slots";
            }
            if (String.Equals(value, "Stored Ammo Count", StringComparison.OrdinalIgnoreCase)
                || String.Equals(value, "Stored Ammunition Count", StringComparison.OrdinalIgnoreCase)
                || String.Equals(value, "Stored Item Count", StringComparison.OrdinalIgnoreCase))
            {
                return "Occupied Slots";
            }
            if (String.Equals(value, "Storage Capacity", StringComparison.OrdinalIgnoreCase))
            {
                return "Storage Capacity";
            }
            return "Occupied Slots";
        }

        /// <summary>
        /// Matches case-insensitively. "50%" itself falls through to the default, as do null and
        /// unknown strings, so "30%" becomes "50%".
        /// </summary>
        internal static string NormalizeLooksFullAt(string value)
        {
            if (String.Equals(value, "25%", StringComparison.OrdinalIgnoreCase)) return "25%";
            if (String.Equals(value, "75%", StringComparison.OrdinalIgnoreCase)) return "75%";
            if (String.Equals(value, "100%", StringComparison.OrdinalIgnoreCase)) return "100%";
            if (String.Equals(value, "Always Full", StringComparison.OrdinalIgnoreCase)) return "Always Full";
            return DefaultLooksFullAt;
        }

        /// <summary>
        /// Normalizes first, so unknown strings give 0.5. "Always Full" returns 0 and each
        /// percentage returns its own fraction, for example "75%" gives 0.75.
        /// </summary>
        internal static float LooksFullFraction(string value)
        {
            value = NormalizeLooksFullAt(value);
            if (value == "25%") return 0.25f;
            if (value == "75%") return 0.75f;
            if (value == "100%") return 1.0f;
            if (value == "Always Full") return 0.0f;
            return 0.5f;
        }
    }

    /// <summary>
    /// Read-only in-world controls are exposed through Valheim's native inspect UI.
    /// This avoids mouse-wheel conflicts with camera zoom and the repeated-Use spam
    /// caused by the vanilla Barrel pickup interaction. Actual values remain in
    /// BepInEx config.
    /// </summary>
    internal static class AmmunitionBarrelAppearanceEditorPatches
    {
        /// <summary>
        /// Frame of the last R apply. If GetHoverText runs more than once in one frame, GetKeyDown
        /// stays true for that frame, and this check limits the apply to one per key press.
        /// </summary>
        private static int lastApplyFrame = -1;

        /// <summary>
        /// Adds a postfix to the parameterless Container.GetHoverText. It returns false with no
        /// patch if harmony is null, if either method cannot be found, or if patching throws.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return false;
            }

            var getHoverText = AccessTools.Method(typeof(Container), "GetHoverText", Type.EmptyTypes);
            var postfix = AccessTools.Method(
                typeof(AmmunitionBarrelAppearanceEditorPatches),
                nameof(GetHoverTextPostfix));
            if (getHoverText == null || postfix == null)
            {
                Jotunn.Logger.LogWarning("Container.GetHoverText() not found; Ammunition Barrel appearance editor is unavailable.");
                return false;
            }

            try
            {
                harmony.Patch(getHoverText, postfix: new HarmonyMethod(postfix));
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Could not install Ammunition Barrel appearance editor hover: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs for every container's hover text. The capacity warning, and the debug status when
        /// enabled, are appended whenever a capacity component exists, even with the editor off.
        /// The editor section also needs a plugin instance, the editor setting and an appearance
        /// component.
        /// </summary>
        private static void GetHoverTextPostfix(Container __instance, ref string __result)
        {
            try
            {
                if (!__instance)
                {
                    return;
                }
                var plugin = DynamicStorageAmmunitionPilesPlugin.Current;

                var capacity = __instance.GetComponent<AmmunitionBarrelCapacity>();
                if (capacity)
                {
                    __result += capacity.SafetyWarning;
                    if (plugin != null && plugin.ShowStorageDebugTooltip)
                    {
                        __result += capacity.DebugStatus;
                    }
                }

                if (plugin == null || !plugin.AppearanceEditorEnabled)
                {
                    return;
                }

                var appearance = __instance.GetComponent<AmmunitionBarrelAppearance>();
                if (!appearance)
                {
                    return;
                }

                // Safe record/apply action. No repeated-use interception and
                // no continuous ZDO writes: this applies only the current config values.
                if (Input.GetKeyDown(KeyCode.R) && Time.frameCount != lastApplyFrame)
                {
                    lastApplyFrame = Time.frameCount;
                    string applyResult;
                    // The key is read inside the hover text, so R acts only while this container
                    // is hovered. The player sees the result message whether or not it succeeds;
                    // only rejections are logged.
                    var applied = appearance.ApplyCurrentTemplateFromConfig(out applyResult);
                    var player = Player.m_localPlayer;
                    if (player)
                    {
                        player.Message(MessageHud.MessageType.Center, applyResult, 0, null);
                    }
                    if (!applied)
                    {
                        Jotunn.Logger.LogWarning(__instance.gameObject.name + ": appearance editor apply rejected: " + applyResult);
                    }
                }

                __result += BuildEditorHoverText(appearance);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Ammunition Barrel hover extension failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the values currently applied on this barrel, which can differ from the config
        /// values R would write. Capacity shows 20 when no plugin instance exists.
        /// </summary>
        private static string BuildEditorHoverText(AmmunitionBarrelAppearance appearance)
        {
            if (!appearance)
            {
                return String.Empty;
            }

            var familyName = FamilyTitle(appearance.FamilyKind);
            var plugin = DynamicStorageAmmunitionPilesPlugin.Current;
            var capacity = plugin != null ? plugin.BarrelStorageCapacity : 20;
            return "\n<color=#5EC8FF><b>BARREL APPEARANCE EDITOR</b></color>"
                + "\n<color=#AAB4BC>" + familyName.ToUpperInvariant() + "</color>"
                + "\n<color=#8AD7FF>Barrel scale:</color> <color=#FFFFFF>" + appearance.CurrentScaleMultiplier.ToString("0.##") + "</color>"
                + "\n<color=#8AD7FF>Ammo model:</color> <color=#FFFFFF>" + appearance.CurrentAmmoModelScale.ToString("0.##") + "</color>"
                + "\n<color=#8AD7FF>Height offset:</color> <color=#FFFFFF>" + FormatSigned(appearance.CurrentHeightOffset) + "</color>"
                + "\n<color=#8AD7FF>Visual fill:</color> <color=#FFFFFF>" + appearance.CurrentFillBasis + " · " + appearance.CurrentLooksFullAt + "</color>"
                + "\n<color=#8AD7FF>Server capacity:</color> <color=#FFFFFF>" + capacity.ToString() + " slots</color>"
                + "\n<color=#FFD166><b>[R]</b></color> <color=#AAB4BC>Apply current " + familyName + " config</color>";
        }

        /// <summary>
        /// Any kind other than bolt or missile, including Arrow, gets the Arrow Barrel title.
        /// </summary>
        private static string FamilyTitle(AmmunitionKind kind)
        {
            if (kind == AmmunitionKind.CrossbowBolt)
            {
                return "Bolt Barrel";
            }
            if (kind == AmmunitionKind.BallistaMissile)
            {
                return "Missile Barrel";
            }
            return "Arrow Barrel";
        }

        /// <summary>
        /// 0.25 gives "+0.25", −0.1234 gives "-0.123", and 0.0004 gives "0", so near-zero offsets
        /// show without a sign.
        /// </summary>
        private static string FormatSigned(float value)
        {
            if (Mathf.Abs(value) < 0.0005f)
            {
                return "0";
            }
            return value > 0f ? ("+" + value.ToString("0.###")) : value.ToString("0.###");
        }
    }
}
