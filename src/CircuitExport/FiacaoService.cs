/*
 * Saves, loads, checks and deletes per-document wiring quantity results as JSON files, one per
 * tree key, in a folder under the user's application data named by an MD5 hash of the document
 * path, or of the title when unsaved. Each record holds the key, a save timestamp and counts
 * nested under two string keys. Write and delete failures are swallowed, and most read failures
 * give null or false.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CircuitExport
{
    [DataContract]
    public class QuantityRecord
    {
        [DataMember]
        public string Key { get; set; }
        [DataMember]
        public string SavedAt { get; set; }
        [DataMember]
        public Dictionary<string, Dictionary<string, int>> Quantities { get; set; } = new Dictionary<string, Dictionary<string, int>>();
    }

    public static class QuantityStore
    {
        private const string CachePrefix = "quantitativo_";

        internal static string GetCacheDir(Document doc)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Unsaved documents have no path, so the title is hashed instead; unsaved documents
            // sharing a title share one folder.
            var path = !string.IsNullOrEmpty(doc.PathName) ? doc.PathName : doc.Title;
            string hash;
            using (var md5 = MD5.Create())
            {
                var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(path ?? "untitled"));
                var sb = new StringBuilder();
                foreach (var b in bytes)
                    sb.Append(b.ToString("x2"));
                hash = sb.ToString();
            }
            var cacheDir = Path.Combine(appData, "BrasaVo", "Fiacao", hash);
            // Runs on every lookup, so even loading or checking creates the folder.
            Directory.CreateDirectory(cacheDir);
            return cacheDir;
        }

        private static string GetCachePath(Document doc, string treeKey)
        {
            var dir = GetCacheDir(doc);
            // The key goes into the file name as is, e.g. key "A" gives quantitativo_A.json.
            return Path.Combine(dir, CachePrefix + treeKey + ".json");
        }

        private static DataContractJsonSerializer GetSerializer()
        {
            // Simple dictionary format writes dictionaries as plain JSON objects such as
            // {"L1":{"x":3}} instead of key/value arrays.
            return new DataContractJsonSerializer(typeof(QuantityRecord), new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            });
        }

        public static void SaveQuantities(Document doc, string treeKey, Dictionary<string, Dictionary<string, int>> results)
        {
            // Empty or null keys are ignored and no file is written.
            if (string.IsNullOrEmpty(treeKey))
                return;

            try
            {
                // SavedAt is round-trip ISO 8601 in local time; a null result set is stored as
                // empty.
                var data = new QuantityRecord
                {
                    Key = treeKey,
                    SavedAt = DateTime.Now.ToString("o"),
                    Quantities = results ?? new Dictionary<string, Dictionary<string, int>>()
                };

                var serializer = GetSerializer();
                // File.Create overwrites any earlier record for the same key.
                using (var stream = File.Create(GetCachePath(doc, treeKey)))
                {
                    serializer.WriteObject(stream, data);
                }
            }
            catch { }
        }

        public static QuantityRecord LoadQuantities(Document doc, string treeKey)
        {
            if (string.IsNullOrEmpty(treeKey))
                return null;

            // Path building sits outside the try, so its errors reach the caller; only read and
            // parse failures turn into null.
            var filePath = GetCachePath(doc, treeKey);
            if (!File.Exists(filePath))
                return null;

            try
            {
                var serializer = GetSerializer();
                using (var stream = File.OpenRead(filePath))
                {
                    return (QuantityRecord)serializer.ReadObject(stream);
                }
            }
            catch
            {
                return null;
            }
        }

        public static void DeleteQuantities(Document doc)
        {
            try
            {
                var dir = GetCacheDir(doc);
                // The list is materialized before deleting so the directory is not changed while
                // it is enumerated.
                foreach (var file in Directory.EnumerateFiles(dir, CachePrefix + "*.json").ToList())
                {
                    File.Delete(file);
                }
            }
            catch { }
        }

        public static bool HasQuantities(Document doc)
        {
            try
            {
                var dir = GetCacheDir(doc);
                return Directory.EnumerateFiles(dir, CachePrefix + "*.json").Any();
            }
            catch { return false; }
        }
    }
}
