/*
 * Builds a list of spacing values, 600 or 100, from a drawing mode and a size or area. Secondary
 * mode gives a single 600. Alternate looks the size up in a phase-and-neutral table and emits 600
 * per phase and 100 per neutral. Other modes look the area up in an area table and emit one 100
 * per screen.
 */
using System.Collections.Generic;

namespace App.Electrical
{
    public static class SpacingPlanner
    {
		private static readonly (double DiameterMm, int FaseCount, int NeutroCount)[] PhaseNeutralTable = new(double, int, int)[]
		{
			(7.0, 2, 0),
			(10.5, 3, 0),
			(14.0, 3, 1),
			(17.5, 3, 2),
			(21.0, 3, 3),
			(24.5, 3, 4),
			(28.0, 3, 5),
			(31.5, 3, 6),
			(35.0, 3, 7),
			(38.5, 3, 8),
			(42.5, 3, 9)
		};

		private static readonly (double MaxAreaM2, int Screens)[] AreaScreenTable = new(double, int)[]
		{
			(10.0, 2),
			(15.0, 3),
			(20.0, 4),
			(25.0, 5),
			(30.0, 6),
			(35.0, 7),
			(40.0, 8)
		};

		public static IReadOnlyList<int> GetSpacingPlan(DrawingMode mode, double size, double limit)
		{
			switch (mode)
			{
			case DrawingMode.Secondary:
				return new int[1] { 600 };
			case DrawingMode.Alternate:
				return PlanBySize(size);
			case DrawingMode.Primary:
				// Passing 99999 keeps Primary mode clear of the small-limit shortcut in
				// PlanByArea.
				return PlanByArea(size, 99999.0);
			default:
				return PlanByArea(size, limit);
			}
		}

		private static IReadOnlyList<int> PlanBySize(double size)
		{
			int nFasesPractico;
			int nNeutrosPractico;
			if (size <= 3.5)
			{
				(double, int, int) tuple = SpacingPlanner.PhaseNeutralTable[0];
				nFasesPractico = tuple.Item2;
				nNeutrosPractico = tuple.Item3;
			}
			else
			{
				(double, int, int) tuple2 = SpacingPlanner.PhaseNeutralTable[SpacingPlanner.PhaseNeutralTable.Length - 1];
				(double, int, int)[] array = SpacingPlanner.PhaseNeutralTable;
				// Takes the first row whose diameter is at least the size; past 42.5 the last row
				// applies.
				for (int i = 0; i < array.Length; i++)
				{
					(double, int, int) tuple3 = array[i];
					if (size <= tuple3.Item1)
					{
						tuple2 = tuple3;
						break;
					}
				}
				nFasesPractico = tuple2.Item2;
				nNeutrosPractico = tuple2.Item3;
			}
			// More than six entries with three phases drops the phases to two. For example, size
			// 26 picks the 28.0 row (3, 5), giving 8 entries, so the plan is two 600s and five
			// 100s, whereas size 20 gives three of each.
			if (nFasesPractico + nNeutrosPractico > 6 && nFasesPractico == 3)
			{
				nFasesPractico = 2;
			}
			List<int> list = new List<int>(nFasesPractico + nNeutrosPractico);
			for (int j = 0; j < nFasesPractico; j++)
			{
				list.Add(600);
			}
			for (int k = 0; k < nNeutrosPractico; k++)
			{
				list.Add(100);
			}
			return list;
		}

		private static IReadOnlyList<int> PlanByArea(double area, double limit)
		{
			// A limit of 6 or less yields one 100, whatever the area.
			if (limit <= 6.0)
			{
				return new int[1] { 100 };
			}
			int num;
			if (area <= 5.0)
			{
				num = 1;
			}
			else
			{
				num = SpacingPlanner.AreaScreenTable[SpacingPlanner.AreaScreenTable.Length - 1].Screens;
				(double, int)[] array = SpacingPlanner.AreaScreenTable;
				(double, int) tuple;
				for (int i = 0; i < array.Length; i++)
				{
					tuple = array[i];
					if (area <= tuple.Item1)
					{
						num = tuple.Item2;
						break;
					}
				}
			}
			List<int> list = new List<int>(num);
			for (int j = 0; j < num; j++)
			{
				list.Add(100);
			}
			return list;
		}
    }
}
