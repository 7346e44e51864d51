/*
 * Registers three ammunition storage barrels (arrow, crossbow bolt and ballista missile) as hammer
 * build pieces, each cloned from the vanilla piece_chest_barrel prefab. Awake binds the
 * configuration, installs the Harmony patch sets and waits for Jotunn's OnPrefabsRegistered event,
 * which initializes the ammunition catalog and builds the barrels once. Each clone keeps the
 * vanilla colliders, hides the inherited renderers and adds a cosmetic open-barrel mesh. It then
 * attaches the family, capacity, storage, visual and appearance components, sizes its container
 * grid from the server-synced slot count and scales itself by its family's appearance template.
 * Other classes reach the live configuration through the static Current instance, and some setting
 * changes are pushed to placed barrels or to the registered placement prefabs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// Jotunn's network check requires clients to run this plugin with a version matching down to
    /// the patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Patch)]
    internal sealed class DynamicStorageAmmunitionPilesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
        /// installed under this id.
        /// </summary>
        public const string PluginGuid = "com.gardetec.DynamicStorageAmmunitionPiles";
        public const string PluginName = "DynamicStorage Ammunition Piles";
        public const string PluginVersion = "1.0.2";
        /// <summary>
        /// Vanilla piece that every barrel is cloned from; it is looked up first in ZNetScene and
        /// then through Jotunn's PrefabManager.
        /// </summary>
        private const string VanillaBaseName = "piece_chest_barrel";

        /// <summary>
        /// Immutable per-family registration data: the clone's prefab name, the player-facing name
        /// and description, and the ammunition family it accepts.
        /// </summary>
        private sealed class BarrelDefinition
        {
            internal readonly string PrefabName;
            internal readonly string DisplayName;
            internal readonly string Description;
            internal readonly AmmunitionKind Kind;

            internal BarrelDefinition(string prefabName, string displayName, string description, AmmunitionKind kind)
            {
                PrefabName = prefabName;
                DisplayName = displayName;
                Description = description;
                Kind = kind;
            }
        }

        /// <summary>
        /// One entry per barrel family, registered in this order; the prefab names become the names
        /// of the Jotunn clones.
        /// </summary>
        private static readonly BarrelDefinition[] BarrelDefinitions = new BarrelDefinition[]
        {
            new BarrelDefinition("DSAP_ArrowBarrel", "Arrow Barrel", "Stores one arrow type at a time. Revealed after discovering any arrow.", AmmunitionKind.Arrow),
            new BarrelDefinition("DSAP_BoltBarrel", "Bolt Barrel", "Stores one crossbow bolt type at a time. Revealed after discovering any crossbow bolt.", AmmunitionKind.CrossbowBolt),
            new BarrelDefinition("DSAP_MissileBarrel", "Missile Barrel", "Stores one Ballista missile type at a time. Revealed after discovering any Ballista missile.", AmmunitionKind.BallistaMissile)
        };

        /// <summary>
        /// Filled only after PieceManager accepts a piece, so scale refreshes reach only barrels
        /// that were actually registered.
        /// </summary>
        private readonly Dictionary<AmmunitionKind, GameObject> registeredPrefabs = new Dictionary<AmmunitionKind, GameObject>();
        /// <summary>
        /// Unscaled clone scale per family, recorded before the template scale is applied and
        /// before the piece is handed to Jotunn.
        /// </summary>
        private readonly Dictionary<AmmunitionKind, Vector3> registeredBaseScales = new Dictionary<AmmunitionKind, Vector3>();

        private ConfigEntry<int> barrelSlots;
        private ConfigEntry<bool> barrelAppearanceEditor;
        private ConfigEntry<bool> showStorageDebugTooltip;
        private ConfigEntry<float> arrowBarrelScale;
        private ConfigEntry<float> arrowBarrelHeightOffset;
        private ConfigEntry<float> arrowAmmoModelScale;
        private ConfigEntry<string> arrowFillBasis;
        private ConfigEntry<string> arrowLooksFullAt;
        private ConfigEntry<float> boltBarrelScale;
        private ConfigEntry<float> boltBarrelHeightOffset;
        private ConfigEntry<float> boltAmmoModelScale;
        private ConfigEntry<string> boltFillBasis;
        private ConfigEntry<string> boltLooksFullAt;
        private ConfigEntry<float> missileBarrelScale;
        private ConfigEntry<float> missileBarrelHeightOffset;
        private ConfigEntry<float> missileAmmoModelScale;
        private ConfigEntry<string> missileFillBasis;
        private ConfigEntry<string> missileLooksFullAt;

        private Harmony harmony;
        /// <summary>
        /// Static handle that patches and components use to read configuration; it is set in Awake
        /// and cleared in OnDestroy only if it still points at this instance.
        /// </summary>
        internal static DynamicStorageAmmunitionPilesPlugin Current { get; private set; }
        /// <summary>
        /// Falls back to 20 when the entry is not yet bound, then normalizes: 40 stays 40, 30
        /// becomes 20 and 100 becomes 60.
        /// </summary>
        internal int BarrelStorageCapacity { get { return NormalizeStorageCapacity(barrelSlots != null ? barrelSlots.Value : 20); } }
        internal bool AppearanceEditorEnabled { get { return barrelAppearanceEditor != null && barrelAppearanceEditor.Value; } }
        internal bool ShowStorageDebugTooltip { get { return showStorageDebugTooltip != null && showStorageDebugTooltip.Value; } }

        /// <summary>
        /// Current is set and the config is bound before any patch is installed, so patched code
        /// reading Current sees bound entries rather than the null fallbacks of the getters.
        /// </summary>
        private void Awake()
        {
            Current = this;
            BindConfig();
            harmony = new Harmony(PluginGuid);
            AmmunitionBarrelInventoryPatches.Install(harmony);
            AmmunitionBarrelCapacityPatches.Install(harmony);
            AmmunitionBarrelPlacementPatches.Install(harmony);
            AmmunitionBarrelAppearanceEditorPatches.Install(harmony);
            AmmunitionBarrelUnlocks.Install(harmony);
            // Barrel creation is deferred until Jotunn has registered prefabs, because the vanilla
            // source and cached assets are looked up by name at that point.
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Unsubscribing again is harmless if the handler already removed itself. Unpatch errors
        /// are swallowed so that shutdown continues.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            if (harmony != null) { try { harmony.UnpatchSelf(); } catch { } }
            if (Current == this) { Current = null; }
        }

        /// <summary>
        /// Binds the shared slot count, the two local toggles and three appearance profiles, then
        /// hooks the change handlers that apply edits while the game is running.
        /// </summary>
        private void BindConfig()
        {
            // Only these four slot counts pass the entry's validation; BarrelStorageCapacity and
            // NormalizeStorageCapacity also snap any other stored value onto this set.
            AcceptableValueList<int> slotOptions = new AcceptableValueList<int>(new int[] { 10, 20, 40, 60 });

            // Jotunn's BindConfig extension with the synced flag set to true, so the server's
            // value is pushed to clients.
            barrelSlots = Config.BindConfig(
                "Server Settings",
                "Ammunition Barrel Slots",
                20,
                "Server-controlled inventory slot count shared by Arrow, Bolt, and Missile Barrels. Options: 10, 20, 40, or 60.",
                true,
                100,
                slotOptions);

            // A local, unsynced toggle; Order controls where ConfigurationManager lists it.
            barrelAppearanceEditor = Config.Bind(
                "Appearance Editor",
                "Barrel Appearance Editor",
                false,
                new ConfigDescription(
                    "Shows a colour-coded appearance summary while looking at DynamicStorage Ammunition Piles barrels and enables R to apply the current configuration for that exact barrel family to the placed piece. Appearance changes are saved on the placed piece and replicated through its ZDO.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100 }));

            showStorageDebugTooltip = Config.Bind(
                "Advanced Debug",
                "Show Storage Debug Tooltip",
                false,
                new ConfigDescription(
                    "Advanced/debug only. Shows live Ammunition Barrel capacity, grid and item-safety diagnostics in the hover text. Real storage-safety warnings remain visible even when this is disabled.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100, IsAdvanced = true }));

            // Arrow defaults: barrel scale 1.0, no height offset, ammunition model scale 0.80,
            // filling by occupied slots and looking full at 50%.
            BindAppearanceProfile(
                "Arrow Barrel Appearance",
                1.0f, 0.0f, 0.80f,
                "Occupied Slots", "50%",
                out arrowBarrelScale, out arrowBarrelHeightOffset, out arrowAmmoModelScale, out arrowFillBasis, out arrowLooksFullAt);

            // Bolt barrels default to a smaller body (0.6) with larger bolt models (1.8).
            BindAppearanceProfile(
                "Bolt Barrel Appearance",
                0.6f, 0.0f, 1.8f,
                "Occupied Slots", "50%",
                out boltBarrelScale, out boltBarrelHeightOffset, out boltAmmoModelScale, out boltFillBasis, out boltLooksFullAt);

            // Missile barrels default to a larger body (1.5) with smaller missile models (0.6).
            BindAppearanceProfile(
                "Missile Barrel Appearance",
                1.5f, 0.0f, 0.6f,
                "Occupied Slots", "50%",
                out missileBarrelScale, out missileBarrelHeightOffset, out missileAmmoModelScale, out missileFillBasis, out missileLooksFullAt);

            // A slot change refreshes every live barrel. A scale change rescales only the
            // registered placement prefab, since each placed barrel keeps its own saved scale; the
            // other appearance entries have no handler here.
            barrelSlots.SettingChanged += delegate { AmmunitionBarrelCapacity.RefreshAll(); };
            arrowBarrelScale.SettingChanged += delegate { RefreshPlacementTemplateScale(AmmunitionKind.Arrow); };
            boltBarrelScale.SettingChanged += delegate { RefreshPlacementTemplateScale(AmmunitionKind.CrossbowBolt); };
            missileBarrelScale.SettingChanged += delegate { RefreshPlacementTemplateScale(AmmunitionKind.BallistaMissile); };
        }

        /// <summary>
        /// Binds the five appearance entries of one family under a single section and returns them
        /// through the out parameters. The descending Order values keep them listed as scale,
        /// height, ammunition scale, fill basis and looks-full threshold.
        /// </summary>
        private void BindAppearanceProfile(
            string section,
            float defaultBarrelScale,
            float defaultHeightOffset,
            float defaultAmmoModelScale,
            string defaultFillBasis,
            string defaultLooksFullAt,
            out ConfigEntry<float> scale,
            out ConfigEntry<float> heightOffset,
            out ConfigEntry<float> ammoScale,
            out ConfigEntry<string> fillBasis,
            out ConfigEntry<string> looksFullAt)
        {
            scale = Config.Bind(
                section,
                "Barrel Scale",
                defaultBarrelScale,
                new ConfigDescription(
                    "Template barrel scale for newly placed barrels of this family. Each placed barrel saves its own value.",
                    new AcceptableValueRange<float>(0.5f, 3.0f),
                    new ConfigurationManagerAttributes { Order = 100 }));

            heightOffset = Config.Bind(
                section,
                "Barrel Height Offset",
                defaultHeightOffset,
                new ConfigDescription(
                    "Vertical placement offset for newly placed barrels of this family. Each placed barrel saves its own value.",
                    new AcceptableValueRange<float>(-2.0f, 2.0f),
                    new ConfigurationManagerAttributes { Order = 95 }));

            ammoScale = Config.Bind(
                section,
                "Ammunition Model Scale",
                defaultAmmoModelScale,
                new ConfigDescription(
                    "Scale multiplier for complete visible ammunition models. 1.00 is the exact vanilla gameplay-prefab size before the barrel's own scale is applied.",
                    new AcceptableValueRange<float>(0.35f, 2.5f),
                    new ConfigurationManagerAttributes { Order = 90 }));

            fillBasis = Config.Bind(
                section,
                "Fill Based On",
                defaultFillBasis,
                new ConfigDescription(
                    "How this barrel's visual growth is measured. Occupied Slots counts used inventory slots. Storage Capacity uses the actual number of projectiles stored against the server-selected slot capacity multiplied by that ammunition's stack size. Saved into each placed barrel.",
                    new AcceptableValueList<string>(AmmunitionBarrelAppearance.FillBasisOptions),
                    new ConfigurationManagerAttributes { Order = 85 }));

            looksFullAt = Config.Bind(
                section,
                "Looks Full At",
                defaultLooksFullAt,
                new ConfigDescription(
                    "How quickly this barrel reaches its 20-projectile full visual. 50% means full at half of the selected fill basis; the threshold scales with the server-selected 10 / 20 / 40 / 60 slot capacity. Always Full disables dynamic visual fill. Saved into each placed barrel.",
                    new AcceptableValueList<string>(AmmunitionBarrelAppearance.LooksFullAtOptions),
                    new ConfigurationManagerAttributes { Order = 80 }));
        }

        /// <summary>
        /// Builds a snapshot of a family's current appearance settings. The null fallbacks match
        /// the bound defaults, and the clamps repeat the bound ranges, so an out-of-range value is
        /// capped (a scale of 5 becomes 3). Any kind other than bolt or missile gets the arrow
        /// profile.
        /// </summary>
        internal BarrelAppearanceTemplate GetAppearanceTemplate(AmmunitionKind kind)
        {
            if (kind == AmmunitionKind.CrossbowBolt)
            {
                return new BarrelAppearanceTemplate(
                    Mathf.Clamp(boltBarrelScale != null ? boltBarrelScale.Value : 0.60f, 0.5f, 3f),
                    Mathf.Clamp(boltBarrelHeightOffset != null ? boltBarrelHeightOffset.Value : 0f, -2f, 2f),
                    Mathf.Clamp(boltAmmoModelScale != null ? boltAmmoModelScale.Value : 1.80f, 0.35f, 2.5f),
                    AmmunitionBarrelAppearance.NormalizeFillBasis(boltFillBasis != null ? boltFillBasis.Value : "Occupied Slots"),
                    AmmunitionBarrelAppearance.NormalizeLooksFullAt(boltLooksFullAt != null ? boltLooksFullAt.Value : "50%"));
            }

            if (kind == AmmunitionKind.BallistaMissile)
            {
                return new BarrelAppearanceTemplate(
                    Mathf.Clamp(missileBarrelScale != null ? missileBarrelScale.Value : 1.50f, 0.5f, 3f),
                    Mathf.Clamp(missileBarrelHeightOffset != null ? missileBarrelHeightOffset.Value : 0f, -2f, 2f),
                    Mathf.Clamp(missileAmmoModelScale != null ? missileAmmoModelScale.Value : 0.60f, 0.35f, 2.5f),
                    AmmunitionBarrelAppearance.NormalizeFillBasis(missileFillBasis != null ? missileFillBasis.Value : "Occupied Slots"),
                    AmmunitionBarrelAppearance.NormalizeLooksFullAt(missileLooksFullAt != null ? missileLooksFullAt.Value : "50%"));
            }

            return new BarrelAppearanceTemplate(
                Mathf.Clamp(arrowBarrelScale != null ? arrowBarrelScale.Value : 1.00f, 0.5f, 3f),
                Mathf.Clamp(arrowBarrelHeightOffset != null ? arrowBarrelHeightOffset.Value : 0f, -2f, 2f),
                Mathf.Clamp(arrowAmmoModelScale != null ? arrowAmmoModelScale.Value : 0.80f, 0.35f, 2.5f),
                AmmunitionBarrelAppearance.NormalizeFillBasis(arrowFillBasis != null ? arrowFillBasis.Value : "Occupied Slots"),
                AmmunitionBarrelAppearance.NormalizeLooksFullAt(arrowLooksFullAt != null ? arrowLooksFullAt.Value : "50%"));
        }

        /// <summary>
        /// Removes itself first, so the barrels are built only once even if the event fires again.
        /// The catalog is initialized before RegisterBarrels, whose summary log reads
        /// AmmunitionCatalog.SupportedCount.
        /// </summary>
        private void OnPrefabsRegistered()
        {
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            AmmunitionCatalog.Initialize();
            RegisterBarrels();
        }

        /// <summary>
        /// Finds and validates the vanilla source and the open-barrel assets once, then registers
        /// each family. Any missing prerequisite logs an error and creates no barrels at all.
        /// </summary>
        private void RegisterBarrels()
        {
            GameObject source = null;
            // The live scene instance is preferred; Jotunn's PrefabManager is the fallback when
            // ZNetScene is absent or lacks the prefab.
            if (ZNetScene.instance) { source = ZNetScene.instance.GetPrefab(VanillaBaseName); }
            if (!source) { source = PrefabManager.Instance.GetPrefab(VanillaBaseName); }
            if (!source)
            {
                Logger.LogError("Could not create ammunition barrels: live vanilla source '" + VanillaBaseName + "' was not found.");
                return;
            }

            Piece sourcePiece = source.GetComponent<Piece>();
            ZNetView sourceZNetView = source.GetComponent<ZNetView>();
            WearNTear sourceWearNTear = source.GetComponent<WearNTear>();
            Container sourceContainer = source.GetComponent<Container>();
            Collider[] sourceColliders = source.GetComponentsInChildren<Collider>(true);
            // The clone must be a complete networked, destructible container with at least one
            // collider, because the barrels rely on the inherited colliders and container.
            if (!sourcePiece || !sourceZNetView || !sourceWearNTear || !sourceContainer || sourceColliders.Length == 0)
            {
                Logger.LogError(
                    "Could not create ammunition barrels: '" + VanillaBaseName + "' was not the expected complete build piece " +
                    "(Piece=" + Bool(sourcePiece) + ", ZNetView=" + Bool(sourceZNetView) + ", WearNTear=" + Bool(sourceWearNTear) + ", " +
                    "Container=" + Bool(sourceContainer) + ", Colliders=" + sourceColliders.Length + ").");
                return;
            }

            // The open-barrel mesh and material are taken from Jotunn's asset cache by name and
            // are shared by all three families.
            Mesh openBarrelMesh = Jotunn.Managers.PrefabManager.Cache.GetPrefab<Mesh>("barrel");
            Material openBarrelMaterial = Jotunn.Managers.PrefabManager.Cache.GetPrefab<Material>("barrelplayer_mat");
            if (!openBarrelMesh || !openBarrelMaterial)
            {
                Logger.LogError("Could not create ammunition barrels: open barrel assets were unavailable (mesh=" + Bool(openBarrelMesh) + ", material=" + Bool(openBarrelMaterial) + ").");
                return;
            }

            int registered = 0;
            // A family that fails to register is only counted out, so the others still register.
            for (int i = 0; i < BarrelDefinitions.Length; i++)
            {
                if (RegisterBarrel(BarrelDefinitions[i], source, sourcePiece, sourceColliders.Length, openBarrelMesh, openBarrelMaterial)) { registered++; }
            }

            Logger.LogInfo(
                "Registered " + registered + "/" + BarrelDefinitions.Length + " family-specific ammunition barrels; " +
                "capacity=" + BarrelStorageCapacity + ", supportedAmmo=" + AmmunitionCatalog.SupportedCount + ". " +
                "Arrow/Bolt/Missile patterns are revealed independently when the player discovers that ammunition family.");
        }

        /// <summary>
        /// Turns one clone of the vanilla barrel into a family-specific piece. It returns false if
        /// the clone, the open visual or the Jotunn registration fails, and records the prefab for
        /// later scale refreshes only on success.
        /// </summary>
        private bool RegisterBarrel(BarrelDefinition definition, GameObject source, Piece sourcePiece, int sourceColliderCount, Mesh openBarrelMesh, Material openBarrelMaterial)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(definition.PrefabName, source);
            if (!prefab)
            {
                Logger.LogError("Could not clone live vanilla source '" + VanillaBaseName + "' for " + definition.DisplayName + ".");
                return false;
            }

            // The body anchor is located before the renderers are disabled; the open visual copies
            // its transform.
            Transform bodyAnchor = FindVanillaBodyAnchor(prefab);
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            int hiddenClosedRenderers = 0;
            // Every inherited renderer, including any LOD and lid renderers, is disabled. The
            // colliders stay active, so placement and collision still use the vanilla shape.
            for (int i = 0; i < renderers.Length; i++)
            {
                if (!renderers[i]) { continue; }
                renderers[i].enabled = false;
                hiddenClosedRenderers++;
            }

            if (!CreateOpenBarrelVisual(prefab, bodyAnchor, openBarrelMesh, openBarrelMaterial))
            {
                // A clone whose visual could not be built is destroyed immediately rather than
                // registered half-built.
                UnityEngine.Object.DestroyImmediate(prefab);
                return false;
            }

            AmmunitionBarrelFamily family = prefab.GetComponent<AmmunitionBarrelFamily>();
            if (!family) { family = prefab.AddComponent<AmmunitionBarrelFamily>(); }
            // Tags the prefab with its ammunition family for the other components and patches to
            // read.
            family.Setup(definition.Kind);

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = definition.DisplayName;
            piece.m_description = definition.Description;
            // The icon is copied only when the source has one, so a missing source icon leaves the
            // clone's own value untouched.
            if (sourcePiece.m_icon) { piece.m_icon = sourcePiece.m_icon; }

            Container container = prefab.GetComponent<Container>();
            container.m_name = definition.DisplayName;
            // The live slot count is owned by Jotunn's server-synced config and is applied by
            // AmmunitionBarrelCapacity when the exact runtime Container component is present.
            if (!prefab.GetComponent<AmmunitionBarrelCapacity>()) { prefab.AddComponent<AmmunitionBarrelCapacity>(); }
            int gridWidth;
            int gridHeight;
            // With capacity protection available, the grid matches the configured slot count (20
            // gives 5 by 4). Otherwise a fixed 10 by 10 grid of 100 slots is used.
            if (AmmunitionBarrelCapacityPatches.ProtectionAvailable)
            {
                GetStorageGrid(BarrelStorageCapacity, out gridWidth, out gridHeight);
            }
            else
            {
                gridWidth = 10;
                gridHeight = 10;
            }
            container.m_width = gridWidth;
            container.m_height = gridHeight;
            if (!prefab.GetComponent<AmmunitionBarrelStorage>()) { prefab.AddComponent<AmmunitionBarrelStorage>(); }

            if (!prefab.GetComponent<AmmunitionBarrelVisual>()) { prefab.AddComponent<AmmunitionBarrelVisual>(); }

            // The unscaled clone scale must be read before the template scale below multiplies it.
            // Both the appearance component and later template refreshes multiply from this value,
            // so a scale change never compounds on a scale that was already applied.
            Vector3 baseScale = prefab.transform.localScale;
            registeredBaseScales[definition.Kind] = baseScale;
            AmmunitionBarrelAppearance appearance = prefab.GetComponent<AmmunitionBarrelAppearance>();
            if (!appearance) { appearance = prefab.AddComponent<AmmunitionBarrelAppearance>(); }
            appearance.Setup(baseScale);
            BarrelAppearanceTemplate appearanceTemplate = GetAppearanceTemplate(definition.Kind);
            // For example, a base scale of (1,1,1) and a bolt template scale of 0.6 gives a
            // placement prefab of (0.6,0.6,0.6).
            prefab.transform.localScale = Multiply(baseScale, appearanceTemplate.BarrelScale);

            // Preserve the closed chest's solid placement mesh. This is the key ward-collision fix:
            // the open mesh is cosmetic only and has no collider.
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            // Disables WearNTear's automatically created destruction fragments for this piece.
            if (wearNTear) { wearNTear.m_autoCreateFragments = false; }

            // Built with the hammer under Misc for 10 FineWood and 2 Bronze; the true flag marks
            // each requirement as recoverable when the piece is deconstructed.
            PieceConfig config = new PieceConfig();
            config.PieceTable = PieceTables.Hammer;
            config.Category = PieceCategories.Misc;
            config.AddRequirement(new RequirementConfig("FineWood", 10, 0, true));
            config.AddRequirement(new RequirementConfig("Bronze", 2, 0, true));

            CustomPiece customPiece = new CustomPiece(prefab, true, config);
            bool added = PieceManager.Instance.AddPiece(customPiece);
            // On rejection the family is not added to registeredPrefabs, so later scale refreshes
            // skip it.
            if (!added)
            {
                Logger.LogError("Jotunn PieceManager rejected '" + definition.DisplayName + "'.");
                return false;
            }

            registeredPrefabs[definition.Kind] = prefab;
            // Hands the piece to the unlock logic, which reveals it when the player discovers that
            // ammunition family.
            AmmunitionBarrelUnlocks.RegisterPiece(definition.Kind, piece);

            Logger.LogInfo(
                "Registered '" + definition.DisplayName + "' (" + definition.Kind + ") from live '" + VanillaBaseName + "': " +
                "preserved " + sourceColliderCount + " vanilla collider(s), disabled " + hiddenClosedRenderers + " inherited renderer(s), " +
                "barrelScale=" + appearanceTemplate.BarrelScale.ToString("0.##") + ", ammoScale=" + appearanceTemplate.AmmoModelScale.ToString("0.##") +
                ", fillBasis=" + appearanceTemplate.FillBasis + ", looksFullAt=" + appearanceTemplate.LooksFullAt + ".");
            return true;
        }

        /// <summary>
        /// Adds a child with the open-barrel mesh, parented beside the vanilla body and copying its
        /// local position, rotation, scale and layer so that it sits where the closed body was.
        /// Without an anchor it sits at the piece root with an identity transform. No collider is
        /// added.
        /// </summary>
        private GameObject CreateOpenBarrelVisual(GameObject prefab, Transform bodyAnchor, Mesh mesh, Material material)
        {
            Transform parent = bodyAnchor && bodyAnchor.parent ? bodyAnchor.parent : prefab.transform;
            GameObject visual = new GameObject("DSAP_OpenBarrelVisual");
            visual.transform.SetParent(parent, false);
            if (bodyAnchor)
            {
                visual.transform.localPosition = bodyAnchor.localPosition;
                visual.transform.localRotation = bodyAnchor.localRotation;
                visual.transform.localScale = bodyAnchor.localScale;
                visual.layer = bodyAnchor.gameObject.layer;
            }
            else
            {
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one;
                visual.layer = prefab.layer;
                Logger.LogWarning("Vanilla barrel body anchor was not found; open visual is using the Piece root as a fallback.");
            }

            MeshFilter filter = visual.AddComponent<MeshFilter>();
            // The shared mesh and material assignments reference the cached assets, so all barrels
            // draw the same mesh and material.
            filter.sharedMesh = mesh;
            MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.enabled = true;
            return visual;
        }

        /// <summary>
        /// Tries three lookups in order: the exact child path, then any mesh renderer named
        /// blackmetalchest (case-insensitive), then a renderer using the open-barrel material whose
        /// name contains neither "top" nor "LOD". Returns null when none match, and the caller then
        /// falls back to the root.
        /// </summary>
        private static Transform FindVanillaBodyAnchor(GameObject prefab)
        {
            if (!prefab) { return null; }
            // Exact live-source path first.
            Transform exact = prefab.transform.Find("New/blackmetalchest");
            if (exact) { return exact; }

            MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer current = renderers[i];
                if (!current) { continue; }
                if (string.Equals(current.gameObject.name, "blackmetalchest", StringComparison.OrdinalIgnoreCase))
                {
                    return current.transform;
                }
            }

            // Backstop: use the renderer whose material is the open barrel material.
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer current = renderers[i];
                if (!current || !current.sharedMaterial) { continue; }
                if (string.Equals(current.sharedMaterial.name, "barrelplayer_mat", StringComparison.OrdinalIgnoreCase)
                    && current.gameObject.name.IndexOf("top", StringComparison.OrdinalIgnoreCase) < 0
                    && current.gameObject.name.IndexOf("LOD", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return current.transform;
                }
            }
            return null;
        }

        /// <summary>
        /// Recomputes the placement prefab's scale from the stored base scale, so changes do not
        /// compound: with base 1, going from 0.6 to 1.2 gives 1.2, not 0.72. Unregistered families
        /// are ignored, and a missing base scale falls back to one.
        /// </summary>
        private void RefreshPlacementTemplateScale(AmmunitionKind kind)
        {
            GameObject prefab;
            if (!registeredPrefabs.TryGetValue(kind, out prefab) || !prefab) { return; }
            Vector3 baseScale;
            if (!registeredBaseScales.TryGetValue(kind, out baseScale)) { baseScale = Vector3.one; }
            prefab.transform.localScale = Multiply(baseScale, GetAppearanceTemplate(kind).BarrelScale);
        }

        /// <summary>
        /// Returns the four allowed counts unchanged. Any value of 60 or more becomes 60, and
        /// anything else, such as 0, 30 or a negative number, becomes 20.
        /// </summary>
        internal static int NormalizeStorageCapacity(int value)
        {
            if (value == 10) { return 10; }
            if (value == 20) { return 20; }
            if (value == 40) { return 40; }
            if (value == 60) { return 60; }
            if (value >= 60) { return 60; }
            return 20;
        }

        /// <summary>
        /// Unlike NormalizeStorageCapacity, any value outside the four options maps to 80.
        /// </summary>
        private static int NormalizeSafeCapacity(int value)
        {
            if (value == 10) { return 10; }
            if (value == 20) { return 20; }
            if (value == 40) { return 40; }
            if (value == 60) { return 60; }
            return 80;
        }

        /// <summary>
        /// Each grid's width times height equals its capacity: 10, 20, 40, 60, or 80 for the 8 by
        /// 10 default.
        /// </summary>
        internal static void GetSafeStorageGrid(int capacity, out int width, out int height)
        {
            switch (NormalizeSafeCapacity(capacity))
            {
                case 10: width = 5; height = 2; return;
                case 20: width = 5; height = 4; return;
                case 40: width = 8; height = 5; return;
                case 60: width = 6; height = 10; return;
                default: width = 8; height = 10; return;
            }
        }

        /// <summary>
        /// Same grid as GetSafeStorageGrid; when called with BarrelStorageCapacity the value is
        /// already one of 10, 20, 40 or 60, so the 80-slot case is not reached on that path.
        /// </summary>
        internal static void GetStorageGrid(int capacity, out int width, out int height)
        {
            GetSafeStorageGrid(capacity, out width, out height);
        }

        /// <summary>
        /// Uniform scaling of every component; used to apply a template scale to the recorded base
        /// scale.
        /// </summary>
        private static Vector3 Multiply(Vector3 value, float multiplier)
        {
            return new Vector3(value.x * multiplier, value.y * multiplier, value.z * multiplier);
        }

        /// <summary>
        /// Uses Unity's object truthiness for the log text, so a destroyed object also reports
        /// "no".
        /// </summary>
        private static string Bool(UnityEngine.Object value) { return value ? "yes" : "no"; }
    }
}
