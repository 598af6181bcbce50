/*
 * Writes design values onto electrical family instances: point and level elevation, apparent
 * power, the 20 A flag, the switch id and the switching kind. Each setter finds its parameter by
 * name or by built-in id, picks the write by the parameter's storage type, and silently does
 * nothing when the parameter is missing or read-only. Revit needs an open transaction for these
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

namespace FenbeLio.Revit.Builders
{
    public static class ParamWriter
    {
        /// <summary>
        /// Tries the accented name first, then the unaccented one. A double takes the feet value
        /// directly, and a string gets invariant text, so 1.5 becomes "1.5".
        /// </summary>
        public static void SetElevacaoDoPonto(FamilyInstance inst, double alturaFeet)
        {
            Parameter p = inst.LookupParameter("Elevação do Ponto")
                       ?? inst.LookupParameter("Elevacao do Ponto");
            if (p == null || p.IsReadOnly) return;
            if (p.StorageType == StorageType.Double) p.Set(alturaFeet);
            else if (p.StorageType == StorageType.String)
                p.Set(alturaFeet.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public static void SetElevacaoDoNivel(FamilyInstance inst, double valorFeet = 0.0)
        {
            if (inst == null) return;
            try
            {
                // The built-in id is tried before either parameter name. Any exception from lookup
                // or Set is swallowed.
                const BuiltInParameter GUID_BIP = unchecked((BuiltInParameter)(-1001360L));
                Parameter p = inst.get_Parameter(GUID_BIP)
                           ?? inst.LookupParameter("Elevação do Nível")
                           ?? inst.LookupParameter("Elevacao do Nivel");
                if (p == null || p.IsReadOnly) return;
                switch (p.StorageType)
                {
                    case StorageType.Double:  p.Set(valorFeet); break;
                    case StorageType.String:  p.Set(valorFeet.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
                }
            }
            catch { }
        }

        public static void SetPotenciaAparente(FamilyInstance inst, int va)
        {
            Parameter p = inst.LookupParameter("Potência Aparente (VA)");
            if (p == null || p.IsReadOnly) return;
            switch (p.StorageType)
            {
                case StorageType.Double:
                    // Double storage holds internal units, so the VA count is converted before
                    // writing; integer and string storage take it as-is.
                    double val = UnitUtils.ConvertToInternalUnits(va, UnitTypeId.VoltAmperes);
                    p.Set(val);
                    break;
                case StorageType.Integer:
                    p.Set(va);
                    break;
                case StorageType.String:
                    p.Set(va.ToString());
                    break;
            }
        }

        public static void SetTomada20A(FamilyInstance inst, bool value)
        {
            if (inst == null) return;
            Parameter p = inst.LookupParameter("Tomada 20A");
            if (p == null || p.IsReadOnly) return;

            // true is written as 1 and false as 0, in whichever storage type the parameter has.
            int iv = value ? 1 : 0;
            switch (p.StorageType)
            {
                case StorageType.Integer: p.Set(iv); break;
                case StorageType.Double:  p.Set((double)iv); break;
                case StorageType.String:  p.Set(iv.ToString()); break;
            }
        }

        public static void SetSwitchId(FamilyInstance inst, string id)
        {
            // A null or empty id writes nothing. Integer storage gets the letter converted to a
            // number, so "b" becomes 2 and "aa" becomes 27.
            if (inst == null || string.IsNullOrEmpty(id)) return;
            try
            {
                Parameter p = inst.get_Parameter(unchecked((BuiltInParameter)(-1140110L)));
                if (p == null || p.IsReadOnly) return;
                switch (p.StorageType)
                {
                    case StorageType.Integer: p.Set(LetraParaNumero(id)); break;
                    case StorageType.String:  p.Set(id); break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns on the flags of the chosen kind and clears the rest. Only integer parameters whose
        /// accent-free name ends in one of the three words are touched. A name matching "simples"
        /// is never checked against the later suffixes.
        /// </summary>
        public static void SetChaveamento(FamilyInstance inst, ChaveamentoKind kind)
        {
            if (inst == null) return;

            var simples    = new List<Parameter>();
            var paralelo   = new List<Parameter>();
            var intermed   = new List<Parameter>();

            foreach (Parameter p in inst.Parameters)
            {
                if (p == null || p.Definition == null) continue;
                if (p.StorageType != StorageType.Integer) continue;
                // Accent removal lets a name such as "Intermediário" match the plain
                // "intermediario" suffix.
                string nome = RemoverAcentos(p.Definition.Name);
                if (nome.EndsWith("simples",     StringComparison.OrdinalIgnoreCase)) simples.Add(p);
                else if (nome.EndsWith("paralelo",   StringComparison.OrdinalIgnoreCase)) paralelo.Add(p);
                else if (nome.EndsWith("intermediario", StringComparison.OrdinalIgnoreCase)) intermed.Add(p);
            }

            EscreveIntegers(simples,  kind == ChaveamentoKind.Simples    ? 1 : 0);
            EscreveIntegers(paralelo, kind == ChaveamentoKind.Paralelo   ? 1 : 0);
            EscreveIntegers(intermed, kind == ChaveamentoKind.Intermediario ? 1 : 0);
        }

        /// <summary>
        /// Read-only parameters and failed writes are skipped, so one bad parameter does not stop
        /// the rest.
        /// </summary>
        private static void EscreveIntegers(List<Parameter> ps, int valor)
        {
            foreach (var p in ps)
            {
                if (p.IsReadOnly) continue;
                try { p.Set(valor); } catch { }
            }
        }

        /// <summary>
        /// Reads a bijective base-26 label: a = 1 … z = 26, aa = 27. At the first non-letter, a
        /// whole string that parses as an integer returns that integer, so "3" gives 3. Otherwise
        /// the character is skipped, so "a1" gives 1.
        /// </summary>
        private static int LetraParaNumero(string letra)
        {
            int n = 0;
            string s = letra.Trim().ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < 'a' || c > 'z')
                {
                    if (int.TryParse(letra, out int direto)) return direto;
                    continue;
                }
                n = n * 26 + (c - 'a' + 1);
            }
            return n;
        }

        private static string RemoverAcentos(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            // FormD splits an accented letter into its base letter plus a combining mark. Dropping
            // the marks and recomposing leaves the plain letter. Null input gives an empty string.
            string normalizedString = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalizedString.Length);
            foreach (char c in normalizedString)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
