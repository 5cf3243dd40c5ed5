namespace ScopemateShared.Models
{
    /// <summary>Positions on the in-cylinder guide: the span runs from the start mark to the end mark, in either direction.</summary>
    public static class GuideMath
    {
        /// <summary>The x of quarter line 1, 2 or 3 between start and end (e.g. start 100, end 500: 200, 300, 400).</summary>
        public static double QuarterX(double startX, double endX, int quarter)
        {
            return startX + (endX - startX) * quarter / 4.0;
        }

        /// <summary>Where x lies along the span, in percent of the way from start to end (0 when start and end coincide).</summary>
        public static double Percent(double x, double startX, double endX)
        {
            if (endX == startX)
            {
                return 0;
            }
            return (x - startX) / (endX - startX) * 100.0;
        }
    }
}
