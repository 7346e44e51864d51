/*
 * Unity component on a barrel that holds either arrows or bolts, chosen by its
 * AmmunitionBarrelFamily, and that locks to one ammunition prefab at a time. Start and then
 * Update, at most every 0.2 unscaled seconds, call RefreshState. RefreshState registers the
 * container's current Inventory in a static Registry, works out the locked prefab, stack total and
 * used slot count from the contents, falls back to the value saved in the ZDO, writes that value
 * back when this peer owns the ZDO, and redraws AmmunitionBarrelVisual on any change. The
 * inventory patches reach this component through ForInventory and call Allows or AllowsPrefab and
 * NotifyRejected. Disabling or destroying the component removes its Registry entry.
 */
namespace DynamicStorageAmmunitionPiles
{
    using System.Collections.Generic;
    using UnityEngine;

    // Allows exactly one barrel family (arrows OR bolts) per storage, and blocks
    // insertion of the wrong ammunition type.
    //
    // The first item type placed in the barrel assigns the storage until the user empties it.
    // The assigned type is persisted on the barrel's ZDO so the visual model survives logout/reload.
    public sealed class AmmunitionBarrelStorage : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the locked prefab name. RefreshState writes an empty string when nothing
        /// is locked.
        /// </summary>
        private const string ZdoAssignedKey = "DSAP.AssignedAmmo";

        private Container container;
        private Inventory inventory;
        private ZNetView nview;
        private AmmunitionBarrelFamily family;

        /// <summary>
        /// The cached lock. It is null when unlocked and may come from the ZDO while the inventory
        /// holds no ammunition.
        /// </summary>
        private string assignedPrefab;
        /// <summary>
        /// Stack total and slot count of the locked type only. Other ammunition types in a mixed
        /// barrel are not counted.
        /// </summary>
        private int storedCount;
        private int occupiedSlotCount;
        private float nextRefresh;
        /// <summary>
        /// Starting at -10 makes the first rejection show at once, because unscaledTime minus -10
        /// is at least 10, which is above the 0.6-second throttle.
        /// </summary>
        private float lastRejectMessageTime = -10f;
        private bool mixedWarningShown;
        /// <summary>
        /// Set once the current inventory has been seen holding items; until then it may not be loaded yet.
        /// </summary>
        private bool contentsSeen;
        /// <summary>
        /// Static and shared by every barrel. It is the only way the Harmony patches get from an
        /// Inventory to its barrel, so an inventory that is not registered is never restricted.
        /// </summary>
        private static readonly Dictionary<Inventory, AmmunitionBarrelStorage> Registry = new Dictionary<Inventory, AmmunitionBarrelStorage>();

        internal string AssignedPrefabName { get { return this.assignedPrefab; } }
        internal int StoredCount { get { return this.storedCount; } }
        internal int OccupiedSlotCount { get { return this.occupiedSlotCount; } }

        internal AmmunitionKind AllowedKind
        {
            // Without a family component the barrel behaves as an arrow barrel.
            get { return this.family ? this.family.Kind : AmmunitionKind.Arrow; }
        }

        internal Container Container
        {
            get { if (!this.container) { this.container = this.GetComponent<Container>(); } return this.container; }
        }

        private void OnEnable()
        {
            // Makes the first Update after enabling refresh right away. That refresh also
            // registers the inventory again, because OnDisable cleared this.inventory.
            this.nextRefresh = 0f;
        }

        private void Start()
        {
            this.container = this.GetComponent<Container>();
            this.nview = this.GetComponent<ZNetView>();
            this.family = this.GetComponent<AmmunitionBarrelFamily>();
            // forceVisual redraws even when the computed state equals the default field values,
            // for example an empty barrel.
            this.RefreshState(true);
        }

        private void Update()
        {
            if (Time.unscaledTime < this.nextRefresh)
            {
                return;
            }

            this.nextRefresh = Time.unscaledTime + 0.2f;
            this.RefreshState(false);
        }

        private void OnDisable()
        {
            this.UnregisterInventory();
        }

        private void OnDestroy()
        {
            this.UnregisterInventory();
        }

