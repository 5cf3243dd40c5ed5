using System;

namespace ScopemateShared.Models
{
    /// <summary>Turns a colour stored as one number (as in RulerColor.txt) back into its red, green and blue parts.</summary>
    public static class ColorParser
    {
        /// <summary>Splits a 0xRRGGBB number into (red, green, blue); bits above the low 24 are ignored.</summary>
        public static Tuple<byte, byte, byte> ToRgb(int packed)
        {
            return Tuple.Create((byte)((packed >> 16) & 0xFF), (byte)((packed >> 8) & 0xFF), (byte)(packed & 0xFF));
        }
    }
}
