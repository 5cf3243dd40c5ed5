namespace App.CountSelection
{
    /// <summary>Which chart the toolbar shows over the canvas.</summary>
    public enum ChartKind
    {
        None,
        PistonChart,
        PhaseRuler
    }
}
