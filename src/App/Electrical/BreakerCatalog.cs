/*
 * Turns a pole count and a design current into a DeviceSpec for a breaker, residual-current device
 * or surge protector. Each current-based choice goes through PickRating over an ascending rating
 * table. Breakers split by poles: one and two poles have their own tables, and three or more use
 * the tripolar mini table up to 125 A and the molded-case table above it. General and circuit
 * breaker selection differ only in the two-pole table, the two-pole code and the labels.
 */
namespace App.Electrical
{
    public static class BreakerCatalog
    {
		/// <summary>
		/// These catalog codes are what DeviceSpec.Code holds, but the selectors below repeat the
		/// same text as literals, so a change here needs the same change there.
		/// </summary>
		public const string MiniMonopolarCode = "Mini Disjuntor Monopolar_Steck";

		public const string GeneralBipolarCode = "Disjuntor Geral Bipolar";

		public const string MiniTripolarCode = "Mini Disjuntor Tripolar_Steck";

		public const string MoldedCaseTripolarCode = "Disjuntor Caixa Moldada Tripolar_Steck";

		public const string MiniBipolarCode = "Mini Disjuntor Bipolar_Steck";

		public const string SurgeProtectorCode = "DPS_ Dispositivo de proteção contra surtos";

		public const string ResidualBipolarCode = "IDR _Interruptor Diferencial Residual Bipolar";

		public const string ResidualTetrapolarCode = "IDR _Interruptor Diferencial Residual Tetrapolar";

		public const string FreePositionLabel = "x.Posição Livre";

		public const string FreePositionSuffix = ".Posição Livre";

		/// <summary>
		/// Every rating table must stay sorted ascending for PickRating to return the smallest
		/// rating that fits.
		/// </summary>
		private static readonly int[] MonopolarRatings = new int[]
		{
			10,
			16,
			20,
			25,
			32,
			40,
			50,
			63,
			70,
			80,
			100,
			125
		};

		private static readonly int[] BipolarRatings = new int[]
		{
			10,
			16,
			20,
			25,
			32,
			40,
			50,
			63,
			70,
			80,
			100,
			125
		};

		private static readonly int[] TripolarRatings = new int[]
		{
			10,
			16,
			20,
			25,
			32,
			40,
			50,
			63,
			70,
			80,
			100,
			125
		};

		/// <summary>
		/// With only three entries, a general two-pole breaker for 55 A gets 70 A, and any current
		/// above 70 A still gets 70 A.
		/// </summary>
		private static readonly int[] GeneralBipolarRatings = new int[]
		{
			40,
			50,
			70
		};

		private static readonly int[] MoldedCaseRatings = new int[]
		{
			100,
			125,
			150,
			160,
			175,
			180,
			200,
			225,
			250
		};

		private static readonly int[] ResidualRatings = new int[]
		{
			6,
			10,
			16,
			20,
			25,
			32,
			40,
			50,
			63,
			80,
			100,
			125
		};

		/// <summary>
		/// Example: 17.3 A against MonopolarRatings gives 20, and 130 A gives 125, because a
		/// current above the last entry falls back to the largest rating. An empty table would
		/// throw at the fallback index.
		/// </summary>
		private static int PickRating(int[] ratings, double current)
		{
			foreach (int rating in ratings)
			{
				if ((double)rating >= current)
				{
					return rating;
				}
			}
			return ratings[ratings.Length - 1];
		}

		public static DeviceSpec SelectBreaker(int poles, double current)
		{
			return BreakerCatalog.CreateBreaker(poles, current);
		}