        private void RefreshState(bool forceVisual)
        {
            if (!this.container)
            {
                this.container = this.GetComponent<Container>();
            }

            if (!this.nview)
            {
                this.nview = this.GetComponent<ZNetView>();
            }

            if (!this.family)
            {
                this.family = this.GetComponent<AmmunitionBarrelFamily>();
            }

            if (!this.container)
            {
                return;
            }

            Inventory currentInventory = this.container.GetInventory();
            // The container can hand out a new Inventory object. The old one is unregistered first
            // so the Registry never keeps a stale key pointing at this barrel.
            if (!ReferenceEquals(this.inventory, currentInventory))
            {
                this.UnregisterInventory();
                this.inventory = currentInventory;
                // A new inventory may not be loaded yet, so an empty result must not clear the
                // lock until contents have been seen.
                this.contentsSeen = false;
                if (this.inventory != null)
                {
                    Registry[this.inventory] = this;
                }
            }

            bool mixed;
            int count;
            int usedSlots;
            string inventoryAssignment = this.ResolveAssignmentFromInventory(out mixed, out count, out usedSlots);
            string zdoAssignment = this.ReadAssignedFromZdo();
            // The contents decide first. The ZDO value applies only when the inventory holds no
            // recognized ammunition, for example right after loading, so the visual keeps its
            // model until the items arrive.
            string resolvedAssignment = !string.IsNullOrEmpty(inventoryAssignment)
                ? inventoryAssignment
                : zdoAssignment;

            // Any item counts as seen here, not only ammunition.
            if (this.inventory != null && this.inventory.GetAllItems().Count > 0)
            {
                this.contentsSeen = true;
            }

            // An inventory emptied after its contents were seen clears the lock even if the ZDO still
            // holds a type, which is what releases the barrel for a new ammunition type.
            if (this.contentsSeen && this.inventory != null && this.inventory.GetAllItems().Count == 0)
            {
                resolvedAssignment = null;
                count = 0;
                usedSlots = 0;
            }

            // Warns once for each mixed period. When the contents stop being mixed the flag
            // resets, so a later mix warns again.
            if (mixed && !this.mixedWarningShown)
            {
                this.mixedWarningShown = true;
                Jotunn.Logger.LogWarning($"{this.gameObject.name}: multiple ammunition types were already present. New inserts will be restricted to the first detected type until the barrel is emptied.");
            }

            if (!mixed)
            {
                this.mixedWarningShown = false;
            }

            bool assignmentChanged = !string.Equals(this.assignedPrefab, resolvedAssignment, System.StringComparison.Ordinal);
            bool countChanged = this.storedCount != count;
            bool slotsChanged = this.occupiedSlotCount != usedSlots;

            this.assignedPrefab = resolvedAssignment;
            this.storedCount = count;
            this.occupiedSlotCount = usedSlots;

            // Persist the assignment on the ZDO.
            if (this.nview && this.nview.IsValid() && this.nview.IsOwner() && this.nview.GetZDO() != null)
            {
                string storedInZdo = this.nview.GetZDO().GetString(ZdoAssignedKey, "");
                string wanted = this.assignedPrefab ?? "";
                if (!string.Equals(storedInZdo, wanted, System.StringComparison.Ordinal))
                {
                    this.nview.GetZDO().Set(ZdoAssignedKey, wanted);
                }
            }

            // The visual gets the lock and the count, and only when one of the tracked values
            // changed or a redraw was forced.
            if (assignmentChanged || countChanged || slotsChanged || forceVisual)
            {
                AmmunitionBarrelVisual visual = this.GetComponent<AmmunitionBarrelVisual>();
                if (visual)
                {
                    visual.Refresh(this.assignedPrefab, this.storedCount);
                }
            }
        }

        private string ReadAssignedFromZdo()
        {
            if (!this.nview || !this.nview.IsValid() || this.nview.GetZDO() == null)
            {
                return null;
            }

            string stored = this.nview.GetZDO().GetString(ZdoAssignedKey, "");
            // A stored name the catalog does not support is treated as no lock.
            if (!AmmunitionCatalog.IsSupported(stored))
            {
                return null;
            }

            return stored;
        }

        /// <summary>
        /// Returns the first recognized prefab in GetAllItems order and skips items for which
        /// PrefabName gives null or empty. Example: slots [A×20, B×10, A×5] return A, with mixed =
        /// true, count = 25 and usedSlots = 2. A negative stack adds 0 to the count but still
        /// counts its slot.
        /// </summary>
        private string ResolveAssignmentFromInventory(out bool mixed, out int count, out int usedSlots)
        {
            mixed = false;
            count = 0;
            usedSlots = 0;
            if (this.inventory == null)
            {
                return null;
            }

            string first = null;
            foreach (ItemDrop.ItemData item in this.inventory.GetAllItems())
            {
                string prefab = AmmunitionCatalog.PrefabName(item);
                if (string.IsNullOrEmpty(prefab))
                {
                    continue;
                }

                if (first == null)
                {
                    first = prefab;
                }
                else if (!string.Equals(first, prefab, System.StringComparison.Ordinal))
                {
                    // Keep the first detected type but flag the mixed contents.
                    mixed = true;
                }

                if (string.Equals(first, prefab, System.StringComparison.Ordinal))
                {
                    count += Mathf.Max(0, item.m_stack);
                    usedSlots += 1;
                }
            }

            return first;
        }

