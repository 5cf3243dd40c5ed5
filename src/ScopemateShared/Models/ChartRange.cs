namespace ScopemateShared.Models
{
    /// <summary>A window of crank degrees on the 720° four-stroke cycle, from StartDegree to EndDegree.</summary>
    public sealed class ChartRange
    {
        /// <summary>Creates the window from start to end degrees.</summary>
        public ChartRange(int start, int end)
        {
            StartDegree = start;
            EndDegree = end;
        }

        /// <summary>The first degree of the window (0..720).</summary>
        public int StartDegree { get; }

        /// <summary>The last degree of the window (0..720).</summary>
        public int EndDegree { get; }
    }
}
