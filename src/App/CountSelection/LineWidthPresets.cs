using System.Collections.Generic;

namespace App.CountSelection
{
    /// <summary>The line widths offered by the toolbar's width selector.</summary>
    internal static class LineWidthPresets
    {
        /// <summary>Builds the width items "1x" to "14x" (the range MainWindow.LineWidth accepts); the third, "3x", is the default width.</summary>
        internal static List<ComboItem> GetOptions()
        {
            List<ComboItem> items = new List<ComboItem>();
            foreach (int width in new[] { 1, 2, 3, 4, 5, 6, 8, 10, 12, 14 })
            {
                items.Add(new ComboItem { DisplayText = width + "x" });
            }
            return items;
        }
    }
}
