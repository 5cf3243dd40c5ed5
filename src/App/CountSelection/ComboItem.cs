namespace App.CountSelection
{
    /// <summary>An item of a selector combo box, shown by its text.</summary>
    public sealed class ComboItem
    {
        /// <summary>The text shown for the item (e.g. "2x").</summary>
        public object DisplayText { get; set; }
    }
}
