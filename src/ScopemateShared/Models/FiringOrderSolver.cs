using System;

namespace ScopemateShared.Models
{
    /// <summary>Turns a firing order and a starting chamber into what each firing place shows.</summary>
    public static class FiringOrderSolver
    {
        /// <summary>The cylinder numbers by firing place: the order rotated so the starting chamber fires first.</summary>
        public static int[] Solve(int[] firingOrder, int startingChamber)
        {
            int first = GetStartIndex(firingOrder, startingChamber);
            int count = firingOrder.Length;
            int[] solved = new int[count];
            for (int place = 0; place < count; place++)
            {
                solved[place] = firingOrder[(first + place) % count];
            }
            return solved;
        }

        /// <summary>
        /// Per firing place (from the starting chamber), the degrees its cylinder fires after the first cylinder
        /// of the order, e.g. 1-3-4-2 starting at 4 gives 360, 540, 0, 180.
        /// </summary>
        public static int[] GetCylinderOffsets(int[] firingOrder, int startingChamber)
        {
            int first = GetStartIndex(firingOrder, startingChamber);
            int count = firingOrder.Length;
            int[] offsets = new int[count];
            for (int place = 0; place < count; place++)
            {
                offsets[place] = (int)Math.Round((first + place) % count * FiringMath.CycleDegrees / count);
            }
            return offsets;
        }

        /// <summary>Where the starting chamber stands in the order; the order's first cylinder when it is not in it.</summary>
        private static int GetStartIndex(int[] firingOrder, int startingChamber)
        {
            return Math.Max(0, Array.IndexOf(firingOrder, startingChamber));
        }
    }
}
