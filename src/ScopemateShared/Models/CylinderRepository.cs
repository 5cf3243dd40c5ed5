using System;
using System.Collections.Generic;
using System.Linq;

namespace ScopemateShared.Models
{
    /// <summary>The engine the piston chart currently shows (its cylinder count) and the strokes of its cylinders.</summary>
    public static class CylinderRepository
    {
        private static int _current = 4;

        /// <summary>The cylinder count of the current engine, as last set by FiringMath.Prepare (4 until then).</summary>
        public static int GetCurrent()
        {
            return _current;
        }

        /// <summary>Makes an engine of the given cylinder count the current one.</summary>
        internal static void SetCurrent(int cylinderCount)
        {
            _current = cylinderCount;
        }

        /// <summary>The four strokes, left to right, of the cylinder at a 1-based firing place of an engine with <paramref name="cylinderCount"/> cylinders.</summary>
        public static List<CombustionEvent> GetEventsForCylinder(int cylinderCount, int firingPlace)
        {
            var events = new List<CombustionEvent>();
            foreach (EngineStroke stroke in Enum.GetValues<EngineStroke>())
            {
                foreach (var (start, end) in FiringMath.GetStrokePieces(cylinderCount, firingPlace - 1, stroke))
                {
                    events.Add(new CombustionEvent(start, end, stroke));
                }
            }
            return events.OrderBy(e => e.GetStart()).ToList();
        }
    }
}
