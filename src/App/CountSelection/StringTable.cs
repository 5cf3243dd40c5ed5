// Stand-in for the program's hidden string table: the encrypted table is not in the files, so this
// decodes nothing, holds no text and answers every key with an empty string.

namespace App.CountSelection
{
    internal static class StringTable
    {
        /// <summary>Returns the text for a key of the hidden string table; the stand-in has none, so it is always empty.</summary>
        internal static string bmt(int key)
        {
            return string.Empty;
        }

        /// <summary>Returns the text for a key of the hidden string table (the other versions' name); always empty here.</summary>
        internal static string ti(int key)
        {
            return bmt(key);
        }
    }
}
