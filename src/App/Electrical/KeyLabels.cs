/*
 * Finds the first letter key not yet used as a switch identifier on lighting devices, lighting
 * fixtures and electrical fixtures in the document. Existing identifiers are read from one
 * built-in parameter and normalized so a positive number and its letter form count as the same
 * key. Keys a, b … z, aa, ab … are then tried in order until one is free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Electrical;

public static class KeyLabels
{
    public static string NextAvailableKey(Document doc)
    {
        List<BuiltInCategory> categories = new List<BuiltInCategory>(3)
        {
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_ElectricalFixtures
        };
        // The comparer ignores case, so "A" and "a" count as one key.
        HashSet<string> usedKeys = new HashSet<string>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
        foreach (BuiltInCategory bic in categories)
        {
            foreach (FamilyInstance item in new FilteredElementCollector(doc).OfCategory(bic).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                string text = GetSwitchId(item);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    usedKeys.Add(NormalizeKey(text));
                }
            }
        }
        // Starts at 1 because ToLetters(0) is empty; the loop ends because the used set is finite.
        int i = 1;
        while (true)
        {
            string key = ToLetters(i);
            if (!usedKeys.Contains(key))
            {
                return key;
            }
            i++;
        }
    }

    /// <summary>
    /// Strings are returned as is, with null becoming empty; integers become decimal text; a
    /// missing parameter or any other storage type gives empty, which the caller skips.
    /// </summary>
    private static string GetSwitchId(FamilyInstance instance)
    {
        Parameter parameter = instance.get_Parameter((BuiltInParameter)(-1140110));
        if (parameter == null)
        {
            return "";
        }
        if (parameter.StorageType == StorageType.String)
        {
            return parameter.AsString() ?? "";
        }
        if (parameter.StorageType == StorageType.Integer)
        {
            return parameter.AsInteger().ToString();
        }
        return "";
    }

    /// <summary>
    /// Positive integer text is mapped to letters so "3" and "c" collide; other text is trimmed and
    /// lower-cased, so "0" or "-2" stay as text and never match a generated key.
    /// </summary>
    private static string NormalizeKey(string value)
    {
        value = value.Trim();
        if (int.TryParse(value, out var number) && number > 0)
        {
            return ToLetters(number);
        }
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Bijective base 26: 1→a, 26→z, 27→aa; subtracting 1 before each step keeps 26 as "z" instead
    /// of rolling over. Example 28: 27%26 = 1 gives 'b' and number becomes 1, then 0 gives 'a', so
    /// "ab". Zero or negative input gives "".
    /// </summary>
    private static string ToLetters(int number)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        while (number > 0)
        {
            int remainder = (number - 1) % 26;
            stringBuilder.Insert(0, (char)(97 + remainder));
            number = (number - 1) / 26;
        }
        return stringBuilder.ToString();
    }
}
