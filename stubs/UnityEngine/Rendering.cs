// Stand-in for Unity's meshes, materials and renderers: not Unity's code. Nothing renders: a mesh is a name and
// its bounds, a material or sprite is a name, and a renderer keeps the settings the plugin copies.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    /// <summary>
    /// Made with no arguments here, unlike Unity, whose Material constructors need a shader or
    /// another material.
    /// </summary>
    public sealed class Material : Object
    {
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField]
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;

        [field: SerializeField]
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }

        [field: SerializeField]
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        [field: SerializeField]
        public bool receiveShadows { get; set; } = true;

        [field: SerializeField]
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;

        [field: SerializeField]
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;

        [field: SerializeField]
        public uint renderingLayerMask { get; set; } = 1;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField]
        public Mesh sharedMesh { get; set; }

        [field: SerializeField]
        public Bounds localBounds { get; set; }
    }

    public class Collider : Component
    {
    }

    public sealed class BoxCollider : Collider
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes
    }
}
