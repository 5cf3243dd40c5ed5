using System;
using System.Collections.Generic;
using System.Linq;

namespace ScopemateShared.Models
{
    /// <summary>
    /// Four-stroke timing on a 720° cycle. Cylinders are counted by firing place: place k (0-based, from the
    /// starting chamber) fires at k·720/n°, where its Power stroke starts; Exhaust, Intake and Compression follow,
    /// 180° each.
    /// </summary>
    public static class FiringMath
    {
        internal const double CycleDegrees = 720.0;
        internal const double StrokeDegrees = 180.0;

        /// <summary>Makes the given cylinder count the current engine (CylinderRepository.GetCurrent).</summary>
        public static void Prepare(int cylinderCount)
        {
            CylinderRepository.SetCurrent(cylinderCount);
        }

        /// <summary>The numbers 1..n of the chart columns, one per firing interval.</summary>
        public static int[] GetCylinderNumbers(int cylinderCount)
        {
            return Enumerable.Range(1, Math.Max(0, cylinderCount)).ToArray();
        }

        /// <summary>The numbers 1..n of the phase-ruler columns, one per firing interval.</summary>
        public static int[] GetCylinderOrder(int cylinderCount)
        {
            return GetCylinderNumbers(cylinderCount);
        }

        /// <summary>The 1-based firing place of the cylinder drawn in chart row <paramref name="row"/>.</summary>
        public static int GetDisplayFiringOrder(int cylinderCount, int row)
        {
            return (row % cylinderCount + cylinderCount) % cylinderCount + 1;
        }

        /// <summary>The degrees shown: the selected column's firing interval, else the range (the whole cycle when null).</summary>
        public static (int start, int end) GetWindow(int selectedIndex, int cylinderCount, ChartRange range)
        {
            if (selectedIndex >= 0 && selectedIndex < cylinderCount)
            {
                return ((int)Math.Round(selectedIndex * CycleDegrees / cylinderCount),
                    (int)Math.Round((selectedIndex + 1) * CycleDegrees / cylinderCount));
            }
            return range == null ? (0, (int)CycleDegrees) : (range.StartDegree, range.EndDegree);
        }

        /// <summary>The phase ruler's window: the selected column's firing interval, else the range (whole cycle when null).</summary>
        public static (int lower, int upper) GetSelectionWindow(int selectedCylinder, int cylinderCount, ChartRange range)
        {
            return GetWindow(selectedCylinder, cylinderCount, range);
        }

        /// <summary>The parts of the segments inside lower..upper degrees, cut at the window's edges.</summary>
        public static List<StrokeSegment> ClipSegments(List<StrokeSegment> segments, int lower, int upper)
        {
            return segments
                .Where(s => s.GetUpperLimit() > lower && s.GetLowerLimit() < upper)
                .Select(s => new StrokeSegment(Math.Max(s.GetLowerLimit(), lower), Math.Min(s.GetUpperLimit(), upper), s.GetStroke(), s.GetCylinderIndex()))
                .ToList();
        }

        /// <summary>The parts of the events inside start..end degrees, cut at the window's edges.</summary>
        public static List<CombustionEvent> GetVisibleEvents(List<CombustionEvent> events, int start, int end)
        {
            return events
                .Where(e => e.GetEnd() > start && e.GetStart() < end)
                .Select(e => new CombustionEvent(Math.Max(e.GetStart(), start), Math.Min(e.GetEnd(), end), e.GetStroke()))
                .ToList();
        }

        /// <summary>Phase-ruler marker degrees of a firing place: each value is measured into its stroke from the stroke's start.</summary>
        public static (double power, double intake, double exhaust, double compression) GetMarkerAngles(int cylinderCount, int cylinderIndex,
            int power, int intake, int exhaust, int compression)
        {
            var (i, c, p, e) = GetStrokeAngles(cylinderCount, cylinderIndex, intake, compression, power, exhaust);
            return (p, i, e, c);
        }

        /// <summary>Piston-chart marker degrees of a firing place: each angle is measured into its stroke from the stroke's start.</summary>
        public static (double intake, double compression, double power, double exhaust) GetStrokeAngles(int cylinderCount, int cylinderIndex,
            int intake, int compression, int power, int exhaust)
        {
            return (Normalize(GetStrokeStart(cylinderCount, cylinderIndex, EngineStroke.Intake) + intake),
                Normalize(GetStrokeStart(cylinderCount, cylinderIndex, EngineStroke.Compression) + compression),
                Normalize(GetStrokeStart(cylinderCount, cylinderIndex, EngineStroke.Power) + power),
                Normalize(GetStrokeStart(cylinderCount, cylinderIndex, EngineStroke.Exhaust) + exhaust));
        }

        /// <summary>The degree (0..720) where a stroke of the cylinder at a 0-based firing place starts.</summary>
        internal static double GetStrokeStart(int cylinderCount, int place, EngineStroke stroke)
        {
            // Power starts at the firing; Exhaust, Intake and Compression follow it at 180° steps.
            int strokesAfterPower = ((int)stroke - (int)EngineStroke.Power + 4) % 4;
            return Normalize(place * CycleDegrees / cylinderCount + strokesAfterPower * StrokeDegrees);
        }

        /// <summary>The 180° span of a stroke as one or two (start, end) pieces, split at 720° when it runs past it.</summary>
        internal static List<(double start, double end)> GetStrokePieces(int cylinderCount, int place, EngineStroke stroke)
        {
            double start = GetStrokeStart(cylinderCount, place, stroke);
            double end = start + StrokeDegrees;
            if (end <= CycleDegrees)
            {
                return new List<(double, double)> { (start, end) };
            }
            return new List<(double, double)> { (0, end - CycleDegrees), (start, CycleDegrees) };
        }

        private static double Normalize(double degrees)
        {
            return (degrees % CycleDegrees + CycleDegrees) % CycleDegrees;
        }
    }
}
