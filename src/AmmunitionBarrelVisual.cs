/*
 * Shows stored ammunition as copies of an ammunition prefab's renderer hierarchy, placed inside
 * the open barrel model. Refresh records the requested prefab and count. Before Start it stops
 * there, and Start replays the recorded values. A rebuild happens when the prefab or model scale
 * changes or no copies exist. RebuildVisuals clones only the renderers into a hidden template,
 * measures their combined bounds, turns the long axis upright and instantiates a golden-angle
 * spiral of copies. CalculateVisibleCount turns the fill level into a count, and SetVisibleCount
 * activates that many copies from the front of the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// Renders the stored ammunition as a spiral of item model clones inside the open barrel model.
    /// Up to 20 clones of the ItemDrop hierarchy are shown, their number following how full the barrel is.
    /// </summary>
    public sealed class AmmunitionBarrelVisual : MonoBehaviour
    {
        /// <summary>
        /// Anchor object name. FindDescendant matches it exactly (ordinal) anywhere under this
        /// object, inactive objects included.
        /// </summary>
        internal const string BarrelVisualName = "DSAP_OpenBarrelVisual";
        /// <summary>
        /// EnsureVisualRoot reuses an existing direct child with this name under the anchor, so
        /// repeated setup does not stack up duplicate roots.
        /// </summary>
        private const string VisualRootName = "DSAP_AmmunitionVisuals";

        /// <summary>
        /// Number of spiral slots built on each rebuild and the most that can be visible. It is
        /// also the ring-distance divisor and the fallback slot capacity when no plugin instance
        /// exists.
        /// </summary>
        private const int MaxVisibleProjectiles = 20;

        /// <summary>
        /// Copies in spiral order. SetVisibleCount keeps entry i active exactly when i is below the
        /// requested count.
        /// </summary>
        private readonly List<GameObject> visualInstances = new List<GameObject>();
        private Transform barrelVisual;
        private Transform visualRoot;
        /// <summary>
        /// Compared with the pending name to decide whether a rebuild is needed.
        /// </summary>
        private string builtPrefabName;
        /// <summary>
        /// Starts at -1, which the clamped 0.35 to 2.5 scale can never match. The first comparison
        /// therefore always reports a scale change.
        /// </summary>
        private float builtModelScale = -1f;
        /// <summary>
        /// Refresh stores its arguments here even before Start, so the first real build uses the
        /// latest request.
        /// </summary>
        private int pendingStoredCount;
        private string pendingPrefabName;
        private bool started;

        private void Start()
        {
            // started is set before Refresh runs, because Refresh returns right after recording
            // its arguments while started is false.
            barrelVisual = FindDescendant(transform, BarrelVisualName);
            EnsureVisualRoot();
            started = true;
            Refresh(pendingPrefabName, pendingStoredCount);
        }

        internal void Refresh(string prefabName, int storedCount)
        {
            // Strips a trailing "(Clone)" and trims. An empty input becomes null and hides
            // everything below.
            pendingPrefabName = AmmunitionCatalog.NormalizePrefabName(prefabName);
            // Negative counts are treated as empty.
            pendingStoredCount = Mathf.Max(0, storedCount);
            if (!started) return;

            // Looks up the anchor again if an earlier lookup found nothing.
            if (!barrelVisual) barrelVisual = FindDescendant(transform, BarrelVisualName);
            EnsureVisualRoot();

            // With no root to parent copies under, any existing copies are hidden and nothing is
            // built.
            if (!visualRoot)
            {
                SetVisibleCount(0);
                return;
            }

            if (string.IsNullOrEmpty(pendingPrefabName) || pendingStoredCount <= 0)
            {
                SetVisibleCount(0);
                // The copies are hidden but not destroyed. A later refill with the same prefab and
                // scale reuses them without a rebuild.
                builtPrefabName = pendingPrefabName;
                return;
            }

            AmmunitionBarrelAppearance appearance = GetComponent<AmmunitionBarrelAppearance>();
            // The default model scale is used when no appearance component is present;
            // RebuildVisuals applies the same default.
            float targetModelScale = appearance ? appearance.CurrentAmmoModelScale : AmmunitionBarrelAppearance.DefaultAmmoModelScale;

            // Rebuild when the ammunition, the model scale, or the built visuals have changed.
            if (!string.Equals(builtPrefabName, pendingPrefabName, StringComparison.Ordinal) ||
                visualInstances.Count == 0 ||
                Mathf.Abs(builtModelScale - targetModelScale) > 0.0001f)
            {
                // If the rebuild fails early, visualInstances stays empty. The next Refresh then
                // tries again because of the Count == 0 check.
                RebuildVisuals(pendingPrefabName);
            }

            SetVisibleCount(CalculateVisibleCount(pendingPrefabName, pendingStoredCount));
        }

        private void EnsureVisualRoot()
        {
            // The root is created at most once and then cached.
            if (visualRoot) return;

            if (!barrelVisual) barrelVisual = FindDescendant(transform, BarrelVisualName);
            if (!barrelVisual) return;

            Transform existing = barrelVisual.Find(VisualRootName);
            if (existing)
            {
                visualRoot = existing;
                return;
            }

            // The new object has an identity local transform under the anchor. Positions computed
            // from the anchor's mesh bounds therefore line up with the root's space.
            GameObject root = new GameObject(VisualRootName);
            root.transform.SetParent(barrelVisual, false);
            root.layer = barrelVisual.gameObject.layer;
            visualRoot = root.transform;
        }

        /// <summary>
        /// Maps fill to a visible count from 0 to 20. For example, with the "Occupied Slots" basis,
        /// a capacity of 20 and a full fraction of 0.5, the denominator is 10. Three occupied slots
        /// give a ratio of 0.3, and ceil(0.3 × 20) = 6 models.
        /// </summary>
        private int CalculateVisibleCount(string prefabName, int storedCount)
        {
            if (storedCount <= 0) return 0;

            AmmunitionBarrelAppearance appearance = GetComponent<AmmunitionBarrelAppearance>();
            string looksFullAt = appearance ? appearance.CurrentLooksFullAt : "50%";
            // This setting ignores the fill level and shows every slot whenever anything is
            // stored.
            if (looksFullAt == "Always Full") return MaxVisibleProjectiles;

            DynamicStorageAmmunitionPilesPlugin plugin = DynamicStorageAmmunitionPilesPlugin.Current;
            // Without a plugin instance, MaxVisibleProjectiles stands in as the slot capacity.
            int slotCapacity = plugin != null ? plugin.BarrelStorageCapacity : MaxVisibleProjectiles;
            float fullFraction = AmmunitionBarrelAppearance.LooksFullFraction(looksFullAt);

            string fillBasis = appearance ? appearance.CurrentFillBasis : "Occupied Slots";
            float fillValue;
            float denominator;
            if (fillBasis == "Occupied Slots")
            {
                AmmunitionBarrelStorage storage = GetComponent<AmmunitionBarrelStorage>();
                // Without a storage component, the barrel counts as one occupied slot.
                fillValue = storage ? storage.OccupiedSlotCount : 1f;
                // Max(1, …) keeps the divisor positive even when the capacity or fraction is zero.
                denominator = Mathf.Max(1f, slotCapacity * fullFraction);
            }
            else
            {
                // For example, with capacity 20, max stack 100 and full fraction 1, the
                // denominator is 2000. A stored count of 150 gives 0.075 × 20 = 1.5, which rounds
                // up to 2 models.
                int maxStack = AmmunitionCatalog.GetMaxStackSize(prefabName);
                fillValue = storedCount;
                denominator = Mathf.Max(1f, slotCapacity * maxStack * fullFraction);
            }

            float ratio = Mathf.Clamp01(fillValue / denominator);
            // The lower bound of 1 means any positive stored count shows at least one model,
            // however small the ratio.
            return Mathf.Clamp(Mathf.CeilToInt(ratio * MaxVisibleProjectiles), 1, MaxVisibleProjectiles);
        }

        /// <summary>
        /// Replaces all copies. Each failure path logs a warning and leaves visualInstances empty.
        /// </summary>
        private void RebuildVisuals(string prefabName)
        {
            ClearVisuals();
            // The name is recorded before the checks below, so a failed build still counts as
            // built for this prefab. The retry is driven by the empty list instead.
            builtPrefabName = prefabName;

            GameObject source = AmmunitionCatalog.GetPrefab(prefabName);
            if (!source)
            {
                Jotunn.Logger.LogWarning("Could not build Ammunition Barrel visuals because prefab was not found: " + prefabName);
                return;
            }

            if (!barrelVisual) barrelVisual = FindDescendant(transform, BarrelVisualName);
            if (!barrelVisual || !visualRoot)
            {
                Jotunn.Logger.LogWarning(gameObject.name + ": open barrel visual anchor was not available for ammunition rendering.");
                return;
            }

            MeshFilter vesselFilter = barrelVisual.GetComponent<MeshFilter>();
            Mesh vesselMesh = vesselFilter ? vesselFilter.sharedMesh : null;
            // The positions below are computed in this box's space. When the anchor has no mesh, a
            // fixed fallback box is used.
            Bounds vessel = vesselMesh
                ? vesselMesh.bounds
                : new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.88f, 1.0f, 0.89f));

            AmmunitionBarrelAppearance appearance = GetComponent<AmmunitionBarrelAppearance>();
            float modelScale = appearance ? appearance.CurrentAmmoModelScale : AmmunitionBarrelAppearance.DefaultAmmoModelScale;
            // Clamps the scale to 0.35–2.5. The clamped value is stored below, so Refresh compares
            // the raw configured scale with the clamped one.
            modelScale = Mathf.Clamp(modelScale, 0.35f, 2.5f);
            builtModelScale = modelScale;

            // Build one complete prefab model first.  It stays inactive and becomes the hidden template for
            // every spiral slot.
            GameObject template = new GameObject("DSAP_AmmoVisualTemplate");
            template.transform.SetParent(visualRoot, false);
            template.layer = barrelVisual.gameObject.layer;
            // The template is inactive so it never renders itself while it serves as the source
            // for Instantiate.
            template.SetActive(false);
            GameObject geometry = new GameObject("Geometry");
            geometry.transform.SetParent(template.transform, false);
            geometry.layer = template.layer;

            int meshRendererCount = 0;
            int skinnedRendererCount = 0;
            // The root clone is flagged true, so it is active even if the source prefab root is
            // not.
            CloneVisualHierarchy(source.transform, geometry.transform, template.layer, true,
                ref meshRendererCount, ref skinnedRendererCount);

            // A prefab with no mesh or skinned renderer anywhere in its hierarchy produces no
            // copies.
            if (meshRendererCount + skinnedRendererCount <= 0)
            {
                UnityEngine.Object.Destroy(template);
                Jotunn.Logger.LogWarning("Could not find a renderable ammunition hierarchy for: " + prefabName);
                return;
            }

            // Bounds are measured in the geometry object's own space, before the template's
            // rotation and scale apply.
            if (!TryCalculateCombinedBounds(geometry.transform, out Bounds local))
            {
                UnityEngine.Object.Destroy(template);
                Jotunn.Logger.LogWarning("Could not calculate complete visual bounds for: " + prefabName);
                return;
            }

            // Align the prefab's own long axis to up.
            Vector3 size = local.size;
            Vector3 majorLocalAxis;
            float vanillaMajorLength;
            // Picks the largest bounds axis as the long axis. Ties go to x, then z, then y. For
            // example, a size of (0.1, 0.1, 1.6) selects forward.
            if (size.x >= size.y && size.x >= size.z)
            {
                majorLocalAxis = Vector3.right;
                vanillaMajorLength = size.x;
            }
            else if (size.z >= size.x && size.z >= size.y)
            {
                majorLocalAxis = Vector3.forward;
                vanillaMajorLength = size.z;
            }
            else
            {
                majorLocalAxis = Vector3.up;
                vanillaMajorLength = size.y;
            }

            // Rotates the chosen axis onto up. If y is already the longest axis, this is the
            // identity rotation.
            Quaternion upAlignment = Quaternion.FromToRotation(majorLocalAxis, Vector3.up);
            template.transform.localRotation = upAlignment;
            template.transform.localScale = Vector3.one * modelScale;

            // Center the geometry on the template pivot.
            geometry.transform.localPosition = -local.center;

            // Interior height, with a lower limit of 0.1 to keep the offsets below meaningful for
            // a flat or missing mesh.
            float vesselHeight = Mathf.Max(0.1f, vessel.size.y);
            // Half the scaled length of the long axis lifts each upright model so its lower end sits
            // near the bottom of the barrel interior.
            float scaledMajorLength = Mathf.Max(0.01f, vanillaMajorLength * modelScale);
            // The spiral's outer radius is 0.56 of the narrower horizontal half-extent.
            float radius = Mathf.Min(vessel.extents.x, vessel.extents.z) * 0.56f;
            // All 20 slots are always built. Visibility is decided later by SetVisibleCount.
            for (int index = 0; index < MaxVisibleProjectiles; index++)
            {
                // Each copy inherits the template's layout and is then repositioned, rotated and
                // rescaled below.
                GameObject projectile = UnityEngine.Object.Instantiate(template, visualRoot, false);
                projectile.name = "AmmoVisual_" + index.ToString("00");
                projectile.layer = barrelVisual.gameObject.layer;

                // Constant-area packing: every winding has approximately equal surface area.
                // Irregular height and tilt offsets avoid a visible regular pattern.
                const float goldenAngle = 137.50777f;
                // Successive slots step around by the golden angle, so neighbours in index order
                // land far apart around the circle.
                float angle = index * goldenAngle * Mathf.Deg2Rad;
                // The square root spreads slots by area. Index 0 sits at about 0.158 of the radius
                // and index 19 at about 0.987.
                float ringDistance = Mathf.Sqrt((index + 0.5f) / MaxVisibleProjectiles);
                float horizontalDistance = radius * ringDistance;
                float x = Mathf.Cos(angle) * horizontalDistance;
                float z = Mathf.Sin(angle) * horizontalDistance;
                float bottomClearance = vesselHeight * 0.08f;
                // For example, with the interior starting at 0, a height of 1 and a scaled length
                // of 0.6, y = 0 + 0.08 + 0.3 = 0.38.
                float y = vessel.min.y + bottomClearance + (scaledMajorLength * 0.5f);
                // (index × 7 mod 9) − 4 ranges from −4 to 4. Index 1 gives 3 and index 2 gives 1,
                // for offsets of up to ±0.072 of the height.
                y += ((index * 7 % 9) - 4) * vesselHeight * 0.018f;
                projectile.transform.localPosition = new Vector3(vessel.center.x + x, y, vessel.center.z + z);

                // Tilts are up to 10.5° on x and 9° on z, with a yaw that differs per slot.
                Quaternion littleTumble = Quaternion.Euler(
                    Mathf.Sin((index + 1) * 2.173f) * 10.5f,
                    Mathf.Repeat((index * goldenAngle) + 19f, 360f),
                    Mathf.Cos((index + 1) * 1.619f) * 9f);
                // Multiplied on the left, the tumble is applied after the upright alignment, in
                // the root's space.
                projectile.transform.localRotation = littleTumble * upAlignment;
                projectile.transform.localScale = Vector3.one * modelScale;
                // Copies start hidden so that only SetVisibleCount decides what shows.
                projectile.SetActive(false);

                visualInstances.Add(projectile);
            }

            // Destroy is deferred to the end of the frame. The template is not in visualInstances,
            // so it never counts as a visible slot.
            UnityEngine.Object.Destroy(template);

            Jotunn.Logger.LogInfo(
                $"Built {visualInstances.Count} exact-size dynamic ammunition visuals for {prefabName} " +
                $"(20-at-full layout; complete hierarchy: MeshRenderers={meshRendererCount}, " +
                $"SkinnedMeshRenderers={skinnedRendererCount}, vanillaBounds={local.size}, " +
                $"majorLength={vanillaMajorLength:0.###}, modelScale={modelScale:0.###}; 1.0 = vanilla gameplay size).");
        }

        /// <summary>
        /// ItemData projectiles are composite prefabs. Copy their complete hierarchy into a single,
        /// inactive template instead of just the root MeshFilter, keeping each child's active flag.
        /// Only renderers are cloned; gameplay and interaction components are left out.
        /// </summary>
        private static void CloneVisualHierarchy(Transform source, Transform destinationParent, int layer,
            bool isPrefabRoot, ref int meshRendererCount, ref int skinnedRendererCount)
        {
            // Recursively copies each transform's local placement and its renderers into a new
            // object under destinationParent, counting the renderers copied.
            if (!source || !destinationParent) return;

            GameObject clone = new GameObject(source.name);
            Transform cloneTransform = clone.transform;
            cloneTransform.SetParent(destinationParent, false);
            cloneTransform.localPosition = source.localPosition;
            cloneTransform.localRotation = source.localRotation;
            cloneTransform.localScale = source.localScale;
            clone.layer = layer;
            // Children keep the active flag authored in the prefab; the root is always active.
            clone.SetActive(isPrefabRoot || source.gameObject.activeSelf);

            MeshFilter filter = source.GetComponent<MeshFilter>();
            MeshRenderer renderer = source.GetComponent<MeshRenderer>();
            // A mesh is copied only when the source has both a filter with a mesh and a
            // MeshRenderer.
            if (filter && filter.sharedMesh && renderer)
            {
                MeshFilter cloneFilter = clone.AddComponent<MeshFilter>();
                cloneFilter.sharedMesh = filter.sharedMesh;
                MeshRenderer cloneRenderer = clone.AddComponent<MeshRenderer>();
                CopyRendererSettings(renderer, cloneRenderer);
                meshRendererCount++;
            }

            SkinnedMeshRenderer skinnedRenderer = source.GetComponent<SkinnedMeshRenderer>();
            if (skinnedRenderer && skinnedRenderer.sharedMesh)
            {
                SkinnedMeshRenderer cloneSkinned = clone.AddComponent<SkinnedMeshRenderer>();
                cloneSkinned.sharedMesh = skinnedRenderer.sharedMesh;
                // localBounds is copied so that TryCalculateCombinedBounds can measure skinned
                // meshes.
                cloneSkinned.localBounds = skinnedRenderer.localBounds;
                cloneSkinned.sharedMaterials = skinnedRenderer.sharedMaterials;
                cloneSkinned.enabled = skinnedRenderer.enabled;
                cloneSkinned.shadowCastingMode = skinnedRenderer.shadowCastingMode;
                cloneSkinned.receiveShadows = skinnedRenderer.receiveShadows;
                cloneSkinned.lightProbeUsage = skinnedRenderer.lightProbeUsage;
                cloneSkinned.reflectionProbeUsage = skinnedRenderer.reflectionProbeUsage;
                cloneSkinned.renderingLayerMask = skinnedRenderer.renderingLayerMask;
                skinnedRendererCount++;
            }

            // Children are recreated in source order under the new clone, so the hierarchy keeps
            // the same shape.
            for (int index = 0; index < source.childCount; index++)
            {
                CloneVisualHierarchy(source.GetChild(index), cloneTransform, layer, false,
                    ref meshRendererCount, ref skinnedRendererCount);
            }
        }

        /// <summary>
        /// Shared materials are assigned rather than instanced copies. Enabled state, shadow, probe
        /// and layer settings are copied as well.
        /// </summary>
        private static void CopyRendererSettings(MeshRenderer source, MeshRenderer destination)
        {
            destination.sharedMaterials = source.sharedMaterials;
            destination.enabled = source.enabled;
            destination.shadowCastingMode = source.shadowCastingMode;
            destination.receiveShadows = source.receiveShadows;
            destination.lightProbeUsage = source.lightProbeUsage;
            destination.reflectionProbeUsage = source.reflectionProbeUsage;
            destination.renderingLayerMask = source.renderingLayerMask;
        }

        /// <summary>
        /// Axis-align each active mesh's oriented bounds into the template root. This makes the
        /// bounds follow the whole hierarchy, instead of one offset child or the transform origin.
        /// </summary>
        private static bool TryCalculateCombinedBounds(Transform root, out Bounds bounds)
        {
            // If nothing contributes, the method returns false and these zero bounds are left
            // unused.
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (!root) return false;

            bool initialized = false;
            // Each mesh's local-to-world matrix, multiplied by this one, expresses its bounds in
            // the root's local space.
            Matrix4x4 rootWorldToLocal = root.worldToLocalMatrix;

            // Includes inactive objects. Activity is then checked per object with
            // IsActiveSelfChain.
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter filter in filters)
            {
                if (!filter || !filter.sharedMesh) continue;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // Disabled renderers and objects switched off in the prefab are left out of the
                // measurement.
                if (!renderer || !renderer.enabled || !IsActiveSelfChain(filter.transform, root)) continue;

                EncapsulateTransformedBounds(filter.sharedMesh.bounds,
                    rootWorldToLocal * filter.transform.localToWorldMatrix,
                    ref bounds, ref initialized);
            }

            SkinnedMeshRenderer[] skinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in skinnedRenderers)
            {
                if (!renderer || !renderer.sharedMesh || !renderer.enabled || !IsActiveSelfChain(renderer.transform, root)) continue;

                EncapsulateTransformedBounds(renderer.localBounds,
                    rootWorldToLocal * renderer.transform.localToWorldMatrix,
                    ref bounds, ref initialized);
            }

            return initialized;
        }

        /// <summary>
        /// Checks activeSelf up to and including root, rather than activeInHierarchy. The template
        /// above root is inactive, so every mesh would otherwise be rejected.
        /// </summary>
        private static bool IsActiveSelfChain(Transform transform, Transform root)
        {
            if (!transform || !root) return false;

            for (Transform current = transform; current; current = current.parent)
            {
                // Keep the mesh only if every object up to and including the root is active.
                if (!current.gameObject.activeSelf) return false;
                if (current == root) return true;
            }

            // Reached only when the transform is not under root.
            return false;
        }

        /// <summary>
        /// Transforms all eight corners so that a rotated box is still fully enclosed by the
        /// axis-aligned result.
        /// </summary>
        private static void EncapsulateTransformedBounds(Bounds sourceBounds, Matrix4x4 matrix,
            ref Bounds combined, ref bool initialized)
        {
            Vector3 min = sourceBounds.min;
            Vector3 max = sourceBounds.max;
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        Vector3 corner = new Vector3(
                            ix == 0 ? min.x : max.x,
                            iy == 0 ? min.y : max.y,
                            iz == 0 ? min.z : max.z);
                        Vector3 transformed = matrix.MultiplyPoint3x4(corner);
                        if (!initialized)
                        {
                            // The first corner seeds a zero-size box, so the origin is not pulled
                            // into the bounds.
                            combined = new Bounds(transformed, Vector3.zero);
                            initialized = true;
                        }
                        else
                        {
                            combined.Encapsulate(transformed);
                        }
                    }
                }
            }
        }

        private void SetVisibleCount(int count)
        {
            // Requests beyond the number of built copies show all of them, and negative requests
            // show none.
            count = Mathf.Clamp(count, 0, visualInstances.Count);
            for (int i = 0; i < visualInstances.Count; i++)
            {
                GameObject projectile = visualInstances[i];
                if (!projectile) continue;
                bool shouldBeActive = i < count;
                // Calls SetActive only when the state actually changes.
                if (projectile.activeSelf != shouldBeActive) projectile.SetActive(shouldBeActive);
            }
        }

        /// <summary>
        /// Destroys the tracked copies and every other child of the root, including any template
        /// still waiting to be destroyed.
        /// </summary>
        private void ClearVisuals()
        {
            foreach (GameObject projectile in visualInstances)
            {
                if (projectile) UnityEngine.Object.Destroy(projectile);
            }
            visualInstances.Clear();

            if (!visualRoot) return;

            // Iterates in reverse because destroying children changes later indices.
            for (int index = visualRoot.childCount - 1; index >= 0; index--)
            {
                Transform child = visualRoot.GetChild(index);
                if (child) UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order, which includes root itself and
        /// inactive descendants. It returns null when nothing matches.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (!root) return null;
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform candidate in transforms)
            {
                if (candidate && string.Equals(candidate.name, name, StringComparison.Ordinal)) return candidate;
            }
            return null;
        }
    }
}
