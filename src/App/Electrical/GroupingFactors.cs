/*
 * Returns the derating factor for a number of grouped circuits, using one table for installation
 * method F and another for every other method.
 */
using FenbeLio.Core;

namespace App.Electrical
{
    public static class GroupingFactors
    {
		public static double GetCorrectionFactor(MetodoInstalacaoNBR method, int circuitCount)
		{
			// One circuit, zero or a negative count needs no derating.
			if (circuitCount <= 1)
			{
				return 1.0;
			}
			if (method == MetodoInstalacaoNBR.F)
			{
				return GetMethodFFactor(circuitCount);
			}
			return GetStandardFactor(circuitCount);
		}

		private static double GetStandardFactor(int circuitCount)
		{
			if (circuitCount == 2)
			{
				return 0.8;
			}
			if (circuitCount == 3)
			{
				return 0.7;
			}
			if (circuitCount == 4)
			{
				return 0.65;
			}
			if (circuitCount == 5)
			{
				return 0.6;
			}
			if (circuitCount == 6)
			{
				return 0.57;
			}
			if (circuitCount == 7)
			{
				return 0.54;
			}
			if (circuitCount == 8)
			{
				return 0.52;
			}
			// From nine circuits on, the table uses ranges; for example, 10 circuits gives 0.5,
			// and 20 or more fall to the floor of 0.38.
			if (circuitCount >= 9 && circuitCount <= 11)
			{
				return 0.5;
			}
			if (circuitCount >= 12 && circuitCount <= 15)
			{
				return 0.45;
			}
			if (circuitCount >= 16 && circuitCount <= 19)
			{
				return 0.41;
			}
			return 0.38;
		}

		private static double GetMethodFFactor(int circuitCount)
		{
			if (circuitCount == 2)
			{
				return 0.88;
			}
			if (circuitCount == 3)
			{
				return 0.82;
			}
			if (circuitCount == 4)
			{
				return 0.77;
			}
			if (circuitCount == 5)
			{
				return 0.75;
			}
			if (circuitCount == 6)
			{
				return 0.73;
			}
			if (circuitCount == 7)
			{
				return 0.73;
			}
			// Eight or more circuits all get 0.72.
			return 0.72;
		}
    }
}
