/*
 * Loads the add-in's families (<name>.rfa in the Familias folder beside the add-in) into a
 * document. A family already in the document counts as loaded; a transaction is opened only
 * when the caller has none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Electrical
{
    public static class FamilyLoader
    {
        /// <summary>
        /// Subfolder searched by both loaders. EnsureFamilyLoaded goes through GetResourcePath,
        /// which also tries the parent of the assembly folder, while LoadAllFamilies looks only
        /// beside the assembly.
        /// </summary>
        public const string Folder = "Familias";

        /// <summary>
        /// Tally of one LoadAllFamilies run. Messages holds the missing-folder note or one "name:
        /// error" line for each file that threw.
        /// </summary>
        public class LoadResult
        {
            public int Loaded { get; set; }
            public int Failed { get; set; }
            public List<string> Messages { get; } = new List<string>();
        }

        /// <summary>
        /// A blank name gives false. A family already present under that name, compared without
        /// case, gives true without touching the file. Otherwise the result is false when no
        /// &lt;name&gt;.rfa is found, and Load's result when it is.
        /// </summary>
        public static bool EnsureFamilyLoaded(Document doc, string familyName)
        {
            if (string.IsNullOrWhiteSpace(familyName)) return false;
            if (IsLoaded(doc, familyName)) return true;
            string path = FenbeLio.App.GetResourcePath(Folder, familyName + ".rfa");
            return path != null && Load(doc, path);
        }

        public static void EnsureFamiliesLoaded(Document doc, string[] familyNames)
        {
            foreach (var name in familyNames) EnsureFamilyLoaded(doc, name);
        }

        public static LoadResult LoadAllFamilies(Document doc)
        {
            var result = new LoadResult();
            string dir = Path.Combine(Path.GetDirectoryName(typeof(FamilyLoader).Assembly.Location), Folder);
            if (!Directory.Exists(dir))
            {
                result.Messages.Add("Pasta de famílias não encontrada: " + dir);
                return result;
            }
            foreach (var path in Directory.GetFiles(dir, "*.rfa"))
            {
                // The file name without .rfa is taken as the family name, so Tomada.rfa is checked
                // against a family named Tomada.
                string name = Path.GetFileNameWithoutExtension(path);
                try
                {
                    if (IsLoaded(doc, name) || !Load(doc, path)) result.Failed++;
                    else result.Loaded++;
                }
                catch (Exception ex)
                {
                    // A file that throws is counted in neither Loaded nor Failed.
                    result.Messages.Add(name + ": " + ex.Message);
                }
            }
            return result;
        }

        private static bool IsLoaded(Document doc, string familyName) =>
            new FilteredElementCollector(doc).OfClass(typeof(Family)).Any(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));

        private static bool Load(Document doc, string path)
        {
            // A modifiable document already has a transaction open, so the load joins the
            // caller's. Otherwise a transaction is opened and committed here, even when LoadFamily
            // returns false.
            if (doc.IsModifiable) return doc.LoadFamily(path);
            using (var tx = new Transaction(doc, "Carregar Família"))
            {
                tx.Start();
                bool ok = doc.LoadFamily(path);
                tx.Commit();
                return ok;
            }
        }
    }
}
