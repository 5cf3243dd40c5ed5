using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ScopemateShared.Models
{
    /// <summary>Searches the vehicle catalogue shipped with the program (Data/vehicles.csv: vehicle, firing order).</summary>
    public sealed class VehicleSearchClient
    {
        private const string CatalogueResource = "ScopemateShared.Data.vehicles.csv";
        private readonly List<FiringOrderEntry> _vehicles = new List<FiringOrderEntry>();

        /// <summary>Loads the catalogue.</summary>
        public VehicleSearchClient()
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(CatalogueResource);
            using StreamReader reader = new StreamReader(stream);
            // The first line is the header.
            reader.ReadLine();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] columns = line.Split(',');
                if (columns.Length == 2)
                {
                    _vehicles.Add(new FiringOrderEntry { SearchedText = columns[0].Trim(), FiringOrder = columns[1].Trim() });
                }
            }
        }

        /// <summary>The catalogue vehicles whose name holds every word of the text; none for an empty text.</summary>
        public IEnumerable<FiringOrderEntry> Search(string text)
        {
            return _vehicles.Where(vehicle => vehicle.Matches(text)).ToList();
        }
    }
}