        internal bool Allows(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                // A null item is allowed, so the patches let the game method handle it.
                return true;
            }

            return this.AllowsPrefab(AmmunitionCatalog.PrefabName(item));
        }

        internal bool AllowsPrefab(GameObject prefab)
        {
            return prefab && this.AllowsPrefab(prefab.name);
        }

        internal bool AllowsPrefab(string prefabName)
        {
            // Normalizes the name first so the support check, the family lookup and the ordinal
            // comparison below all use the same form.
            prefabName = AmmunitionCatalog.NormalizePrefabName(prefabName);
            if (!AmmunitionCatalog.IsSupported(prefabName))
            {
                return false;
            }

            // Family (arrow vs bolt) is a barrel-level invariant: the barrel only ever takes
            // its own family, even after it is emptied.
            AmmunitionKind actualKind;
            if (!AmmunitionCatalog.TryGetKind(prefabName, out actualKind) || actualKind != this.AllowedKind)
            {
                return false;
            }

            // Empty barrels may accept any ammunition of their installed family.
            // Once any item exists, the first item type becomes the lock until all
            // items are removed.
            bool mixed;
            int count;
            int usedSlots;
            // Rescans the live contents instead of relying on the cache, so an item added since
            // the last 0.2-second refresh already locks the barrel.
            string inventoryAssignment = this.ResolveAssignmentFromInventory(out mixed, out count, out usedSlots);
            // With no ammunition currently inside, the cached assignment still applies; it is null
            // once RefreshState has seen the inventory emptied.
            if (string.IsNullOrEmpty(inventoryAssignment))
            {
                // The cached lock can come from the ZDO, so a reloaded barrel whose items have not
                // loaded yet still refuses other types.
                inventoryAssignment = this.assignedPrefab;
            }

            // Example: a barrel holding arrow type A accepts more of A and rejects arrow type B.
            // An empty barrel whose lock was cleared accepts either.
            return string.IsNullOrEmpty(inventoryAssignment)
                || string.Equals(inventoryAssignment, prefabName, System.StringComparison.Ordinal);
        }

        internal void NotifyRejected(string attemptedPrefab)
        {
            // A single drag can hit several hooks, so messages closer than 0.6 seconds together
            // are dropped whatever their reason.
            if (Time.unscaledTime - this.lastRejectMessageTime < 0.6f)
            {
                return;
            }

            this.lastRejectMessageTime = Time.unscaledTime;

            string familyName = AmmunitionCatalog.FamilyDisplayName(this.AllowedKind);
            string message;

            AmmunitionKind attemptKind;
            // Wrong or unknown family gives the family message. An item of the right family
            // rejected only because of the type lock gets the message naming the locked type.
            if (!AmmunitionCatalog.IsSupported(attemptedPrefab) || !AmmunitionCatalog.TryGetKind(attemptedPrefab, out attemptKind) || attemptKind != this.AllowedKind)
            {
                message = $"This barrel only accepts {familyName}.";
            }
            else
            {
                bool mixed;
                int count;
                int usedSlots;
                string assignment = this.ResolveAssignmentFromInventory(out mixed, out count, out usedSlots);
                if (string.IsNullOrEmpty(assignment))
                {
                    assignment = this.assignedPrefab;
                }

                string typeName = AmmunitionCatalog.DisplayName(assignment);
                message = string.IsNullOrEmpty(typeName)
                    ? "This barrel already contains a different ammunition type."
                    : $"This barrel can only hold {typeName}.";
            }

            // Only the local player is messaged. With no local player the message is built and
            // then dropped.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer)
            {
                localPlayer.Message(MessageHud.MessageType.Center, message);
            }
        }

        private void UnregisterInventory()
        {
            if (this.inventory == null)
            {
                return;
            }

            AmmunitionBarrelStorage current;
            // Removes the entry only if it still points at this component, so another barrel
            // registered under the same inventory keeps its entry.
            if (Registry.TryGetValue(this.inventory, out current) && ReferenceEquals(current, this))
            {
                Registry.Remove(this.inventory);
            }

            this.inventory = null;
        }

        internal static AmmunitionBarrelStorage ForInventory(Inventory target)
        {
            if (target == null)
            {
                return null;
            }

            AmmunitionBarrelStorage owner;
            // Returns null when nothing is registered, which every patch treats as no restriction.
            return Registry.TryGetValue(target, out owner) ? owner : null;
        }
    }
}
