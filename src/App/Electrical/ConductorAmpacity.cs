/*
 * Selects the conductor section for a design current from NBR 5410 ampacity tables for Cu-PVC 70
 * °C, one pair of arrays per installation method. Each array has 15 entries aligned by index with
 * Secoes. GetTabela picks the two- or three-conductor array, and both public methods read values
 * through it. A value of 0 means no section or no capacity, both in the tables and in every
 * result.
 */
using System;
using FenbeLio.Core;
using Autodesk.Revit.DB;

namespace App.Electrical
{
    /// <summary>
    /// Capacidade de condução de corrente de condutores por método de
    /// instalação da NBR 5410 e seleção da seção de condutor.
    /// </summary>
    public static class ConductorAmpacity
    {
        // ── Seções do Cu-PVC-70°C (mm²) ─────────────────────────────────────

        private static readonly double[] Secoes =
            { 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240 };

        // ── Tabelas de capacidade — Cu-PVC 70°C por método de instalação ─────
        // Índice [i] corresponde à seção Secoes[i].
        // Valor 0 = seção não disponível para o método / número de condutores.

        // A1, 2 cond.
        private static readonly double[] A1_2 = { 14.5, 19.5, 26, 34, 46, 61, 80, 99, 119, 151, 182, 210, 240, 273, 320 };
        // A1, 3 cond.
        private static readonly double[] A1_3 = { 13.5, 18, 24, 31, 42, 56, 73, 89, 108, 136, 164, 188, 216, 245, 286 };

        // A2, 2 cond.
        private static readonly double[] A2_2 = { 14, 18.5, 25, 32, 43, 57, 75, 92, 110, 139, 167, 192, 219, 248, 291 };
        // A2, 3 cond.
        private static readonly double[] A2_3 = { 13, 17.5, 23, 29, 39, 52, 68, 83, 99, 125, 150, 172, 196, 223, 261 };

        // B1, 2 cond.
        private static readonly double[] B1_2 = { 17.5, 24, 32, 41, 57, 76, 101, 125, 151, 192, 232, 269, 309, 353, 415 };
        // B1, 3 cond.
        private static readonly double[] B1_3 = { 15.5, 21, 28, 36, 50, 68, 89, 110, 134, 171, 207, 239, 275, 314, 369 };

        // B2, 2 cond.
        private static readonly double[] B2_2 = { 16.5, 23, 30, 38, 52, 69, 90, 111, 133, 168, 201, 232, 265, 300, 351 };
        // B2, 3 cond.
        private static readonly double[] B2_3 = { 15, 20, 27, 34, 46, 62, 80, 99, 118, 149, 179, 206, 236, 268, 313 };

        // C, 2 cond.
        private static readonly double[] C_2 = { 19.5, 27, 36, 46, 63, 85, 112, 138, 168, 213, 258, 299, 344, 392, 461 };
        // C, 3 cond.
        private static readonly double[] C_3 = { 17.5, 24, 32, 41, 57, 76, 96, 119, 144, 184, 223, 259, 299, 341, 403 };

        // D, 2 cond.
        private static readonly double[] D_2 = { 22, 29, 38, 47, 63, 81, 104, 125, 148, 183, 216, 246, 278, 312, 361 };
        // D, 3 cond.
        private static readonly double[] D_3 = { 18, 24, 31, 39, 52, 67, 86, 103, 122, 151, 179, 203, 230, 258, 297 };

        // E, 2 cond.
        private static readonly double[] E_2 = { 22, 30, 40, 51, 70, 94, 119, 148, 180, 232, 282, 328, 379, 434, 514 };
        // E, 3 cond.
        private static readonly double[] E_3 = { 18.5, 25, 34, 43, 60, 80, 101, 126, 153, 196, 238, 276, 319, 364, 430 };
        // F, 2 cond. (seções a partir de 25 mm²)
        private static readonly double[] F_2 = { 0, 0, 0, 0, 0, 0, 131, 162, 196, 251, 304, 352, 406, 463, 546 };
        // F, 3 cond. (seções a partir de 25 mm²)
        private static readonly double[] F_3 = { 0, 0, 0, 0, 0, 0, 114, 139, 169, 217, 265, 308, 356, 407, 482 };

