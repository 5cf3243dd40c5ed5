using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ScopemateShared.Models
{
    /// <summary>
    /// Keeps the firing-order use history: each apply or send adds one line (JSON) with the order and its UTC time
    /// to a file in Folder.
    /// </summary>
    public static class FiringOrderService
    {
        private const string HistoryFile = "FiringOrderHistory.jsonl";
        private static readonly SemaphoreSlim FileLock = new SemaphoreSlim(1, 1);

        /// <summary>The folder holding the history and custom-entry files (tests point it at a temp folder).</summary>
        public static string Folder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fabrikam Labs", "Scopemate");

        /// <summary>Reads back every recorded use, oldest first; none when there is no history file.</summary>
        public static async Task<IEnumerable<FiringOrderUse>> LoadHistoryAsync()
        {
            string path = Path.Combine(Folder, HistoryFile);
            await FileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!File.Exists(path)) return new List<FiringOrderUse>();
                string[] lines = await File.ReadAllLinesAsync(path).ConfigureAwait(false);
                return lines.Where(line => line.Length > 0).Select(line => JsonSerializer.Deserialize<FiringOrderUse>(line)).ToList();
            }
            finally
            {
                FileLock.Release();
            }
        }

        /// <summary>Records that the user applied this firing order.</summary>
        public static Task ApplyFiringOrderAsync(string firingOrder) => RecordUseAsync(firingOrder);

        /// <summary>Records that this firing order was sent with a chart change or on close.</summary>
        public static Task SendFiringOrderAsync(string firingOrder) => RecordUseAsync(firingOrder);

        private static async Task RecordUseAsync(string firingOrder)
        {
            // "1,3,4,2" and "1-3-4-2" are the same order, so the numbers are stored joined by "-" and group together.
            string order = string.Join("-", (firingOrder ?? string.Empty).Split(new[] { '-', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (order.Length == 0) return;
            string line = JsonSerializer.Serialize(new FiringOrderUse { FiringOrder = order, TimestampUtc = DateTime.UtcNow });
            await FileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(Folder);
                await File.AppendAllTextAsync(Path.Combine(Folder, HistoryFile), line + Environment.NewLine).ConfigureAwait(false);
            }
            finally
            {
                FileLock.Release();
            }
        }
    }
}
