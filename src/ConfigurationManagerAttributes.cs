namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// Optional setting attributes read by configuration managers.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable fields stay null when unset, so a configuration manager can tell unset from
        /// false or zero.
        /// </summary>
        public int? Order;
        public bool? IsAdminOnly;
        public bool? ReadOnly;
        public bool? Browsable;
        public bool? IsAdvanced;
    }
}