        // ── Seleção de seção ──────────────────────────────────────────────────

        /// <summary>
        /// Seleciona a menor seção de condutor, não inferior à seção mínima,
        /// cuja capacidade atende a corrente de projeto (Ib ≤ Iz).
        /// </summary>
        /// <param name="metodo">Método de instalação NBR 5410</param>
        /// <param name="n">Número de condutores carregados</param>
        /// <param name="demandaA">Corrente de projeto Ib (A)</param>
        /// <param name="secaoMinima">Seção mínima admitida (mm²)</param>
        /// <returns>Seção em mm²; 0 se nenhuma seção atender</returns>
        public static double SelectConductorSection(
            MetodoInstalacaoNBR metodo,
            int n,
            double demandaA,
            double secaoMinima)
        {
            // A current of zero or less returns 0, the same value as when no section fits.
            if (demandaA <= 0) return 0;

            double[]? tabela = GetTabela(metodo, n);
            // Methods with no table, including the enum's other values, return 0.
            if (tabela is null) return 0;

            // Secoes is in ascending order, so the first section that passes all three checks is
            // the smallest suitable one. For example, with B1, three conductors, 30 A and a
            // minimum of 2.5: 1.5 is below the minimum, 2.5 gives 21 A and 4 gives 28 A, both too
            // low, and 6 gives 36 A, so 6 is returned.
            for (int i = 0; i < Secoes.Length; i++)
            {
                if (Secoes[i] < secaoMinima) continue;
                // Skips the leading zeros in the F tables, so method F never returns a section
                // below 25 mm².
                if (tabela[i] <= 0) continue;
                // A capacity equal to the demand is accepted.
                if (tabela[i] < demandaA) continue;

                return Secoes[i];
            }

            // Reached when the demand exceeds the last entry, for example above 403 A for method C
            // with three conductors.
            return 0;   // nenhuma seção atende a demanda
        }

        /// <summary>
        /// Retorna a capacidade de corrente (A) correspondente a uma
        /// seção específica.
        /// Útil para exibição na tabela.
        /// </summary>
        public static double GetAmpacityForSection(MetodoInstalacaoNBR metodo, int n, double secaoMm2)
        {
            // Non-positive sections short-circuit to 0.
            if (secaoMm2 <= 0) return 0;

            double[]? tabela = GetTabela(metodo, n);
            if (tabela is null) return 0;

            for (int i = 0; i < Secoes.Length; i++)
            {
                // A section must match a listed value within 1e-6, so a section not in Secoes,
                // such as 3 mm², returns 0.
                if (Math.Abs(Secoes[i] - secaoMm2) <= 1e-6)
                    return tabela[i] > 0 ? tabela[i] : 0;
            }
            return 0;
        }

        // ── Privado ───────────────────────────────────────────────────────────

        private static double[]? GetTabela(MetodoInstalacaoNBR metodo, int n)
        {
            // 3 ou mais condutores carregados → tabela de 3 condutores
            bool use3 = n >= 3;

            // Counts of 2 or fewer, including 0 or negative values, use the two-conductor arrays.
            return metodo switch
            {
                MetodoInstalacaoNBR.A1 => use3 ? A1_3 : A1_2,
                MetodoInstalacaoNBR.A2 => use3 ? A2_3 : A2_2,
                MetodoInstalacaoNBR.B1 => use3 ? B1_3 : B1_2,
                MetodoInstalacaoNBR.B2 => use3 ? B2_3 : B2_2,
                MetodoInstalacaoNBR.C => use3 ? C_3  : C_2,
                MetodoInstalacaoNBR.D => use3 ? D_3  : D_2,
                MetodoInstalacaoNBR.E => use3 ? E_3  : E_2,
                MetodoInstalacaoNBR.F => use3 ? F_3  : F_2,
                _                     => null
            };
        }
    }
}
