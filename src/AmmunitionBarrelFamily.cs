using UnityEngine;

namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// Marks a barrel with the ammunition family it takes. The kind is serialized, so every placed copy of the
    /// prefab keeps it.
    /// </summary>
    internal sealed class AmmunitionBarrelFamily : MonoBehaviour
    {
        [SerializeField]
        private AmmunitionKind kind;

        internal AmmunitionKind Kind => kind;

        internal void Setup(AmmunitionKind familyKind)
        {
            kind = familyKind;
        }
    }
}