		public static DeviceSpec SelectGeneralBreaker(int poles, double current)
		{
			// Zero or negative pole counts are treated as a single pole.
			if (poles <= 1)
			{
				int x = BreakerCatalog.PickRating(BreakerCatalog.MonopolarRatings, current);
				return new DeviceSpec("Mini Disjuntor Monopolar_Steck", string.Format("{0} {1}A_{2}", "Mini Disjuntor Monopolar", x, "Curva C"), 1, string.Format("{0} {1}A", "Disjuntor Geral 1F", x));
			}
			if (poles == 2)
			{
				int z = BreakerCatalog.PickRating(BreakerCatalog.GeneralBipolarRatings, current);
				return new DeviceSpec("Mini Disjuntor Bipolar_Steck", string.Format("{0} {1}A_{2}", "Mini Disjuntor Bipolar", z, "Curva C"), 2, string.Format("{0} {1}A", "Disjuntor Geral 2F", z));
			}
			// Example for three or more poles: 140 A exceeds 125 and gets a 150 A molded-case
			// breaker, while 300 A falls back to 250 A.
			if (current <= (double)BreakerCatalog.TripolarRatings[BreakerCatalog.TripolarRatings.Length - 1])
			{
				int rating = BreakerCatalog.PickRating(BreakerCatalog.TripolarRatings, current);
				return new DeviceSpec("Mini Disjuntor Tripolar_Steck", string.Format("{0} {1}A_{2}", "Mini Disjuntor Tripolar", rating, "Curva C"), 3, string.Format("{0} {1}A", "Disjuntor Geral 3F", rating));
			}
			int num = BreakerCatalog.PickRating(BreakerCatalog.MoldedCaseRatings, current);
			return new DeviceSpec("Disjuntor Caixa Moldada Tripolar_Steck", string.Format("{0} {1}A {2}", "Disjuntor", num, "Caixa Moldada"), 3, string.Format("{0} {1}A", "Disjuntor Geral Caixa Moldada 3F", num));
		}

		private static DeviceSpec CreateBreaker(int poles, double current)
		{
			if (poles <= 1)
			{
				int x = BreakerCatalog.PickRating(BreakerCatalog.MonopolarRatings, current);
				return new DeviceSpec("Mini Disjuntor Monopolar_Steck", string.Format("{0} {1}A_{2}", "Mini Disjuntor Monopolar", x, "Curva C"), 1, string.Format("{0} {1}A", "Disjuntor 1F", x));
			}
			if (poles == 2)
			{
				// This branch uses the full BipolarRatings table with the general bipolar code and
				// a mini bipolar description.
				int z = BreakerCatalog.PickRating(BreakerCatalog.BipolarRatings, current);
				return new DeviceSpec("Disjuntor Geral Bipolar", string.Format("{0} {1}A_{2}", "Mini Disjuntor Bipolar", z, "Curva C"), 2, string.Format("{0} {1}A", "Disjuntor 2F", z));
			}
			if (current <= (double)BreakerCatalog.TripolarRatings[BreakerCatalog.TripolarRatings.Length - 1])
			{
				int rating = BreakerCatalog.PickRating(BreakerCatalog.TripolarRatings, current);
				return new DeviceSpec("Mini Disjuntor Tripolar_Steck", string.Format("{0} {1}A_{2}", "Mini Disjuntor Tripolar", rating, "Curva C"), 3, string.Format("{0} {1}A", "Disjuntor 3F", rating));
			}
			int num = BreakerCatalog.PickRating(BreakerCatalog.MoldedCaseRatings, current);
			return new DeviceSpec("Disjuntor Caixa Moldada Tripolar_Steck", string.Format("{0} {1}A {2}", "Disjuntor", num, "Caixa Moldada"), 3, string.Format("{0} {1}A", "Disjuntor Caixa Moldada 3F", num));
		}

		public static DeviceSpec SelectResidualCurrentDevice(int poles, double current)
		{
			int rating = BreakerCatalog.PickRating(BreakerCatalog.ResidualRatings, current);
			// Only four or more poles give the tetrapolar device, so one to three poles map to
			// bipolar; for example, 22 A on three poles gives a 25 A bipolar.
			if (poles >= 4)
			{
				return new DeviceSpec("IDR _Interruptor Diferencial Residual Tetrapolar", string.Format("IDR Tetrapolar {0}A, 30mA", rating), 4, string.Format("IDR Tetrapolar {0}A", rating));
			}
			return new DeviceSpec("IDR _Interruptor Diferencial Residual Bipolar", string.Format("IDR Bipolar {0}A, 30mA", rating), 2, string.Format("IDR Bipolar {0}A", rating));
		}

		public static DeviceSpec SelectSurgeProtector(int phases)
		{
			// Three or more phases take the 385 V text and fewer take 275 V; the device is always
			// recorded with one pole.
			string text = ((phases >= 3) ? "DPS_385V_45kA" : "DPS_275V_45kA");
			return new DeviceSpec("DPS_ Dispositivo de proteção contra surtos", text, 1, "DPS " + text);
		}
    }
}
