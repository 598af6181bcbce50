/*
 * Lays out light fixtures as a rows-by-columns grid over a rectangle given by minimum and maximum
 * X and Y in feet, and finds the level nearest an elevation. Place only delegates to
 * PlaceAndReturn and keeps the count. PlaceAndReturn activates the symbol, computes one VA value
 * shared by every fixture, then creates one instance per row and column fraction and writes three
 * parameters on each through ParamWriter. FindNearestLevel is an independent linear scan over
 * every level in the document.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FenbeLio.Core;

namespace FenbeLio.Revit.Builders
{
    /// <summary>
    /// Desenha grid NxM de luminarias dentro do BBox do ambiente.
    /// </summary>
    public static class LuminariaPositioner
    {
        private const double PesPorMetro = 3.280839895013123; // 1 m em feet
        /// <summary>
        /// Used both as each fixture's mounting height and as the amount subtracted from the room
        /// height for the level offset.
        /// </summary>
        private const double AlturaPontoFeet = 9.186351706036744; // 2.8 m em feet

        /// <summary>
        /// Cria grid linhas×colunas de luminarias dentro do BBox informado
        /// e retorna a quantidade criada.
        /// </summary>
        public static int Place(
            Document doc,
            FamilySymbol symbol,
            double bboxMinX, double bboxMinY,
            double bboxMaxX, double bboxMaxY,
            Level level,               // pode ser null
            double alturaFeet,         // altura ambiental em feet internos
            int linhas, int colunas,   // grid NxM
            bool predimensionar,
            double areaM2)
        {
            return PlaceAndReturn(doc, symbol, bboxMinX, bboxMinY, bboxMaxX, bboxMaxY,
                level, alturaFeet, linhas, colunas, predimensionar, areaM2).Count;
        }

        /// <summary>
        /// Cria grid e retorna as instancias criadas para uso posterior (ex: ParamWriter).
        /// </summary>
        public static List<FamilyInstance> PlaceAndReturn(
            Document doc,
            FamilySymbol symbol,
            double bboxMinX, double bboxMinY,
            double bboxMaxX, double bboxMaxY,
            Level level,
            double alturaFeet,
            int linhas, int colunas,
            bool predimensionar,
            double areaM2)
        {
            // garante simbolo ativo
            if (!symbol.IsActive)
            {
                // NewFamilyInstance needs an active symbol, and regenerating makes the activation
                // take effect before any instance is placed.
                symbol.Activate();
                doc.Regenerate();
            }

            // These are spans in feet used to scale the grid fractions, not areas.
            double areaW = bboxMaxX - bboxMinX; // ft
            double areaL = bboxMaxY - bboxMinY; // ft

            // Every fixture is created at Z 0; its height comes only from the parameters written
            // below.
            double placementZ = 0.0;
            // For example, 3 rows and 4 columns give 12 fixtures, and that count is passed to the
            // VA sizing.
            int totalLuminarias = linhas * colunas;
            // Fallback 100 VA se nao predimensionado.
            int vaPorLuminaria = predimensionar
                ? LuminariaLayout.CalcularVAPorLuminaria(areaM2, totalLuminarias)
                : 100;

            var colFracs = LuminariaLayout.GridFractions(colunas).ToList();
            var linFracs = LuminariaLayout.GridFractions(linhas).ToList();

            var pontos = new List<FamilyInstance>();

            foreach (double linhaFrac in linFracs)
            {
                // A fraction maps linearly onto the span: with min 10 ft, span 20 ft and fraction
                // 0.25, the coordinate is 15 ft.
                double py = bboxMinY + linhaFrac * areaL;
                foreach (double colFrac in colFracs)
                {
                    double px = bboxMinX + colFrac * areaW;
                    var pt = new XYZ(px, py, placementZ);

                    FamilyInstance inst;
                    // A level-hosted overload is used when a level is given; otherwise the
                    // overload without a level is used.
                    if (level != null)
                        inst = doc.Create.NewFamilyInstance(pt, symbol, level, StructuralType.NonStructural);
                    else
                        inst = doc.Create.NewFamilyInstance(pt, symbol, StructuralType.NonStructural);

                    ParamWriter.SetElevacaoDoPonto(inst, AlturaPontoFeet);
                    // The offset is room height minus mounting height: a 3 m room (9.84 ft) gives
                    // about 0.66 ft, and a room lower than 2.8 m gives a negative offset.
                    ParamWriter.SetElevacaoDoNivel(inst, alturaFeet - AlturaPontoFeet);
                    ParamWriter.SetPotenciaAparente(inst, vaPorLuminaria);

                    pontos.Add(inst);
                }
            }

            return pontos;
        }

        /// <summary>
        /// Encontra o nivel Revit cujo elevacao seja mais proxima do alvo (em feet).
        /// </summary>
        public static Level FindNearestLevel(Document doc, double targetFeet)
        {
            var levels = new FilteredElementCollector(doc)
                         .OfClass(typeof(Level))
                         .Cast<Level>()
                         .ToList();
            // Callers must handle null when the document has no levels.
            if (levels.Count == 0) return null;

            Level best = levels[0];
            double bestDelta = System.Math.Abs(best.Elevation - targetFeet);
            foreach (var lvl in levels.Skip(1))
            {
                double delta = System.Math.Abs(lvl.Elevation - targetFeet);
                // The strict comparison keeps the earlier level on a tie, so collector order
                // decides.
                if (delta < bestDelta) { bestDelta = delta; best = lvl; }
            }
            return best;
        }
    }
}
