namespace ScopemateShared.Models
{
    /// <summary>The four strokes of a cylinder, in cycle order; the names are shown on the charts.</summary>
    public enum EngineStroke
    {
        Intake,
        Compression,
        Power,
        Exhaust
    }
}
