/*
 * Collects electrical-equipment instances from a model, sorted by instance name, and splits them
 * into two groups by family name. An instance whose family name, once accents are removed and
 * letters lowercased, contains any keyword goes to the excluded group, and every other instance
 * goes to the included group. Each collection method queries the document again rather than
 * reusing an earlier result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace CircuitExport;

/// <summary>
/// Serviço centralizado para coletar e filtrar dispositivos de medidor.
/// </summary>
public static class FamilyInstanceQuery
{
    /// <summary>
    /// Keywords are written lowercase and unaccented because they are compared ordinally with the
    /// normalized family name.
    /// </summary>
    private static readonly string[] MeterKeywords = ["medicao", "medidor", "ramal de entrada", "poste"];

    /// <summary>
    /// Coleta todos os FamilyInstances de equipamento elétrico (OST_ElectricalEquipment) no documento,
    /// ordenados por nome em ordem alfabética.
    /// </summary>
    public static IList<FamilyInstance> CollectFamilyInstances(
        Document document)
    {
        // Element types are filtered out, so only placed instances are sorted and returned.
        return new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
            .WhereElementIsNotElementType()
            .OfType<FamilyInstance>().OrderBy(instance => instance.Name!).ToList();
    }
    
    /// <summary>
    /// Filtra dispositivos que NÃO são medidores.
    /// </summary>
    public static IList<FamilyInstance> CollectIncluded(
        Document document)
    {
        // This filter and CollectExcluded's are exact complements, so every collected instance
        // lands in exactly one of the two lists.
        return CollectFamilyInstances(document).Where(instance => !IsExcludedFamily(instance)).ToList();
    }

    /// <summary>
    /// Filtra apenas os dispositivos que são medidores
    /// (nome contém medição, medidor, ramal de entrada ou poste).
    /// </summary>
    public static IList<FamilyInstance> CollectExcluded(
        Document document)
    {
        return CollectFamilyInstances(document).Where(IsExcludedFamily).ToList();
    }
    
    /// <summary>
    /// Verifica se um dispositivo é medidor pelo nome da Family.
    /// Obtém o nome da família via Symbol.Family.Name e normaliza antes da comparação.
    /// </summary>
    public static bool IsExcludedFamily(
        FamilyInstance? instance)
    {
        string? familyName = instance?.Symbol?.Family?.Name;
        
        // A missing instance, symbol or family, or a blank name, counts as not excluded.
        if (string.IsNullOrWhiteSpace(familyName))
        {
            return false;
        }
        
        // For example, "Medição" becomes "medicao" and matches the first keyword.
        string normalized = RemoveDiacritics(familyName).ToLowerInvariant();
        
        foreach (string keyword in MeterKeywords)
        {
            // This is a substring test, so a keyword found anywhere inside a longer family name
            // also matches.
            if (normalized.IndexOf(keyword, StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Normaliza string removendo diacríticos (acentos) e aplicando FormC.
    /// </summary>
    private static string RemoveDiacritics(
        string value)
    {
        // FormD splits each accented letter into its base letter and a combining mark, and the
        // loop drops those marks.
        var decomposed = value.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder(decomposed.Length);
        
        foreach (char character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }
        
        // Recomposing to FormC restores the standard form of what remains.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
