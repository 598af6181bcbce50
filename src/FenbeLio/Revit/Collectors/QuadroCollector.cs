/*
 * Lists the Electrical Equipment instances of a document sorted by name and splits them into meter
 * or service-entry items and the rest. Meter detection strips accents from the family name,
 * lowercases it and searches for fixed substrings; each filtered list runs the full collection
 * again.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeLio.Revit.Collectors
{
    /// <summary>
    /// Coleta Electrical Equipment (quadros/indicadores) do projeto.
    /// </summary>
    public static class QuadroCollector
    {
        /// <summary>
        /// Coleta todos os FamilyInstances da categoria Electrical Equipment, ordenados por nome.
        /// </summary>
        public static IList<FamilyInstance> ColetarQuadros(Document doc)
        {
            // Element types are excluded and only FamilyInstance objects are kept, so equipment of
            // any other element class is not returned.
            var collector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>();

            // Sorting uses the default string comparer on the instance name, which is
            // culture-sensitive.
            return collector.OrderBy(fi => fi.Name).ToList();
        }

        /// <summary>
        /// Coleta apenas os Electrical Equipment que NÃO são medidores (para modo 1:1).
        /// </summary>
        public static IList<FamilyInstance> ColetarQuadrosSemMedidores(Document doc)
        {
            return ColetarQuadros(doc).Where(fi => !EhMedidor(fi)).ToList();
        }

        /// <summary>
        /// Coleta apenas os Electrical Equipment que são medidores (meter/ramal/poste).
        /// </summary>
        public static IList<FamilyInstance> ColetarMedidores(Document doc)
        {
            return ColetarQuadros(doc).Where(EhMedidor).ToList();
        }

        /// <summary>
        /// Verifica se o Electrical Equipment é um medidor (ramal/poste/medição).
        /// Regra: nome da família (sem acentos, minúsculo) contém "medicao", "medidor", "ramal de entrada" ou "poste".
        /// </summary>
        public static bool EhMedidor(FamilyInstance fi)
        {
            // Matching uses the family name, not the type or instance name; a missing symbol or
            // family, or a blank name, counts as not a meter.
            string name = fi?.Symbol?.Family?.Name;
            if (string.IsNullOrWhiteSpace(name)) return false;

            // Example: family "Medição Trifásica" becomes "medicao trifasica" and matches
            // "medicao". The test is a plain substring match, so any name containing "poste"
            // anywhere counts.
            string norm = RemoverAcentos(name).ToLowerInvariant();

            foreach (var kw in MedidorKeywords)
            {
                if (norm.IndexOf(kw, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        private static string RemoverAcentos(string input)
        {
            // Decomposing to FormD splits accented letters into a base letter plus combining marks
            // (ç into c and a cedilla); dropping NonSpacingMark characters and recomposing to
            // FormC leaves only the base letters.
            var nfdNormalized = input.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(nfdNormalized.Length);
            foreach (char ch in nfdNormalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        private static readonly string[] MedidorKeywords = new[]
        {
            "medicao",
            "medidor",
            "ramal de entrada",
            "poste"
        };
    }
}
