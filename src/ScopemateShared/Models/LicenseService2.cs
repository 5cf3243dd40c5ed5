namespace ScopemateShared.Models
{
    /// <summary>The feature gate: a module or feature is open only while a valid full licence or trial is in force.</summary>
    public static class LicenseService2
    {
        /// <summary>Tells whether the licence in force activates the module.</summary>
        public static bool td(FeatureFlag flag) => LicenseState.lc() || LicenseState.ld();

        /// <summary>Tells whether the licence in force enables the feature.</summary>
        public static bool IsEnabled(FeatureFlag flag) => td(flag);
    }
}
