/*
 * Classifies Revit family instances as switches, sensors, push buttons or buzzers, and derives a
 * SwitchSpec that lists a switch's key functions. GetSwitchSpec resolves functions in priority
 * order: an active integer way parameter, then the instance's type name through ParseName, then
 * the parent component's type name when its own name yields nothing. All text matching runs on
 * names with diacritics removed and case folded, using substring tests, so a word matches anywhere
 * in a longer name. FindMatchingSymbol reuses ParseName over a family's types to pick the type
 * whose single function matches an ElementState.
 */
using App.Electrical;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CircuitExport
{
    public sealed class SwitchSpec
    {
        private readonly IReadOnlyList<RouteKind> ways;

        private readonly bool isBipolar;

        private readonly bool isPushButton;

        /// <summary>
        /// True for specs built by ParseName or the parent fallback; false for the null, non-switch
        /// and parameter results of GetSwitchSpec.
        /// </summary>
        private readonly bool isParsed;

        private readonly bool isDefault;

        public IReadOnlyList<RouteKind> Ways() => this.ways;

        public bool IsBipolar() => this.isBipolar;

        public bool IsPushButton() => this.isPushButton;

        public bool IsParsed() => this.isParsed;

        /// <summary>
        /// Indica que nenhuma função foi reconhecida no nome e foi assumida a função padrão.
        /// </summary>
        public bool IsDefault() => this.isDefault;

        public SwitchSpec(IReadOnlyList<RouteKind> ways,
            bool isBipolar,
            bool isPushButton,
            bool isParsed,
            bool isDefault = false)
        {
            // A null or empty list becomes a one-element array holding default(RouteKind), so Ways
            // is never empty and PrimaryWay can always read index 0.
            this.ways = ways?.Count > 0 ? ways : new RouteKind[1];
            this.isBipolar = isBipolar;
            this.isPushButton = isPushButton;
            this.isParsed = isParsed;
            this.isDefault = isDefault;
        }

        /// <summary>
        /// Retorna apenas a primeira função.
        /// Interruptores com mais de uma tecla usam <see cref="Ways()"/>.
        /// </summary>
        public RouteKind PrimaryWay() => this.Ways()[0];
    }

    public static class SwitchClassifier
    {
        /// <summary>
        /// Retorna a primeira função de interruptor do componente.
        /// </summary>
        public static RouteKind GetWayOfSwitch(FamilyInstance instance) => GetSwitchSpec(instance).PrimaryWay();

        /// <summary>
        /// Resolve a composição do interruptor: primeiro pelos parâmetros inteiros de função ativos;
        /// depois pelo nome do tipo (simples, paralelo, intermediário, pulsador, bipolar, número de teclas).
        /// Se o nome não indicar nenhuma função, tenta o nome do tipo do componente pai.
        /// </summary>
        public static SwitchSpec GetSwitchSpec(FamilyInstance instance)
        {
            // A null instance gets a spec whose single way is default(RouteKind), with every flag
            // false.
            if (instance == null)
            {
                return new SwitchSpec(null,
                    false,
                    false,
                    false);
            }

            // Parameters take precedence over any name. A hit yields one way with bipolar and
            // push-button false, since parameters carry neither; ReadWayFromParameters returns
            // RouteKind.Primary when nothing matched.
            RouteKind fromParameters = ReadWayFromParameters(instance);
            if (fromParameters != default(RouteKind))
            {
                return new SwitchSpec(new[] { fromParameters },
                    false,
                    false,
                    false);
            }

            // Non-switches get the same spec as a null instance.
            if (!IsSwitch(instance))
            {
                return new SwitchSpec(null,
                    false,
                    false,
                    false);
            }

            // Example: a type named "Interruptor 2 teclas simples" parses to two Alternate ways
            // and is returned directly.
            SwitchSpec own = ParseName(instance.Name ?? "");
            if (!own.IsDefault())
            {
                return own;
            }

            // The parent is consulted only when the own name gave nothing, and its result is used
            // only if all its ways agree, collapsed to one way. A parent "Paralelo + Paralelo"
            // gives one Secondary way; a parent "Simples + Paralelo" is ignored, and the own
            // default spec is returned.
            FamilyInstance parent = instance.SuperComponent as FamilyInstance;
            if (parent != null && IsSwitch(parent))
            {
                SwitchSpec parentSpec = ParseName(parent.Name ?? "");
                if (!parentSpec.IsDefault() && AllSame(parentSpec.Ways()))
                {
                    return new SwitchSpec(
                        new[] { parentSpec.Ways()[0] },
                        parentSpec.IsBipolar(),
                        parentSpec.IsPushButton(),
                        true);
                }
            }

            return own;
        }

        private static bool AllSame(IReadOnlyList<RouteKind> ways)
        {
            // A null or empty list counts as not uniform.
            if (ways == null || ways.Count == 0)
            {
                return false;
            }

            for (int i = 1; i < ways.Count; i++)
            {
                if (ways[i] != ways[0])
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsSwitch(FamilyInstance instance)
        {
            if (instance == null)
            {
                return false;
            }

            // Order matters. A family name holding both INTERRUPTOR and TOMADA counts as a switch
            // because the switch word is tested first. Only family names are tested, not type
            // names, and for the parent only the switch word is checked.
            if (HasActiveWayParameter(instance))
            {
                return true;
            }

            // Família com INTERRUPTOR no nome é interruptor; com TOMADA, não é.
            string familyName = instance.Symbol?.Family?.Name ?? "";
            if (ContainsSwitchWord(familyName))
            {
                return true;
            }

            if (ContainsOutletWord(familyName))
            {
                return false;
            }

            // Caso contrário, verifica a família do componente pai.
            FamilyInstance parent = instance.SuperComponent as FamilyInstance;
            if (parent != null)
            {
                string supTipo = parent.Symbol?.Family?.Name ?? "";
                if (ContainsSwitchWord(supTipo))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sensor de presença ou relé fotoelétrico, pelo nome da família do componente ou do pai.
        /// </summary>
        public static bool IsSensor(FamilyInstance instance)
        {
            if (instance == null)
            {
                return false;
            }

            // Family names of the instance and of its parent are tested; type names are not.
            string familyName = instance.Symbol?.Family?.Name ?? "";
            if (IsSensorName(familyName))
            {
                return true;
            }

            FamilyInstance parent = instance.SuperComponent as FamilyInstance;
            if (parent != null)
            {
                string supTipo = parent.Symbol?.Family?.Name ?? "";
                if (IsSensorName(supTipo))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Dispositivos de comando por pulso (pulsador, pulso): casa pelo nome da família/tipo
        /// do componente ou do pai, ou pela leitura do nome do tipo.
        /// </summary>
        public static bool IsButton(FamilyInstance instance)
        {
            if (instance == null)
            {
                return false;
            }

            // Tokens are matched against the family and type names of the instance and its parent.
            // Otherwise the spec's push-button flag decides, which comes only from a parsed type
            // name and is always false for instances that IsSwitch rejects.
            if (MatchesTokens(instance, PushButtonTokens)) return true;

            return GetSwitchSpec(instance).IsPushButton();
        }

        /// <summary>
        /// O componente é cigarra/campainha (sinalização)? Casa por nome da família/tipo
        /// do componente ou do pai.
        /// </summary>
        public static bool IsBuzzer(FamilyInstance instance)
        {
            if (instance == null)
            {
                return false;
            }
            return MatchesTokens(instance, BuzzerTokens);
        }

        /// <summary>
        /// Procura, dentro da Família, o Tipo (FamilySymbol) cuja composição coincide com a esperada.
        /// </summary>
        public static FamilySymbol FindMatchingSymbol(Document doc, Family family, ElementState state, bool bipolar = false)
        {
            if (doc == null || family == null)
            {
                return null;
            }
            // For example, ElementState.Alternate expects RouteKind.Secondary.
            RouteKind esperada = ToRouteKind(state);
            FamilySymbol encontrado = null;
            foreach (ElementId id in family.GetFamilySymbolIds())
            {
                FamilySymbol sym = doc.GetElement(id) as FamilySymbol;
                if (sym == null)
                {
                    continue;
                }
                // Only types whose name parses to exactly one way are candidates. A name with no
                // recognised function parses to one Alternate way, so it can be picked when
                // Alternate is expected.
                SwitchSpec comp = ParseName(sym.Name ?? "");
                if (comp.Ways().Count != 1 || comp.PrimaryWay() != esperada)
                {
                    continue;
                }
                // The family's type order decides which fallback is kept, and the search stops at
                // the first exact bipolar match.
                if (comp.IsBipolar() == bipolar)
                {
                    // Mesma função e mesma condição bipolar.
                    return sym;
                }
                if (encontrado == null)
                {
                    // Mesma função com condição bipolar diferente: guarda como alternativa.
                    encontrado = sym;
                }
            }
            return encontrado;
        }

        private static RouteKind ReadWayFromParameters(FamilyInstance instance)
        {
            // The first integer parameter set to 1 with a recognised name suffix decides, in the
            // order the API enumerates parameters. Example: "Função Intermediário" set to 1
            // becomes "Funcao Intermediario", ends with "intermediario" and gives Tertiary.
            foreach (Parameter par in instance.Parameters)
            {
                if (par?.Definition == null)
                {
                    continue;
                }

                if (par.StorageType != StorageType.Integer || par.AsInteger() != 1)
                {
                    continue;
                }

                string nome = RemoveDiacritics(par.Definition.Name);
                if (nome.EndsWith("simples", StringComparison.OrdinalIgnoreCase))
                {
                    return RouteKind.Alternate;
                }
                if (nome.EndsWith("paralelo", StringComparison.OrdinalIgnoreCase))
                {
                    return RouteKind.Secondary;
                }
                if (nome.EndsWith("intermediario", StringComparison.OrdinalIgnoreCase))
                {
                    return RouteKind.Tertiary;
                }
            }

            return RouteKind.Primary;
        }

        public static bool HasWayParameter(FamilyInstance instance)
        {
            if (instance == null)
            {
                return false;
            }

            foreach (Parameter par in instance.Parameters)
            {
                if (par?.Definition == null)
                {
                    continue;
                }

                string nome = RemoveDiacritics(par.Definition.Name);
                // Unlike HasActiveWayParameter, the value is ignored, so a way parameter set to 0
                // still counts.
                if (par.StorageType == StorageType.Integer &&
                    (nome.EndsWith("simples", StringComparison.OrdinalIgnoreCase) ||
                     nome.EndsWith("paralelo", StringComparison.OrdinalIgnoreCase) ||
                     nome.EndsWith("intermediario", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasActiveWayParameter(FamilyInstance instance)
        {
            foreach (Parameter par in instance.Parameters)
            {
                if (par?.Definition == null)
                {
                    continue;
                }

                // Only a value of exactly 1 is active; 0, 2 or negative values are skipped.
                if (par.StorageType != StorageType.Integer ||
                    par.AsInteger() != 1)
                {
                    continue;
                }

                string n = RemoveDiacritics(par.Definition.Name);
                if (n.EndsWith("simples", StringComparison.OrdinalIgnoreCase) ||
                    n.EndsWith("paralelo", StringComparison.OrdinalIgnoreCase) ||
                    n.EndsWith("intermediario", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsSwitchWord(string text)
        {
            // Matches anywhere in the text, e.g. "Interruptor Simples" or "Caixa com Interruptor".
            return RemoveDiacritics(text).ToUpperInvariant().Contains("INTERRUPTOR");
        }

        private static bool ContainsOutletWord(string text)
        {
            return RemoveDiacritics(text).ToUpperInvariant().Contains("TOMADA");
        }

        /// <summary>
        /// O componente/pai tem família cujo Nome ou Tipo contém TODOS os tokens de uma das sequências.
        /// </summary>
        private static bool MatchesTokens(FamilyInstance instance, string[][] sequences)
        {
            // Family and type names are joined with a space, so tokens of one sequence may come
            // from either name; a null family name concatenates as empty, leaving only the type
            // name.
            if (ContainsAllTokens(instance.Symbol?.Family?.Name + " " + instance.Name, sequences)) return true;
            FamilyInstance parent = instance.SuperComponent as FamilyInstance;
            if (parent != null)
            {
                if (ContainsAllTokens(parent.Symbol?.Family?.Name + " " + parent.Name, sequences)) return true;
            }
            return false;
        }

        private static bool ContainsAllTokens(string text, string[][] sequences)
        {
            // Every token of one sequence must be present, and the sequences are alternatives.
            // "Sensor de Presença Teto" becomes "SENSOR DE PRESENCA TETO", which holds both SENSOR
            // and PRESENCA.
            if (string.IsNullOrWhiteSpace(text)) return false;
            string n = RemoveDiacritics(text).ToUpperInvariant();
            foreach (string[] seq in sequences)
            {
                bool ok = true;
                foreach (string tok in seq)
                {
                    if (!n.Contains(tok)) { ok = false; break; }
                }
                if (ok) return true;
            }
            return false;
        }

        private static bool IsSensorName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string n = RemoveDiacritics(text).ToUpperInvariant();
            foreach (string[] seq in SensorTokens)
            {
                bool tudo = true;
                foreach (string tok in seq)
                {
                    if (!n.Contains(tok))
                    {
                        tudo = false;
                        break;
                    }
                }

                if (tudo)
                {
                    return true;
                }
            }

            return false;
        }

        private static SwitchSpec ParseName(string name)
        {
            // "1. Paralelo + Simples" becomes "paralelo + simples": the pattern removes the "1",
            // the dot and the space that follows.
            string at = RemoveDiacritics(name).ToLowerInvariant();
            at = LeadingNumberPattern.Replace(at, "");

            // These flags apply to the whole name, not to individual blocks.
            bool bipolar = at.Contains("bipolar");
            bool pushButton = at.Contains("pulsador") || at.Contains("pulso");

            List<RouteKind> entradas = new();
            // Each '+'-separated block is one key function, tested in the order below, so a block
            // with both "paralelo" and "intermediario" is Tertiary. Blocks with no known word are
            // skipped.
            foreach (string bloco in at.Split('+'))
            {
                RouteKind? funcao = null;
                if (bloco.Contains("intermediario") || bloco.Contains("4way"))
                {
                    funcao = RouteKind.Tertiary;
                }
                else if (bloco.Contains("paralelo") || bloco.Contains("3way"))
                {
                    funcao = RouteKind.Secondary;
                }
                else if (bloco.Contains("pulso") || bloco.Contains("pulsador"))
                {
                    funcao = RouteKind.Alternate;
                }
                else if (bloco.Contains("simples"))
                {
                    funcao = RouteKind.Alternate;
                }

                if (funcao == null)
                {
                    continue;
                }

                int quantidade = 1;
                // A count above 1 repeats the block's function, so "simples 3 teclas" adds three
                // Alternate entries; a missing count, or a count of 0 or 1, adds one.
                Match m = KeyCountPattern.Match(bloco);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int n) && n > 1)
                {
                    quantidade = n;
                }

                for (int i = 0; i < quantidade; i++)
                {
                    entradas.Add(funcao.Value);
                }
            }

            // No recognised block gives one Alternate way with isDefault true, which GetSwitchSpec
            // uses as its cue to try the parent.
            bool padrao = entradas.Count == 0;
            if (padrao)
            {
                entradas.Add(RouteKind.Alternate);
            }
            return new SwitchSpec(entradas, bipolar, pushButton, true, padrao);
        }

        private static RouteKind ToRouteKind(ElementState state)
        {
            switch (state)
            {
                case ElementState.Alternate:
                    return RouteKind.Secondary;
                case ElementState.Secondary:
                    return RouteKind.Tertiary;
                default:
                    return RouteKind.Alternate;
            }
        }

        /// <summary>
        /// FormD splits accented letters into a base letter plus combining marks, which are dropped
        /// before recomposing: "Intermediário" becomes "Intermediario" and "Presença" becomes
        /// "Presenca". Null returns an empty string.
        /// </summary>
        public static string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            string normalizado = text.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new(normalizado.Length);
            foreach (char c in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Matches at the start: optional spaces, digits not followed by "tecla", then an optional
        /// '.', '-' or ')' and trailing spaces, as in "12) " or "3 - ".
        /// </summary>
        private static readonly Regex LeadingNumberPattern = new(
            @"^\s*\d+(?![\d\s]*tecla)\s*[\.\-\)]?\s*",
            RegexOptions.Compiled);

        /// <summary>
        /// Captures the digits before "tecla" or "teclas", with spaces allowed between them, as in
        /// "2 teclas" or "3tecla"; only the first occurrence in a block is read.
        /// </summary>
        private static readonly Regex KeyCountPattern = new(
            @"(\d+)\s*teclas?",
            RegexOptions.Compiled);

        /// <summary>
        /// Each inner array is an AND group and the groups are alternatives; tokens are upper case
        /// without diacritics to match the normalised text.
        /// </summary>
        private static readonly string[][] SensorTokens = {
            new[] { "SENSOR", "PRESENCA" },
            new[] { "RELE", "FOTO" }
        };

        private static readonly string[][] PushButtonTokens = {
            new[] { "PULSADOR" }, new[] { "PULSO" }
        };

        private static readonly string[][] BuzzerTokens = {
            new[] { "CIGARRA" }, new[] { "CAMPAINHA" }
        };
    }
}
