namespace ScopemateShared.Models
{
    /// <summary>One stroke of one firing place on the phase ruler, from LowerLimit to UpperLimit degrees.</summary>
    public sealed class StrokeSegment
    {
        private readonly double _lowerLimit;
        private readonly double _upperLimit;
        private readonly EngineStroke _stroke;
        private readonly int _cylinderIndex;

        /// <summary>Creates the segment of a stroke for the cylinder at a firing place (0-based).</summary>
        public StrokeSegment(double lowerLimit, double upperLimit, EngineStroke stroke, int cylinderIndex)
        {
            _lowerLimit = lowerLimit;
            _upperLimit = upperLimit;
            _stroke = stroke;
            _cylinderIndex = cylinderIndex;
        }

        /// <summary>The degree where the segment starts.</summary>
        public double GetLowerLimit() => _lowerLimit;

        /// <summary>The degree where the segment ends.</summary>
        public double GetUpperLimit() => _upperLimit;

        /// <summary>The stroke the segment shows.</summary>
        public EngineStroke GetStroke() => _stroke;

        /// <summary>The 0-based firing place of its cylinder (an index into FiringOrderSolver.Solve).</summary>
        public int GetCylinderIndex() => _cylinderIndex;
    }
}
