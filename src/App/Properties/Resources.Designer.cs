using System.Globalization;
using System.Resources;

namespace App.Properties
{
    /// <summary>The program's strings from Resources.resx (embedded as App.Properties.Resources.resources).</summary>
    internal static class Resources
    {
        private static readonly ResourceManager ResourceManager = new ResourceManager("App.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>The caption of a piston-chart column toggle; {0} is the cylinder number.</summary>
        internal static string ChartWidgetCylinderFormat => ResourceManager.GetString(nameof(ChartWidgetCylinderFormat), CultureInfo.CurrentUICulture);
    }
}
