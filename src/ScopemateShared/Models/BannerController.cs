using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ScopemateShared.Models
{
    /// <summary>The user's custom firing-order entries, kept as JSON in a file in FiringOrderService.Folder.</summary>
    public sealed class BannerController
    {
        private const string CustomFile = "CustomFiringOrders.json";
        private readonly ObservableCollection<FiringOrderEntry> _items = new ObservableCollection<FiringOrderEntry>();

        private static string FilePath => Path.Combine(FiringOrderService.Folder, CustomFile);

        /// <summary>Loads the saved entries into the item list (empty when nothing is saved).</summary>
        public void InitializeController()
        {
            _items.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (FiringOrderEntry entry in JsonSerializer.Deserialize<List<FiringOrderEntry>>(File.ReadAllText(FilePath)))
            {
                _items.Add(entry);
            }
        }

        /// <summary>The item list; always the same collection.</summary>
        public ObservableCollection<FiringOrderEntry> GetItems() => _items;

        /// <summary>Saves these entries to the file.</summary>
        public void SaveItems(IEnumerable<FiringOrderEntry> items)
        {
            Directory.CreateDirectory(FiringOrderService.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items.ToList()));
        }

        /// <summary>Adds an empty entry to the item list.</summary>
        public void AddRow() => _items.Add(new FiringOrderEntry());

        /// <summary>Removes every entry from the item list and the file.</summary>
        public void ClearCustomItems()
        {
            _items.Clear();
            SaveItems(_items);
        }

        /// <summary>Reloads the saved entries and returns those whose text holds every word of the search text.</summary>
        public IEnumerable<FiringOrderEntry> SearchCustomItems(string text)
        {
            InitializeController();
            return _items.Where(item => item.Matches(text)).ToList();
        }
    }
}
