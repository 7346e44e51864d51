namespace DynamicStorageAmmunitionPiles
{
    /// <summary>
    /// One family's appearance settings as they were read. A placed barrel copies them into its ZDO.
    /// </summary>
    internal sealed class BarrelAppearanceTemplate
    {
        internal BarrelAppearanceTemplate(float barrelScale, float heightOffset, float ammoModelScale, string fillBasis, string looksFullAt)
        {
            BarrelScale = barrelScale;
            HeightOffset = heightOffset;
            AmmoModelScale = ammoModelScale;
            FillBasis = fillBasis;
            LooksFullAt = looksFullAt;
        }

        internal float BarrelScale { get; }
        internal float HeightOffset { get; }
        internal float AmmoModelScale { get; }
        internal string FillBasis { get; }
        internal string LooksFullAt { get; }
    }
}
