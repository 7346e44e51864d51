namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// The ammunition families. Each barrel takes exactly one of them.
    /// </summary>
    internal enum AmmunitionKind
    {
        Arrow,
        CrossbowBolt,
        BallistaMissile
    }
}
