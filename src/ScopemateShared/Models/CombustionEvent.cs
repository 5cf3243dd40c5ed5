namespace ScopemateShared.Models
{
    /// <summary>One stroke of a cylinder on the piston chart, from Start to End degrees.</summary>
    public sealed class CombustionEvent
    {
        private readonly double _start;
        private readonly double _end;
        private readonly EngineStroke _stroke;

        /// <summary>Creates the event of a stroke from start to end degrees.</summary>
        public CombustionEvent(double start, double end, EngineStroke stroke)
        {
            _start = start;
            _end = end;
            _stroke = stroke;
        }

        /// <summary>The degree where the stroke starts.</summary>
        public double GetStart() => _start;

        /// <summary>The degree where the stroke ends.</summary>
        public double GetEnd() => _end;

        /// <summary>The stroke.</summary>
        public EngineStroke GetStroke() => _stroke;
    }
}
