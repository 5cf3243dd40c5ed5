using System;
using Scopemate.Models;

namespace ScopemateShared.Models
{
    /// <summary>Finds which edge or corner of a rectangle a point grabs.</summary>
    public static class RectangleHandles
    {
        /// <summary>The corner or edge within tolerance of (x, y), corners first; None when the point is near no edge.</summary>
        public static RectangleEnum Find(double x, double y, double left, double top, double width, double height, double tolerance)
        {
            bool nearLeft = Math.Abs(x - left) <= tolerance;
            bool nearRight = Math.Abs(x - (left + width)) <= tolerance;
            bool nearTop = Math.Abs(y - top) <= tolerance;
            bool nearBottom = Math.Abs(y - (top + height)) <= tolerance;

            if (nearTop && nearLeft) return RectangleEnum.TopLeft;
            if (nearTop && nearRight) return RectangleEnum.TopRight;
            if (nearBottom && nearLeft) return RectangleEnum.BottomLeft;
            if (nearBottom && nearRight) return RectangleEnum.BottomRight;
            if (nearTop) return RectangleEnum.Top;
            if (nearBottom) return RectangleEnum.Bottom;
            if (nearLeft) return RectangleEnum.Left;
            if (nearRight) return RectangleEnum.Right;
            return RectangleEnum.None;
        }
    }
}
