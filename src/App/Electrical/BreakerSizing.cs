/*
 * Picks a circuit breaker rating by scanning an ascending list of standard ratings for the first
 * one at or above the current.
 */
using Autodesk.Revit.DB;

namespace App.Electrical
{
    public static class BreakerSizing
    {
        // Correntes nominais comerciais de disjuntores (A)
        public static readonly int[] BreakerRatings =
            { 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 175, 200, 225, 250, 300, 350, 400, 500, 630, 800 };

        /// <summary>
        /// Retorna a menor corrente nominal comercial maior ou igual à corrente
        /// informada; acima da maior, retorna a maior disponível.
        /// </summary>
        public static int SelectBreakerSize(double correnteA)
        {
            foreach (int nominal in BreakerRatings)
            {
                // An equal rating is accepted: 20 A gives 20 and 20.1 A gives 25. Zero or negative
                // currents give 6, and anything above 800 A falls through to 800.
                if (nominal >= correnteA)
                    return nominal;
            }
            return BreakerRatings[^1]; // maior disponível
        }
    }
}
