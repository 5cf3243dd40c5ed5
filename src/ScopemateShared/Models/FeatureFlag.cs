namespace ScopemateShared.Models
{
    /// <summary>The licensed modules and features the program asks the licence about.</summary>
    public enum FeatureFlag
    {
        InCylinder,
        SlopeAngle,
        Overlays,
        UsingCustomizationIn,
        UsingCustomizationCC,
        EnableCamCardOptimizer,
        PistonChart
    }
}
