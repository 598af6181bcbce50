/*
 * Reads an embedded semicolon-separated table once, on first use, and turns it into two in-memory
 * maps. The first maps method, insulation type and capacity to conductor text; the second maps
 * insulation type to a loaded-conductor count. EnsureLoaded fills both under a double-checked
 * lock, and both public lookups call it first. They normalize the insulation type the same way the
 * loader did, trimmed and upper-cased, and return null or 0 when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenbeLio.Core;

namespace App.Electrical
{
    /// <summary>
    /// Busca condutores na tabela NBR 5410 embutida como recurso (CSV).
    /// </summary>
    public static class CableTableCatalog
    {
        /// <summary>
        /// Must match the manifest resource name in the assembly exactly, or the stream comes back
        /// null.
        /// </summary>
        private const string ResourceName =
            "FenbeLio.Resources.tabela_cabos_nbr5410.csv";

        // Chave: "metodo|tipoIsolacao|capacidadeA" em décimos (×10) → "condutor"
        private static Dictionary<string, string>? _lookup;
        // Chave: tipoIsolacao → numero de condutores carregados
        private static Dictionary<string, int>? _nCond;
        /// <summary>
        /// Serializes the one-time load between threads.
        /// </summary>
        private static readonly object _lock = new();

        // ── CSV ──────────────────────────────────────────────────────────────

        private static void EnsureLoaded()
        {
            // Once loaded, calls return here without taking the lock; the second check inside the
            // lock keeps two threads from both loading.
            if (_lookup != null) return;
            lock (_lock)
            {
                if (_lookup != null) return;

                var dict  = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var nmap  = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(ResourceName);
                // Without the resource, both maps are published empty and every later lookup
                // misses, because the load is never retried.
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    string? line;
                    bool first = true;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Skips the header row.
                        if (first) { first = false; continue; }
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        var parts = line.Split(';');
                        // Only columns 1 (method), 2 (conductor count), 3 (insulation type), 4
                        // (capacity) and 8 (conductor) are read; rows with fewer than nine fields
                        // are dropped.
                        if (parts.Length < 9) continue;

                        string metodoStr = parts[1].Trim();
                        // Skip Ilum rows
                        if (metodoStr.IndexOf("Ilum", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // The method text must name an enum member; Enum.TryParse is
                        // case-sensitive in this overload.
                        if (!Enum.TryParse<MetodoInstalacaoNBR>(metodoStr, out var metodo)) continue;
                        string condCount = parts[2].Trim();
                        string tipo      = parts[3].Trim().ToUpperInvariant();
                        // Blank or unparsable capacities become 0, and such rows are dropped
                        // below.
                        double cap       = ParseDouble(parts[4]);
                        string condutor  = parts[8].Trim();

                        if (cap > 0 && !string.IsNullOrWhiteSpace(tipo))
                        {
                            // A repeated method, type and capacity overwrites the earlier
                            // conductor, so the last row wins here, while the count map keeps the
                            // first row.
                            dict[Key(metodo, tipo, cap)] = condutor;
                            // condCount começando com "3" → n=3; demais → n=2 (primeira ocorrência prevalece)
                            int nValue = condCount.StartsWith("3") ? 3 : 2;
                            if (!nmap.ContainsKey(tipo)) nmap[tipo] = nValue;
                        }
                    }
                }

                // _lookup is assigned last because its non-null value is what EnsureLoaded treats
                // as "already loaded".
                _nCond  = nmap;
                _lookup = dict;
            }
        }

        // ── Busca pública ────────────────────────────────────────────────────

        /// <summary>
        /// Retorna o condutor compatível com o método, tipo de isolação
        /// e capacidade informada. Null = sem correspondência.
        /// </summary>
        public static string? GetConduitSize(MetodoInstalacaoNBR metodo, string tipoIsolacao, double capacidadeCabo)
        {
            EnsureLoaded();
            // Blank types and non-positive capacities return null without a lookup.
            if (string.IsNullOrWhiteSpace(tipoIsolacao) || capacidadeCabo <= 0) return null;

            // The capacity must equal a table value to the nearest tenth of an ampere: 24 and
            // 24.04 both become key 240, while 24.06 becomes 241 and misses.
            return _lookup!.TryGetValue(Key(metodo, tipoIsolacao.Trim().ToUpperInvariant(), capacidadeCabo),
                                        out var v) ? v : null;
        }

        /// <summary>
        /// Retorna o número de condutores carregados na tabela para o tipo de isolação.
        /// Retorna 0 se tipo não encontrado.
        /// </summary>
        public static int GetConductorCount(string? tipoIsolacao)
        {
            EnsureLoaded();
            // Null or blank types return 0.
            if (string.IsNullOrWhiteSpace(tipoIsolacao)) return 0;
            return _nCond!.TryGetValue(tipoIsolacao.Trim().ToUpperInvariant(), out var n)
                ? n : 0;
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private static string Key(MetodoInstalacaoNBR m, string tipo, double cap)
            => $"{m}|{tipo}|{Math.Round(cap * 10)}";

        /// <summary>
        /// Blank or unparsable text returns 0.
        /// </summary>
        private static double ParseDouble(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // Commas become dots, so both "2,5" and "2.5" parse under the invariant culture.
            s = s.Trim().Replace(',', '.');
            return double.TryParse(s, System.Globalization.NumberStyles.Any,
                                   System.Globalization.CultureInfo.InvariantCulture,
                                   out double v) ? v : 0;
        }
    }
}
