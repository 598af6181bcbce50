using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using CircuitExport;

namespace App.Electrical
{
    public static class ParameterWriter
    {
        public static void SetElevationPoint(FamilyInstance instance, double value)
        {
            Parameter parameter = instance.LookupParameter("Elevação do Ponto") ?? instance.LookupParameter("Elevacao do Ponto");
            if (parameter == null || parameter.IsReadOnly) return;

            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    parameter.Set(value);
                    break;
                case StorageType.String:
                    parameter.Set(value.ToString(CultureInfo.InvariantCulture));
                    break;
            }
        }

        public static void SetLevelElevation(FamilyInstance instance, double value = 0)
        {
            if (instance == null) return;

            Parameter parameter =
                instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM) ??
                instance.LookupParameter("Elevação do Nível") ??
                instance.LookupParameter("Elevacao do Nivel");

            if (parameter == null || parameter.IsReadOnly) return;

            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    parameter.Set(value);
                    break;
                case StorageType.String:
                    parameter.Set(value.ToString(CultureInfo.InvariantCulture));
                    break;
            }
        }

        public static void SetCountParameters(FamilyInstance instance, int value)
        {
            if (instance == null) return;

            SetCountParameter(instance, "", value);
            SetCountParameter(instance, "", value);
        }

        private static void SetCountParameter(FamilyInstance familyInstance, string name, int value)
        {
            Parameter parameter = familyInstance.LookupParameter(name);
            if (parameter == null || parameter.IsReadOnly) return;

            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    double intEmVA = UnitUtils.ConvertToInternalUnits(value, UnitTypeId.VoltAmperes);
                    parameter.Set(intEmVA);
                    break;
                case StorageType.Integer:
                    parameter.Set(value);
                    break;
                case StorageType.String:
                    parameter.Set(value.ToString());
                    break;
            }
        }

        public static void SetFlagParameters(FamilyInstance instance, bool value)
        {
            if (instance == null) return;

            SetFlagParameter(instance, "", value);
            SetFlagParameter(instance, "", value);
        }

        private static void SetFlagParameter(FamilyInstance familyInstance, string name, bool value)
        {
            Parameter parameter = familyInstance.LookupParameter(name);
            if (parameter == null || parameter.IsReadOnly) return;

            int valor = value ? 1 : 0;

            switch (parameter.StorageType)
            {
                case StorageType.Integer:
                    parameter.Set(valor);
                    break;
                case StorageType.Double:
                    parameter.Set((double)valor);
                    break;
                case StorageType.String:
                    parameter.Set(valor.ToString());
                    break;
            }
        }

        public static void SetCircuitNumber(FamilyInstance instance, string circuitNumber)
        {
            if (instance == null) return;
            if (string.IsNullOrEmpty(circuitNumber)) return;

            Parameter primario = instance.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER);
            if (primario == null || primario.IsReadOnly) return;

            switch (primario.StorageType)
            {
                case StorageType.Integer:
                    primario.Set(ParseCircuitNumber(circuitNumber));
                    break;
                case StorageType.String:
                    primario.Set(circuitNumber);
                    break;
            }
        }

        public static void ApplyWiringType(FamilyInstance instance, ElementState state)
        {
            if (instance == null) return;

            var simples = new List<Parameter>();
            var paralelos = new List<Parameter>();
            var intermediarios = new List<Parameter>();

            foreach (Parameter parameter in instance.Parameters)
            {
                if (parameter?.Definition == null || parameter.StorageType != StorageType.Integer) continue;

                string nome = RemoverDiacriticosAcoplados(parameter.Definition.Name);
                if (nome.EndsWith("simples", StringComparison.OrdinalIgnoreCase))
                    simples.Add(parameter);
                else if (nome.EndsWith("paralelo", StringComparison.OrdinalIgnoreCase))
                    paralelos.Add(parameter);
                else if (nome.EndsWith("intermediario", StringComparison.OrdinalIgnoreCase))
                    intermediarios.Add(parameter);
            }

            SetAll(simples, state == ElementState.Primary ? 1 : 0);
            SetAll(paralelos, state == ElementState.Alternate ? 1 : 0);
            SetAll(intermediarios, state == ElementState.Secondary ? 1 : 0);
        }

        public static void ReplaceSymbol(Document document, FamilyInstance instance, ElementState state)
        {
            if (instance == null) return;

            if (SwitchClassifier.HasWayParameter(instance))
            {
                ApplyWiringType(instance, state);
                return;
            }

            Family sourceFamily = instance.Symbol?.Family;
            FamilySymbol targetSymbol = SwitchClassifier.FindMatchingSymbol(document, sourceFamily, state, false);
            if (targetSymbol == null) return;

            try
            {
                if (!targetSymbol.IsActive)
                {
                    targetSymbol.Activate();
                    document.Regenerate();
                }

                if (instance.Symbol.Id != targetSymbol.Id)
                    instance.Symbol = targetSymbol;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
        }

        private static void SetAll(List<Parameter> parameters, int value)
        {
            foreach (Parameter parameter in parameters)
            {
                if (parameter.IsReadOnly) continue;

                try
                {
                    parameter.Set(value);
                }
                catch
                {
                }
            }
        }

        private static int ParseCircuitNumber(string text)
        {
            int valor = 0;
            string normalizado = text.Trim().ToLowerInvariant();

            foreach (char c in normalizado)
            {
                if (c >= 'a' && c <= 'z')
                {
                    valor = valor * 26 + (c - 'a' + 1);
                    continue;
                }

                if (int.TryParse(string.Concat(normalizado.SkipWhile(d => !char.IsDigit(d)).TakeWhile(char.IsDigit)), out int numero))
                    return numero;
            }

            return valor;
        }

        private static string RemoverDiacriticosAcoplados(string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return texto ?? string.Empty;

            string forma = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(forma.Length);

            foreach (char c in forma)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;

                sb.Append(c);
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
