/*
 * Finds the first switch letter not used by any electrical equipment or fixture instance in the
 * model. Each used value is normalised to a lowercase letter label. Candidates a, b, … z, aa, ab,
 * … are then tried in order until one is free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace FenbeLio.Revit.Builders
{
    public static class SwitchIdAllocator
    {
        private static readonly BuiltInCategory[] CatsEletricas =
        {
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures
        };

        public static string NextFreeLetter(Document doc)
        {
            var usadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in CatsEletricas)
            {
                var inst = new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>();
                foreach (var fi in inst)
                {
                    string v = LerSwitchId(fi);
                    // Blank values are ignored; numeric and letter forms are compared after
                    // Normalizar.
                    if (!string.IsNullOrWhiteSpace(v)) usadas.Add(Normalizar(v));
                }
            }

            // The loop ends because the set of used labels is finite.
            for (int n = 1; ; n++)
            {
                string letra = NumeroEmLetra(n);
                if (!usadas.Contains(letra)) return letra;
            }
        }

        private static string LerSwitchId(FamilyInstance inst)
        {
            Parameter p = inst.get_Parameter(unchecked((BuiltInParameter)(-1140110L)));
            if (p == null) return "";
            if (p.StorageType == StorageType.String)  return p.AsString() ?? "";
            if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString();
            return "";
        }

        private static string Normalizar(string v)
        {
            v = v.Trim();
            int n;
            // Positive integers become letters, so a stored 3 and "c" count as the same id.
            // Example: " B " becomes "b".
            if (int.TryParse(v, out n) && n > 0) return NumeroEmLetra(n);
            return v.ToLowerInvariant();
        }

        /// <summary>
        /// Bijective base 26: subtracting 1 before each step makes 26 map to "z" instead of
        /// carrying. For example, 28 gives rem 1 ('b') then n = 1 gives 'a', so the result is "ab".
        /// Zero or less gives "".
        /// </summary>
        private static string NumeroEmLetra(int n)
        {
            StringBuilder sb = new StringBuilder();
            while (n > 0)
            {
                int rem = (n - 1) % 26;
                sb.Insert(0, (char)('a' + rem));
                n = (n - 1) / 26;
            }
            return sb.ToString();
        }
    }
}
