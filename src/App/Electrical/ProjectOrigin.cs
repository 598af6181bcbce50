/*
 * Holds a process-wide mutable origin stored in feet, with meter accessors that convert by 0.3048
 * meters per foot in both directions.
 */
namespace App.Electrical
{
    public static class ProjectOrigin
    {
		/// <summary>
		/// These defaults apply until a setter runs, and every caller then sees the changed values.
		/// </summary>
		private static double baseX = 9.186351706036744;

		private static double baseY = -0.16404199475065617;

		public static double BaseX()
		{
			return ProjectOrigin.baseX;
		}

		public static void SetBaseX(double value)
		{
			ProjectOrigin.baseX = value;
		}

		public static double BaseXMeters()
		{
			return ProjectOrigin.BaseX() * 0.3048;
		}

		/// <summary>
		/// Example: SetBaseXMeters(3.048) stores 10.
		/// </summary>
		public static void SetBaseXMeters(double value)
		{
			ProjectOrigin.SetBaseX(value / 0.3048);
		}

		public static double BaseY()
		{
			return ProjectOrigin.baseY;
		}

		public static void SetBaseY(double value)
		{
			ProjectOrigin.baseY = value;
		}

		public static double BaseYMeters()
		{
			return ProjectOrigin.BaseY() * 0.3048;
		}

		public static void SetBaseYMeters(double value)
		{
			ProjectOrigin.SetBaseY(value / 0.3048);
		}
    }
}
