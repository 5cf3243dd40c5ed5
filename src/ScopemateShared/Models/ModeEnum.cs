namespace ScopemateShared.Models
{
    /// <summary>The canvas mode: plain drawing, in-cylinder guide marks, or slope-angle lines.</summary>
    public enum ModeEnum
    {
        None,
        InCylinder,
        SlopeAngle
    }
}
