/*
 * Keeps the wiring log of each floor that the wiring pipeline last documented, as a JSON file per
 * level in the document's wiring folder (the one QuantityStore uses). Ler gives null when the floor
 * has no log or the file can't be read.
 */
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using FenbeLio.Revit.Services;

namespace CircuitExport
{
    public static class DiagnosticsWriter
    {
        private static string GetLogPath(Document doc, ElementId levelId)
            => Path.Combine(QuantityStore.GetCacheDir(doc), "fiacao_" + levelId.Value + ".json");

        public static void Gravar(Document doc, ElementId levelId, FiacaoLogPavimento log)
            => File.WriteAllText(GetLogPath(doc, levelId), JsonSerializer.Serialize(log));

        public static FiacaoLogPavimento Ler(Document doc, ElementId levelId)
        {
            try { return JsonSerializer.Deserialize<FiacaoLogPavimento>(File.ReadAllText(GetLogPath(doc, levelId))); }
            catch { return null; }
        }
    }
}
