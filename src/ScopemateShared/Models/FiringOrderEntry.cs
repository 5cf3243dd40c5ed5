using System;

namespace ScopemateShared.Models
{
    /// <summary>A named firing order: a catalogue vehicle or a user's custom entry.</summary>
    public sealed class FiringOrderEntry
    {
        /// <summary>The text shown and searched, such as the vehicle or engine name.</summary>
        public string SearchedText { get; set; } = string.Empty;

        /// <summary>The firing order, such as "1-3-4-2".</summary>
        public string FiringOrder { get; set; } = string.Empty;

        /// <summary>Tells whether every word of the text appears in SearchedText, ignoring case.</summary>
        internal bool Matches(string text)
        {
            string[] words = (text ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 0 && Array.TrueForAll(words, word => (SearchedText ?? string.Empty).Contains(word, StringComparison.OrdinalIgnoreCase));
        }
    }
}
