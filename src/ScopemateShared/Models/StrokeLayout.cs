using System.Collections.Generic;

namespace ScopemateShared.Models
{
    /// <summary>Lays one stroke of every firing place onto as few phase-ruler rows as keep the 180° bars apart.</summary>
    public static class StrokeLayout
    {
        /// <summary>The rows of the phase ruler for a stroke: each row holds the bars of the firing places it is given.</summary>
        public static List<List<StrokeSegment>> GetStrokeRows(int cylinderCount, EngineStroke stroke)
        {
            var rows = new List<List<StrokeSegment>>();
            for (int row = 0; row < GetRowCount(cylinderCount); row++)
            {
                rows.Add(new List<StrokeSegment>());
            }
            for (int place = 0; place < cylinderCount; place++)
            {
                foreach (var (start, end) in FiringMath.GetStrokePieces(cylinderCount, place, stroke))
                {
                    rows[GetRowIndex(cylinderCount, place)].Add(new StrokeSegment(start, end, stroke, place));
                }
            }
            return rows;
        }

        /// <summary>The phase-ruler row of the firing place <paramref name="cylinderIndex"/>.</summary>
        public static int GetRowIndex(int cylinderCount, int cylinderIndex)
        {
            return cylinderIndex % GetRowCount(cylinderCount);
        }

        /// <summary>
        /// The fewest rows r for which places k, k+r, k+2r... share a row without overlapping, also across 720°:
        /// the smallest gap between them, in firing intervals, must span a 180° stroke.
        /// </summary>
        private static int GetRowCount(int cylinderCount)
        {
            int rows = 1;
            while (true)
            {
                int smallestGap = cylinderCount % rows == 0 ? rows : cylinderCount % rows;
                if (smallestGap * FiringMath.CycleDegrees >= FiringMath.StrokeDegrees * cylinderCount)
                {
                    return rows;
                }
                rows++;
            }
        }
    }
}
