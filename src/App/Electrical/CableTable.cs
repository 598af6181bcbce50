/*
 * Static sizing tables for cable sections and a diameter-area table, with a search for the
 * smallest diameter entry that meets a floor and an area.
 */
using System.Collections.Generic;

namespace App.Electrical
{
    public static class CableTable
    {
		/// <summary>
		/// Keys are exact doubles, so a lookup must use a listed value such as 2.5, not a computed
		/// value that is only close to it.
		/// </summary>
		public static readonly Dictionary<double, double> SectionAreaTable = new Dictionary<double, double>
		{
			{ 1.5, 7.1 },
			{ 2.5, 10.7 },
			{ 4.0, 13.8 },
			{ 6.0, 18.1 },
			{ 10.0, 27.3 },
			{ 16.0, 37.4 },
			{ 25.0, 78.5 },
			{ 35.0, 95.0 },
			{ 50.0, 132.7 },
			{ 70.0, 176.7 },
			{ 95.0, 227.0 },
			{ 120.0, 283.5 },
			{ 150.0, 346.4 },
			{ 185.0, 415.5 },
			{ 240.0, 530.9 }
		};

		public static readonly (int DiametroMm, double AreaCm2)[] CurrentLimitTable = new(int, double)[]
		{
			(16, 52.0),
			(20, 85.0),
			(25, 143.0),
			(32, 238.0),
			(40, 410.0),
			(50, 539.0),
			(60, 876.0),
			(75, 1415.0),
			(85, 1990.0)
		};

		public static double MillimetersToFeet(double millimeters)
		{
			return millimeters / 304.8;
		}

		/// <summary>
		/// Scans in ascending order and returns the first diameter that meets both limits, or null
		/// if none does; for example, area 200 with minimum 20 gives 32, since 25 holds only 143.
		/// </summary>
		public static int? FindSmallestRating(double requiredArea, int minimumDiameter)
		{
			(int, double)[] array = CableTable.CurrentLimitTable;
			for (int i = 0; i < array.Length; i++)
			{
				var (diameter, area) = array[i];
				if (diameter >= minimumDiameter && area >= requiredArea)
				{
					return diameter;
				}
			}
			return null;
		}

		public static int MaxAmpacity()
		{
			return CableTable.CurrentLimitTable[CableTable.CurrentLimitTable.Length - 1].DiametroMm;
		}

		public static double MaxLoad()
		{
			return CableTable.CurrentLimitTable[CableTable.CurrentLimitTable.Length - 1].AreaCm2;
		}
    }
}
