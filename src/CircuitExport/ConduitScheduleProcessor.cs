/*
 * For each distribution board, this code finds conduit schedules that qualify as bases and
 * duplicates each one as "<base> - <board>", or reuses a copy that already has that name. It
 * filters the copy on the "Tipo de Condutor" parameter and then shows or hides columns according
 * to the board's totals. Totals arrive as a set of names plus a name-to-count dictionary. A column
 * is a total column when its parameter name is in the set, or when it is a calculated column whose
 * name matches a total by gauge together with a phase code or group. A separate path creates a " -
 * Geral" copy and can remove its conductor-type column. None of these methods opens a Revit
 * transaction, so the caller must have one open before calling the ones that modify the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using App.Electrical;

namespace CircuitExport
{
    /// <summary>
    /// Tabelas derivadas do quadro: cópias das tabelas-base de eletrodutos filtradas pelo
    /// "Tipo de Condutor" do QD, e a cópia " - Geral". As que já existem no projeto são
    /// reaproveitadas; as tabelas base nunca são alteradas. Colunas que reportam um valor
    /// totalizado ficam visíveis só quando há total; havendo colunas calculadas, as colunas
    /// de parâmetro cru e as auxiliares são ocultadas.
    /// </summary>
    internal static class ConduitScheduleProcessor
    {
        /// <summary>
        /// Suffix of the general copy; IsConduitScheduleCandidate and CreateGeneralSchedule repeat
        /// the literal instead of using this constant.
        /// </summary>
        internal const string GeneralSuffix = " - Geral";

        /// <summary>
        /// Ajusta as colunas da tabela aos totais do quadro. Colunas de parâmetro com valor
        /// totalizado e colunas calculadas equivalentes ficam ocultas quando o total é zero ou
        /// ausente; havendo colunas calculadas, as de parâmetro cru e as auxiliares
        /// (Tipo de Condutor, Comprimento) ficam sempre ocultas. Retorna true se alguma coluna
        /// foi ajustada; anyVisible indica se alguma delas ficou visível.
        /// </summary>
        internal static bool ProcessSchedule(Document doc, ViewSchedule schedule,
            Dictionary<string, int> totals, HashSet<string> fieldNames, StringBuilder log, ref int hiddenCount, out bool anyVisible)
        {
            anyVisible = false;
            // An unreadable definition means nothing was adjusted, so the method returns false and
            // anyVisible stays false.
            ScheduleDefinition definition; try { definition = schedule.Definition; } catch { return false; }
            if (definition == null) return false;

            // Columns are first classified and only changed afterwards, because hiding a raw
            // parameter column depends on hasCalculated, which is known only once every field has
            // been seen.
            var totalColumns = new List<(ScheduleField column, bool isParam, bool hide)>();
            var auxColumns = new List<ScheduleField>();
            bool hasCalculated = false;
            int fieldCount = definition.GetFieldCount();
            for (int i = 0; i < fieldCount; i++)
            {
                // A field that throws is logged and skipped; the other columns are still
                // processed.
                ScheduleField field; try { field = definition.GetField(i); }
                catch (Exception ex) { if (log != null) log.AppendLine($"  [{i}] ERRO ao ler campo: {ex.Message}"); continue; }

                string paramName = null;
                // The parameter name comes from the schedulable field, not from the heading, so
                // renaming a heading does not affect the direct match below.
                try { paramName = field.GetSchedulableField()?.GetName(doc); } catch { }
                string fieldName = null, heading = null; bool isCalc = false;
                try { fieldName = field.GetName(); } catch { }
                try { heading = field.ColumnHeading; } catch { }
                try { isCalc = field.IsCalculatedField; } catch { }
                if (log != null) log.Append($"  [{i}] param='{paramName}' nome='{fieldName}' heading='{heading}' " +
                    $"calc={isCalc} tipo={field.FieldType} hidden={field.IsHidden}");

                // 1) coluna de parâmetro com valor totalizado pelo QD
                if (paramName != null && fieldNames.Contains(paramName))
                {
                    // A missing key and a zero total both hide the column. The out variable is 0
                    // when the key is missing, so the log shows total=0 in both cases.
                    bool hideByTotal = !totals.TryGetValue(paramName, out int total) || total == 0;
                    if (log != null) log.AppendLine($" => MATCH param direto, total={total}, ocultarPorTotal={hideByTotal}");
                    // Tuple flags: isParam marks a direct parameter column, and hide is the
                    // decision based on totals alone.
                    totalColumns.Add((field, true, hideByTotal));
                    continue;
                }
                // 2) parâmetro calculado que corresponde a um dos valores totalizados
                if (MatchesCalculatedField(field, fieldNames, totals, out bool hideCalculated)) { if (log != null) log.AppendLine($" => MATCH calculado, ocultar={hideCalculated}"); totalColumns.Add((field, false, hideCalculated)); hasCalculated = true; continue; }
                // 3) coluna auxiliar: fica oculta se a tabela tiver calculadas
                if (IsAuxiliaryColumn(fieldName) || IsAuxiliaryColumn(heading) || IsAuxiliaryColumn(paramName))
                {
                    // Auxiliary columns are matched on name, heading or parameter name. They are
                    // only collected here and are hidden later, and only if a calculated column
                    // was found.
                    log?.AppendLine(" => coluna AUXILIAR (oculta se a tabela tiver calculadas)");
                    auxColumns.Add(field); continue;
                }
                log?.AppendLine(" => sem match (intacta)");
            }

            // changed becomes true for every column whose setter step does not throw, even when
            // IsHidden already had the desired value.
            bool changed = false;
            foreach (var (column, isParam, hide) in totalColumns)
            {
                // Raw parameter columns are hidden whenever the schedule also has calculated
                // columns, even if their total is non-zero. For example, a column with total 5 in
                // a schedule that has a calculated column ends up hidden.
                bool hidden = (isParam && hasCalculated) || hide;
                try
                {
                    // IsHidden is only written when it differs, but hiddenCount and anyVisible
                    // count every column, including ones that were already in that state.
                    if (column.IsHidden != hidden) column.IsHidden = hidden;
                    changed = true;
                    if (hidden) hiddenCount++; else anyVisible = true;
                }
                catch (Exception ex) { if (log != null) log.AppendLine($"      ERRO ao ocultar/exibir: {ex.Message}"); }
            }
            // This line only writes to the log. The actual hiding of auxiliary columns happens in
            // the loop that follows.
            if (hasCalculated && (totalColumns.Any(d => d.isParam) || auxColumns.Count > 0))
                log?.AppendLine("  Tabela tem colunas calculadas: colunas de parâmetro cru e auxiliares sempre ocultas.");
            if (hasCalculated) foreach (var field in auxColumns)
                {
                    // Auxiliary columns that were already hidden still increase hiddenCount and
                    // set changed.
                    try { if (!field.IsHidden) field.IsHidden = true; changed = true; hiddenCount++; }
                    catch (Exception ex) { if (log != null) log.AppendLine($"      ERRO ao ocultar auxiliar: {ex.Message}"); }
                }
            return changed;
        }

        // Parâmetro calculado da tabela -> valores totalizados a que corresponde: pelo nome
        // exato, ou pela bitola (mm²/mm2) combinada com o código de fase ou com o nome do grupo.
        private static bool MatchesCalculatedField(ScheduleField field, HashSet<string> fieldNames, Dictionary<string, int> totals, out bool ocultarPorTotal)
        {
            // The out flag defaults to false so that a non-match leaves it in a defined state.
            ocultarPorTotal = false;
            bool calc = false; try { calc = field.IsCalculatedField; } catch { }
            if (!calc) return false;

            string name = null; try { name = field.GetName(); } catch { }
            // The heading is the fallback when the field name is empty. A column with neither name
            // nor heading is treated as no match.
            if (string.IsNullOrEmpty(name)) try { name = field.ColumnHeading; } catch { }
            if (string.IsNullOrEmpty(name)) return false;

            // nome igual ao de um valor totalizado
            if (fieldNames.Contains(name))
            {
                // An exact name match uses the same rule as a direct parameter column: hide when
                // the total is missing or 0.
                ocultarPorTotal = !totals.TryGetValue(name, out int total) || total == 0;
                return true;
            }
            // Collects every total name this column matches by gauge. A single calculated column
            // can therefore correspond to several totals.
            var totais = new List<string>();
            foreach (var totalName in fieldNames)
            {
                // A total name must have the form "<gauge>mm²…_<group>". For "2,5mm²_Fase A",
                // gaugeEnd is 3 and the underscore comes after it, so gauge is "2,5" and group is
                // "Fase A".
                int gaugeEnd = totalName.IndexOf("mm²", System.StringComparison.Ordinal), separator = totalName.IndexOf('_');
                // Names that start with "mm²", that lack it, or that have no underscore after it
                // (IndexOf returns -1, which is below gaugeEnd) are skipped.
                if (gaugeEnd <= 0 || separator < gaugeEnd) continue;
                string gauge = totalName.Substring(0, gaugeEnd), group = totalName.Substring(separator + 1);
                var aliases = new List<string> { gauge + "mm²" };
                // A trailing ",0" also yields the short form. For example, "10,0" produces the
                // aliases "10,0mm²" and "10mm²".
                if (gauge.EndsWith(",0", System.StringComparison.Ordinal)) aliases.Add(gauge.Substring(0, gauge.Length - 2) + "mm²");
                // também aceita a grafia "mm2" sem o "²"
                for (int j = aliases.Count - 1; j >= 0; j--) aliases.Add(aliases[j].Replace("mm²", "mm2"));
                bool grupoMatch = false;
                // First test: "<phase code>-<alias>" at a word start, e.g. "FA-2,5mm²" for group
                // "Fase A". Unknown groups have no codes and skip straight to the fallback.
                foreach (var fase in GetPhaseCodes(group))
                {
                    foreach (string alias in aliases)
                        if (ContainsAtWordStart(name, fase + "-" + alias)) { grupoMatch = true; break; }
                    if (grupoMatch) break;
                }
                // Fallback: the group appears as a whole word, and some alias appears that is not
                // preceded by a digit, comma or dot. For example, the alias "5mm²" is rejected
                // inside "2,5mm²" because a comma precedes it.
                if (!grupoMatch && ContainsAsWord(name, group)) grupoMatch = aliases.Any(alias => ContainsAfterNonDigit(name, alias));
                if (grupoMatch) totais.Add(totalName);
            }
            if (totais.Count == 0) return false;
            // The column is hidden only when every matched total is missing or zero. With matches
            // totalling 0 and 3, it stays visible.
            ocultarPorTotal = totais.All(d => !totals.TryGetValue(d, out int total) || total == 0);
            return true;
        }

        private static bool IsAuxiliaryColumn(string text) // coluna auxiliar (tipo de condutor ou comprimento)
            => !string.IsNullOrEmpty(text) && IsAuxiliaryName(trimmed: text.Trim());

        /// <summary>
        /// Comparison is exact and case-sensitive after trimming, so "comprimento" is not treated
        /// as auxiliary.
        /// </summary>
        private static bool IsAuxiliaryName(string trimmed) => trimmed == "Tipo de Condutor" || trimmed == "Comprimento"
            || trimmed == "Length" || trimmed == "Comprimento (m)" || trimmed == "Comprimento Calculado";

        /// <summary>
        /// Group names must match exactly. "Retorno" tries "Re" before "R", and "Terra" accepts "T"
        /// or "PE".
        /// </summary>
        private static string[] GetPhaseCodes(string group) => group switch
        {
            "Fase A" => new[] { "FA" }, "Fase B" => new[] { "FB" }, "Fase C" => new[] { "FC" },
            "Neutro" => new[] { "N" }, "Retorno" => new[] { "Re", "R" }, "Terra" => new[] { "T", "PE" },
            _ => System.Array.Empty<string>()
        };

        // Potencial mm² não é seguro por contenção textual: "1,0mm²" pertence a "2,50mm²" e "10,0mm²";
        // o mesmo vale para o fallback "mm2".

        private static bool ContainsAtWordStart(string text, string value)
        {
            // Every occurrence is checked, not only the first, so a match embedded in a longer
            // word does not hide a later match at a word start. Searching restarts one character
            // after the last hit.
            for (int i = text.IndexOf(value, System.StringComparison.OrdinalIgnoreCase); i >= 0;
                i = text.IndexOf(value, i + 1, System.StringComparison.OrdinalIgnoreCase))
                if (!char.IsLetterOrDigit(i > 0 ? text[i - 1] : ' ')) return true;
            return false;
        }

        private static bool ContainsAfterNonDigit(string text, string value)
        {
            // Bitola: o caractere anterior não pode ser dígito, vírgula nem ponto.
            for (int i = text.IndexOf(value, System.StringComparison.OrdinalIgnoreCase); i >= 0;
                i = text.IndexOf(value, i + 1, System.StringComparison.OrdinalIgnoreCase))
            {
                // The start of the string counts as a space, so a match at index 0 is accepted.
                char prev = i > 0 ? text[i - 1] : ' ';
                if (!char.IsDigit(prev) && prev != ',' && prev != '.') return true;
            }
            return false;
        }

        private static bool ContainsAsWord(string text, string value)
        {
            for (int i = text.IndexOf(value, System.StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = text.IndexOf(value, i + 1, System.StringComparison.OrdinalIgnoreCase))
            {
                // Only letters block a word match. Digits or punctuation next to the group name
                // are allowed, so "Fase A1" still matches "Fase A".
                char prev = i > 0 ? text[i - 1] : ' ';
                int end = i + value.Length;
                char next = end < text.Length ? text[end] : ' ';
                if (!char.IsLetter(prev) && !char.IsLetter(next)) return true;
            }
            return false;
        }

        /// <summary>
        /// Duplica as tabelas-base de eletrodutos para o quadro ("&lt;base&gt; - &lt;QD&gt;"), filtra cada
        /// cópia pelo QD e ajusta as colunas aos totais do QD. Devolve as tabelas a exibir (recém-criadas
        /// ou reaproveitadas); as que ficaram com todas as colunas ocultas não são devolvidas.
        /// </summary>
        internal static List<ViewSchedule> CreateSchedulesForBoard(Document doc, Element board,
            Dictionary<string, int> totals, HashSet<string> fieldNames, StringBuilder log, ref int hiddenCount)
        {
            var result = new List<ViewSchedule>();
            // A null board or an empty/blank name yields an empty list without touching the
            // document.
            if (board == null) return result;
            string boardName = (board.Name ?? string.Empty).Trim();
            if (boardName.Length == 0) return result;

            // The schedule list is captured once. Copies created inside the loop below are not
            // added to it, so name lookups only see schedules that existed before the call.
            var schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule).ToList();
            // Derived copies are excluded here because they carry a filter on "Tipo de Condutor",
            // so a re-run never treats them as bases.
            var bases = schedules.Where(s => IsConduitScheduleCandidate(doc, s, fieldNames)).ToList();
            if (log != null) log.AppendLine($"Tabelas-base de eletrodutos encontradas: {bases.Count}");
            if (bases.Count == 0) { log?.AppendLine("Nenhuma tabela-base — nada a criar para o QD."); return result; }

            foreach (var baseSchedule in bases)
            {
                string name = baseSchedule.Name + " - " + boardName;

                // An existing copy is found by case-insensitive name and reused. Its columns are
                // then reprocessed against the current totals.
                var copy = schedules.FirstOrDefault(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase));
                if (copy == null)
                {
                    try { var dup = baseSchedule.Duplicate(ViewDuplicateOption.Duplicate); copy = doc.GetElement(dup) as ViewSchedule; }
                    catch (Exception ex) { if (log != null) log.AppendLine($"  ERRO ao duplicar \"{baseSchedule.Name}\": {ex.Message}"); continue; }
                    // If the duplicate cannot be read back as a schedule, that base is skipped
                    // silently.
                    if (copy == null) continue;
                    // If the name is taken, the copy may end up as "<name> (2)" or a later number,
                    // which a later run will not find by this exact name.
                    RenameSchedule(copy, name, log);
                    if (log != null) log.AppendLine($"  Tabela criada: \"{copy.Name}\" (a partir de \"{baseSchedule.Name}\")");
                }
                else log?.AppendLine($"  Tabela existente reaproveitada: \"{copy.Name}\"");

                // A copy whose filter could not be applied is not returned and its columns are
                // left untouched. A freshly duplicated copy stays in the model in that case.
                if (!ApplyBoardFilter(doc, copy, boardName, log)) continue; // filtra a cópia ao QD

                log?.AppendLine($"--- Colunas de \"{copy.Name}\" (totais: só do QD {boardName}) ---");
                // A copy is left out only when ProcessSchedule adjusted something and nothing
                // stayed visible. A schedule with no matching columns (false returned) is still
                // returned.
                if (ProcessSchedule(doc, copy, totals, fieldNames, log, ref hiddenCount, out bool visivel) && !visivel) // totais filtrados ao QD
                    log?.AppendLine("  Todas as colunas ocultas: tabela não será aberta.");
                else
                    result.Add(copy);
            }
            return result;
        }

        /// <summary>
        /// Tabela-base de eletrodutos: categoria Eletrodutos, não é cópia " - Geral", tem ao menos
        /// um campo totalizado (ou calculado com bitola no nome) e ainda não está filtrada por quadro.
        /// </summary>
        internal static bool IsConduitScheduleCandidate(Document doc, ViewSchedule schedule, HashSet<string> fieldNames)
        {
            ScheduleDefinition definition; try { definition = schedule.Definition; } catch { return false; }
            if (definition == null) return false;
            // Rejects general copies first, so they are never used as bases.
            if (schedule.Name != null && schedule.Name.EndsWith(" - Geral", System.StringComparison.OrdinalIgnoreCase)) return false;
            // Category comparison uses Revit's built-in conduit category. A failure reading it
            // disqualifies the schedule.
            try { if (definition.CategoryId != new ElementId(BuiltInCategory.OST_Conduit)) return false; } catch { return false; }
            if (!HasMatchingField(doc, schedule, fieldNames)) return false;
            // A schedule that already has a filtered "Tipo de Condutor" column is considered
            // board-specific and is therefore not a base.
            return !HasConductorTypeField(doc, schedule); // já filtrada por quadro = tabela derivada
        }

        internal static bool HasMatchingField(Document doc, ViewSchedule schedule, HashSet<string> fieldNames)
        {
            ScheduleDefinition definition; try { definition = schedule.Definition; } catch { return false; }
            if (definition == null) return false;
            int fieldCount = definition.GetFieldCount();
            for (int i = 0; i < fieldCount; i++)
            {
                ScheduleField field; try { field = definition.GetField(i); } catch { continue; }
                string paramName = null; try { paramName = field.GetSchedulableField()?.GetName(doc); } catch { }
                if (paramName != null && fieldNames.Contains(paramName)) return true;
                // A calculated column only needs "mm²" or "mm2" in its name to qualify. This is
                // broader than MatchesCalculatedField, which also requires a phase code or group.
                try { if (field.IsCalculatedField && HasGaugeInName(field)) return true; } catch { }
            }
            return false;
        }

        /// <summary>
        /// True para colunas cujo nome (ou cabeçalho) contém uma bitola: "mm²" ou "mm2".
        /// </summary>
        private static bool HasGaugeInName(ScheduleField field)
        {
            string name = null; try { name = field.GetName(); } catch { }
            if (string.IsNullOrEmpty(name)) try { name = field.ColumnHeading; } catch { }
            if (string.IsNullOrEmpty(name)) return false;
            // Both spellings are checked case-insensitively, so "MM2" also counts.
            return name.IndexOf("mm²", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("mm2", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // True quando a tabela tem o campo "Tipo de Condutor" e um filtro sobre ele.

        internal static bool HasConductorTypeField(Document doc, ViewSchedule schedule)
        {
            ScheduleDefinition definition; try { definition = schedule.Definition; } catch { return false; }
            if (definition == null) return false;
            // True only when the field exists and some filter targets it. A bare, unfiltered
            // column returns false.
            ScheduleFieldId fieldId = FindConductorTypeFieldId(doc, definition);
            if (fieldId != null) return IsFieldFiltered(definition, fieldId);
            return false;
        }

        /// <summary>
        /// Cria a cópia " - Geral" da tabela base, ou devolve a já existente com esse nome.
        /// </summary>
        internal static ViewSchedule CreateGeneralSchedule(Document doc, ViewSchedule baseSchedule, StringBuilder log)
        {
            // The lookup covers every ViewSchedule, templates included. A same-named schedule is
            // returned as is, without checking its category or filters.
            string generalName = baseSchedule.Name + " - Geral";
            var exists = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(s => string.Equals(s.Name, generalName, System.StringComparison.OrdinalIgnoreCase));
            if (exists != null) return exists;

            ViewSchedule newSchedule;
            try
            {
                var dupId = baseSchedule.Duplicate(ViewDuplicateOption.Duplicate);
                newSchedule = doc.GetElement(dupId) as ViewSchedule;
            }
            catch (Exception ex) { if (log != null) log.AppendLine($"  ERRO ao duplicar \"{baseSchedule.Name}\": {ex.Message}"); return null; }
            // A null return means no general copy exists. The caller must handle it.
            if (newSchedule == null) return null;
            // RenameSchedule may add a " (n)" suffix, so the returned schedule's name can differ
            // from generalName.
            RenameSchedule(newSchedule, generalName, log);
            if (log != null) log.AppendLine($"  Tabela geral criada: \"{newSchedule.Name}\" (a partir de \"{baseSchedule.Name}\").");
            return newSchedule;
        }

        /// <summary>
        /// Remove a coluna "Tipo de Condutor" da tabela, para não separar as linhas e totais por
        /// quadro. Não remove se houver filtro sobre a coluna. Falhas só são registradas no log.
        /// </summary>
        internal static void RemoveConductorTypeColumn(Document doc, ViewSchedule schedule, StringBuilder log)
        {
            ScheduleDefinition definition; try { definition = schedule.Definition; } catch { return; }
            if (definition == null) return;
            ScheduleFieldId fieldId = FindConductorTypeFieldId(doc, definition);
            if (fieldId == null) return;
            // A filtered column is left in place. No log entry is written for that case.
            if (IsFieldFiltered(definition, fieldId)) return; // não dá para remover a coluna de um filtro
            try { definition.RemoveField(fieldId); log?.AppendLine("  Coluna \"Tipo de Condutor\" removida (evita separar as linhas por quadro)."); }
            catch (Exception ex) { if (log != null) log.AppendLine($"  Não foi possível remover a coluna \"{"Tipo de Condutor"}\": {ex.Message}"); }
        }

        private static ScheduleFieldId FindConductorTypeFieldId(Document doc, ScheduleDefinition definition)
        {
            // The field count is reread on every iteration. The first field whose trimmed
            // parameter name matches is returned, and later duplicates are ignored.
            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                ScheduleField field; try { field = definition.GetField(i); } catch { continue; }
                string name = null; try { name = field.GetSchedulableField()?.GetName(doc); } catch { }
                if (name != null && name.Trim() == "Tipo de Condutor") return field.FieldId;
            }
            return null;
        }

        private static bool SameFieldId(ScheduleFieldId first, ScheduleFieldId second)
        {
            if (first == null || second == null) return false;
            // Ids are compared by integer value rather than by reference, since separate calls can
            // return distinct id objects for the same field.
            return first.IntegerValue == second.IntegerValue;
        }

        private static bool IsFieldFiltered(ScheduleDefinition definition, ScheduleFieldId fieldId)
        {
            try
            {
                // Any exception while reading filters ends the scan and counts as not filtered.
                for (int i = 0; i < definition.GetFilterCount(); i++)
                    if (SameFieldId(definition.GetFilter(i).FieldId, fieldId)) return true;
            }
            catch { }
            return false;
        }

        // Aplica na cópia o filtro "Tipo de Condutor contém <QD>": adiciona a coluna oculta se faltar,
        // substitui filtros anteriores sobre ela. Sem o parâmetro disponível, registra no log e não aplica.
        private static bool ApplyBoardFilter(Document doc, ViewSchedule schedule, string boardName, StringBuilder log)
        {
            ScheduleDefinition definition; try { definition = schedule.Definition; } catch { return false; }
            if (definition == null) return false;
            // The filter needs the parameter as a schedule field. When the column is missing, it
            // is added and hidden so it does not show in the copy.
            ScheduleFieldId fieldId = FindConductorTypeFieldId(doc, definition);
            if (fieldId == null)
            {
                try
                {
                    // The parameter must be schedulable for the conduit category of this schedule.
                    // Otherwise no filter can be built and false is returned.
                    var sf = definition.GetSchedulableFields()
                        .FirstOrDefault(s => s.GetName(doc)?.Trim() == "Tipo de Condutor");
                    if (sf == null)
                    {
                        log?.AppendLine($"  ERRO: parâmetro \"{"Tipo de Condutor"}\" indisponível na tabela \"{schedule.Name}\" — filtro por quadro não aplicado.");
                        return false;
                    }
                    var field = definition.AddField(sf);
                    field.IsHidden = true;
                    fieldId = field.FieldId;
                }
                catch (Exception ex)
                {
                    log?.AppendLine($"  ERRO ao adicionar a coluna de filtro em \"{schedule.Name}\": {ex.Message}");
                    return false;
                }
            }
            try
            {
                // Removal runs from the last index down, so removing a filter does not shift the
                // indices still to be visited. Filters on other fields are kept.
                for (int i = definition.GetFilterCount() - 1; i >= 0; i--)
                    if (SameFieldId(definition.GetFilter(i).FieldId, fieldId))
                        definition.RemoveFilter(i);
                // The filter value is the board name passed through WiringRouter.A. The log line
                // below prints that value, not the raw board name.
                string filterValue = WiringRouter.A(boardName);
                // A "Contains" filter also keeps rows whose conductor type only includes the value
                // as part of a longer text.
                definition.AddFilter(new ScheduleFilter(fieldId, ScheduleFilterType.Contains, filterValue));
                if (log != null) log.AppendLine($"  Filtro aplicado: \"{"Tipo de Condutor"}\" contém \"{filterValue}\".");
                return true;
            }
            catch (Exception ex)
            {
                if (log != null) log.AppendLine($"  ERRO ao aplicar o filtro em \"{schedule.Name}\": {ex.Message}");
                return false;
            }
        }

        private static void RenameSchedule(ViewSchedule schedule, string name, StringBuilder log)
        {
            // Up to 20 names are tried: the name itself, then "(2)" through "(20)". The loop stops
            // at the first name accepted.
            for (int i = 0; i < 20; i++)
            {
                string nomev = i == 0 ? name : $"{name} ({i + 1})";
                try { schedule.Name = nomev; }
                catch (Exception ex) { if (i == 19 && log != null) log.AppendLine($"  ERRO ao renomear para \"{name}\": {ex.Message}"); continue; }
                break;
            }
        }
    }
}
