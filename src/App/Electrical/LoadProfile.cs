/*
 * Derives a load limit from area, splits it per part, and yields evenly spaced fractions.
 */
using System;
using System.Collections.Generic;

namespace App.Electrical
{
    public static class LoadProfile
    {
		public static double GetBaseLimit(double area)
		{
			// Adds one 60 step per full 4 of area beyond 6 and never goes below 100; for example,
			// area 14.5 gives floor(2.125) = 2, so the limit is 220.
			int num = (int)Math.Floor((area - 6.0) / 4.0);
			if (num < 0)
			{
				num = 0;
			}
			return 100.0 + (double)num * 60.0;
		}

		public static int GetLimitPerPart(double area, int parts)
		{
			if (parts <= 0)
			{
				return 0;
			}
			return (int)(LoadProfile.GetBaseLimit(area) / (double)parts);
		}

		public static IEnumerable<double> GetMidpoints(int count)
		{
			if (count >= 1)
			{
				for (int i = 0; i < count; i++)
				{
					yield return ((double)i + 0.5) / (double)count;
				}
			}
		}
    }
}
