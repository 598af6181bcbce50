/*
 * Runs on the Revit API thread each time the settings window raises its external event, and keeps
 * asking for picks until the user cancels. Each pick is either two opposite corners or one Space
 * element, and it gives a plan rectangle. A snapshot of the window's settings is then read through
 * its dispatcher. One transaction deletes the earlier fixtures in that region and, when switches
 * are requested, the earlier switches too. The same transaction lays out a new grid, places
 * switches, stamps one free key letter on all of them and sets each switch's type by its position.
 * Counts add up across picks and are reported to the window.
 */
using System;
using System.Linq;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CircuitExport;
using FenbeLio.Revit.Builders;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    /// <summary>
    /// ExternalEventHandler que processa a seleção de canto(s) para posicionar
    /// luminárias. Corre no thread da API Revit (entra aqui via ExternalEvent.Raise).
    ///
    /// Fluxo:
    ///   1. UI seta PendingAction e chama externalEvent.Raise()
    ///   2. Execute(app) é chamado em ambiente seguro
    ///   3. Pega coordenadas via uidoc.Selection.PickPoint
    ///   4. Cria transação + família a partir dos parâmetros da UI
    ///   5. Atualiza status na UI.
    ///   6. Repete até o usuário pressionar ESC (OperationCanceledException).
    /// </summary>
    public class LuminariaPlacementHandler : IExternalEventHandler
    {
        /// <summary>
        /// Meters to Revit's internal feet, which is 1 / 0.3048. It converts only the height read
        /// from the window; for example, 2.5 m becomes about 8.202 ft.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;
        /// <summary>
        /// Default switch family, used when the switching configuration names no family.
        /// </summary>
        private const string SwitchFamilyName = "Interruptor - 1 tecla - Conjunto caixa 4x2_NB_Tools";
        /// <summary>
        /// Public alias with the same value, so code outside this class can read the default name.
        /// </summary>
        public const string SwitchFamiliaPadrao = SwitchFamilyName;

        /// <summary>
        /// Family name that switch lookup and switch deletion compare against, ignoring case. It is
        /// the configured name, trimmed, when one is set, and the default otherwise. It is read
        /// fresh on each access, so a settings change takes effect on the next pick.
        /// </summary>
        private static string SwitchFamilyEmUso
        {
            get
            {
                var cfg = ElementFamilyStore.Current().Chaveamento;
                return cfg != null && cfg.HasName()
                    ? cfg.Name.Trim()
                    : SwitchFamilyName;
            }
        }

        /// <summary>
        /// PickArea takes two corner points in the active view; PickSpace takes one Space element.
        /// </summary>
        public enum ActionType { PickArea, PickSpace }

        /// <summary>
        /// Read again on every pass of the pick loop.
        /// </summary>
        public ActionType PendingAction { get; set; } = ActionType.PickArea;
        /// <summary>
        /// Every use is null-conditional. With no window, TryReadConfig fails, so nothing is
        /// placed.
        /// </summary>
        public PosicionarLuminariasSettingsWindow? Window { get; set; }

        public string GetName() => "BrasaVo — Posicionar Luminárias";

        /// <summary>
        /// One call serves several picks, so the user can fill region after region without raising
        /// the event again. The totals cover the whole call.
        /// </summary>
        public void Execute(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) return;
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;

            int totalLum = 0;
            int totalSw = 0;

            // Loop por várias seleções até ESC.
            while (true)
            {
                try
                {
                    // A pick that returns default is skipped, so the reason it showed stays on the
                    // status. This happens when the area is too small, the configuration is invalid
                    // or the element is not a Space.
                    PlaceResult result = PendingAction == ActionType.PickArea
                        ? PickAndPlaceArea(uidoc, doc, view)
                        : PickAndPlaceSpace(uidoc, doc);
                    if (result.Equals(default(PlaceResult))) continue;

                    totalLum += result.LuminaireCount;
                    totalSw += result.SwitchCount;
                    // Only the latest pick's letter is shown, not every letter used in the
                    // session.
                    string letraInfo = string.IsNullOrEmpty(result.Letter)
                        ? ""
                        : $" [chave {result.Letter}]";
                    string diag = string.IsNullOrEmpty(result.Diag) ? "" : "\n" + result.Diag;
                    Window?.SetStatus(
                        $"{totalLum} luminária(s) + {totalSw} interruptor(es){letraInfo} nesta sessão. " +
                        $"Selecione a próxima (ESC para encerrar).{diag}");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pressing ESC during PickPoint or PickObject throws this exception, which is
                    // the normal way out. "Cancelado." is shown only when no fixture was placed in
                    // the session.
                    Window?.SetStatus(totalLum > 0
                        ? $"Encerrado. {totalLum} luminária(s) e {totalSw} interruptor(es) posicionado(s) nesta sessão."
                        : "Cancelado.");
                    break;
                }
                catch (System.Exception ex)
                {
                    // Joins each inner exception's message with an arrow, then adds the declaring
                    // type and method of the innermost exception's TargetSite, for example "A → B
                    // [Type.Method]". Any such error ends the session.
                    string msg = ex.Message;
                    System.Exception tail = ex;
                    while (tail.InnerException != null) { msg += " → " + tail.InnerException.Message; tail = tail.InnerException; }
                    var site = tail.TargetSite;
                    if (site != null) msg += $" [{site.DeclaringType?.Name}.{site.Name}]";
                    Window?.SetStatus($"Erro: {msg}");
                    break;
                }
            }
        }

        // ---------------------------------------------------------------
        // Leitura de pars da UI (thread-safe via Dispatcher.Invoke)
        // ---------------------------------------------------------------
        private struct ConfigSnapshot
        {
            /// <summary>
            /// Values copied from the window in one dispatcher call, so placement never reads WPF
            /// controls from the Revit thread. AlturaFeet is already converted from meters.
            /// </summary>
            public FamilySymbol Symbol;
            public double AlturaFeet;
            public int Linhas, Colunas;
            public bool Predim;
            public int NumInterruptores;
        }

        private struct PlaceResult
        {
            /// <summary>
            /// Outcome of one pick. The default value means nothing was placed: zero counts, and
            /// null Letter and Diag.
            /// </summary>
            public int LuminaireCount;
            public int SwitchCount;
            /// <summary>
            /// Stays null whenever switches are skipped, because stamping happens only after a
            /// switch symbol is found.
            /// </summary>
            public string? Letter;
            public string? Diag;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the reads on the window's UI thread and blocks until they finish;
        /// validation then happens back on the Revit thread. Returns false when no type is
        /// selected, the id does not resolve to a FamilySymbol, or the height does not parse.
        /// </summary>
        private bool TryReadConfig(Document doc, out ConfigSnapshot cfg)
        {
            cfg = default;
            ElementId? symbolId = null;
            bool predim = true;
            int linhas = 1, colunas = 1, numInterruptores = 0;
            double alturaMetros = 0;
            bool alturaOk = false;

            Window?.Dispatcher.Invoke(() =>
            {
                symbolId = Window!.SelectedSymbolId;
                predim = Window.PredimensionarVA;
                linhas = Window.NumLinhas;
                colunas = Window.NumColunas;
                numInterruptores = Window.NumInterruptores;
                alturaOk = Window.TryGetAlturaMetros(out alturaMetros);
            });

            // With no window the lambda never runs and symbolId stays null, so this check also
            // covers a missing window.
            if (symbolId == null) return false;
            var symbol = doc.GetElement(symbolId) as FamilySymbol;
            if (symbol == null) return false;
            if (!alturaOk) return false;

            // Rows, columns and switch count pass through unchecked. A switch count of zero or
            // less later skips switches entirely.
            cfg = new ConfigSnapshot
            {
                Symbol = symbol,
                AlturaFeet = alturaMetros * FeetPerMeter,
                Linhas = linhas,
                Colunas = colunas,
                Predim = predim,
                NumInterruptores = numInterruptores,
            };
            return true;
        }

        // ---------------------------------------------------------------
        // PickAndPlaceArea
        // ---------------------------------------------------------------
        private PlaceResult PickAndPlaceArea(UIDocument uidoc, Document doc, View view)
        {
            // Cancelling at either prompt throws and ends the session, even after the first corner
            // is picked.
            XYZ p1 = uidoc.Selection.PickPoint("Primeiro ponto (canto) da área — ESC para encerrar.");
            XYZ p2 = uidoc.Selection.PickPoint("Segundo ponto (canto oposto) da área.");

            // Normalises the corners so any diagonal order gives the same box. For example, (5,2)
            // and (1,8) give X from 1 to 5 and Y from 2 to 8.
            double minX = System.Math.Min(p1.X, p2.X);
            double maxX = System.Math.Max(p1.X, p2.X);
            double minY = System.Math.Min(p1.Y, p2.Y);
            double maxY = System.Math.Max(p1.Y, p2.Y);

            // Rejects a box narrower than 0.01 ft (about 3 mm) in either direction, such as two
            // clicks on the same spot. The loop then goes on to the next pick.
            if (maxX - minX < 0.01 || maxY - minY < 0.01)
            {
                Window?.SetStatus("Área muito pequena.");
                return default;
            }

            // The configuration is read after picking, so settings changed during the pick still
            // apply.
            if (!TryReadConfig(doc, out ConfigSnapshot cfg))
            {
                Window?.SetStatus("Configuração inválida. Ajuste e selecione novamente.");
                return default;
            }

            // Nível: do plano da view (ou heurística)
            Level? level = view.GenLevel ?? FamilyGridBuilder.FindNearestLevel(doc, view.Origin?.Z ?? 0);

            // Square feet to square meters (0.3048²). A 10 ft by 20 ft box gives 200 × 0.09290304
            // ≈ 18.58 m². This is the rectangle's area, not a room's.
            double areaM2 = (maxX - minX) * (maxY - minY) * 0.09290304;
            var result = default(PlaceResult);

            // Deleting and re-placing share one transaction, so they undo as one step. If an
            // exception leaves the using block before Commit, the transaction is disposed without
            // committing.
            using (var t = new Transaction(doc, "BrasaVo — Posicionar Luminárias (Área)"))
            {
                t.Start();

                // Old fixtures are deleted before the new ones are created, so the deletion cannot
                // catch the new grid.
                DeleteLuminariasInBox(doc, minX, minY, maxX, maxY, level);

                var placed = FamilyGridBuilder.PlaceFamilyInstances(
                    doc, cfg.Symbol, minX, minY, maxX, maxY,
                    level, cfg.AlturaFeet,
                    cfg.Linhas, cfg.Colunas, cfg.Predim, areaM2);
                // Switches are stamped with the same letter as exactly this returned list.
                result.LuminaireCount = placed.Count;

                // A null space means switches are deleted by box and level only, with no
                // point-in-space test.
                PlaceSwitchesAndStamp(doc, null, minX, minY, maxX, maxY, level,
                    cfg.NumInterruptores, placed, ref result);

                t.Commit();
            }
            return result;
        }

        // ---------------------------------------------------------------
        // PickAndPlaceSpace
        // ---------------------------------------------------------------
        private PlaceResult PickAndPlaceSpace(UIDocument uidoc, Document doc)
        {
            // The filter limits what can be picked, but the element is still checked below.
            Reference r = uidoc.Selection.PickObject(
                ObjectType.Element,
                new SpaceOnlyFilter(),
                "Selecione o espaço (Space) — ESC para encerrar.");

            var space = doc.GetElement(r) as Space;
            if (space == null)
            {
                Window?.SetStatus("Elemento selecionado não é um Space.");
                return default;
            }

            // The grid is laid over this axis-aligned box, not the space's outline, so an
            // irregular room gets a rectangular grid.
            var bbox = space.get_BoundingBox(null);
            if (bbox == null)
            {
                Window?.SetStatus("Bounding box do espaço indisponível.");
                return default;
            }

            if (!TryReadConfig(doc, out ConfigSnapshot cfg))
            {
                Window?.SetStatus("Configuração inválida. Ajuste e selecione novamente.");
                return default;
            }

            // Uses the space's own level, and otherwise the level nearest the bottom of its box.
            Level? level = null;
            if (space.LevelId != ElementId.InvalidElementId)
                level = doc.GetElement(space.LevelId) as Level;
            if (level == null)
                level = FamilyGridBuilder.FindNearestLevel(doc, bbox.Min.Z);

            // Uses Space.Area converted from square feet, so this is the room's real area rather
            // than its box area.
            double areaM2 = space.Area * 0.09290304;
            var result = default(PlaceResult);

            using (var t = new Transaction(doc, "BrasaVo — Posicionar Luminárias (Espaço)"))
            {
                t.Start();

                // Unlike area mode, only fixtures whose point lies inside the space are deleted.
                DeleteLuminariasInSpace(doc, space, level);

                var placed = FamilyGridBuilder.PlaceFamilyInstances(
                    doc, cfg.Symbol, bbox.Min.X, bbox.Min.Y, bbox.Max.X, bbox.Max.Y,
                    level, cfg.AlturaFeet,
                    cfg.Linhas, cfg.Colunas, cfg.Predim, areaM2);
                result.LuminaireCount = placed.Count;

                PlaceSwitchesAndStamp(doc, space,
                    bbox.Min.X, bbox.Min.Y, bbox.Max.X, bbox.Max.Y,
                    level, cfg.NumInterruptores, placed, ref result);

                t.Commit();
            }
            return result;
        }

        /// <summary>Coloca interruptores e grava letra da chave em todos (luminárias + interruptores).</summary>
        private void PlaceSwitchesAndStamp(
            Document doc, Space? space,
            double minX, double minY, double maxX, double maxY,
            Level? level, int numInterruptores,
            System.Collections.Generic.List<FamilyInstance> lums,
            ref PlaceResult result)
        {
            // With zero or fewer switches, nothing is deleted or stamped. The fixtures keep
            // whatever circuit value they were created with, and Letter stays null.
            if (numInterruptores <= 0) return;

            var switchSymbol = FindSwitchSymbol(doc);
            // With no symbol, Diag says whether the configured family is missing or no compatible
            // family was found. The fixtures stay in place, unstamped.
            if (switchSymbol == null)
            {
                var cfgCh = ElementFamilyStore.Current().Chaveamento;
                result.Diag = cfgCh != null && cfgCh.HasName()
                    ? $"A família de interruptor \"{cfgCh.Name}\", configurada em Configurações → Elementos elétricos, não está carregada no projeto; luminárias posicionadas sem interruptores."
                    : "Nenhuma família de interruptor compatível carregada (\"Interruptor - 1 tecla - Conjunto caixa 4x2_NB_Tools\" ou família de terceiros com tipo de uma tecla); luminárias posicionadas sem interruptores.";
                return;
            }

            // Old switches are removed only once a usable symbol exists, so a missing family never
            // leaves the region without its earlier switches.
            DeleteInterruptoresInBox(doc, space, minX, minY, maxX, maxY, level, switchSymbol.Family.Name);
            var sw = SwitchPlanner.PlaceSwitches(
                doc, switchSymbol, space, minX, minY, maxX, maxY, level,
                numInterruptores, out string diagSw);

            // One letter covers the whole region and is written to both fixtures and switches. It
            // is taken after placement, so this pick's new elements do not affect it.
            string letter = KeyLabels.NextAvailableKey(doc);
            foreach (var f in lums) ParamWriter.SetSwitchId(f, letter);
            foreach (var f in sw) ParamWriter.SetSwitchId(f, letter);

            // Runs after stamping, on the same list, so type changes follow the letter write.
            ApplyChaveamento(doc, sw);

            doc.Regenerate();

            result.SwitchCount = sw.Count;
            result.Letter = letter;
            // The planner's message is the only way Diag gets set on this path.
            if (!string.IsNullOrEmpty(diagSw)) result.Diag = diagSw;
        }

        /// <summary>
        /// Aplica a cada interruptor o estado conforme a sua posição na sequência:
        /// um único interruptor, os das extremidades ou os intermediários.
        /// </summary>
        private static void ApplyChaveamento(
            Document doc, System.Collections.Generic.List<FamilyInstance> sw)
        {
            // One switch gets Primary. With several, the first and last get Alternate and the rest
            // get Secondary. For example, n = 4 gives Alternate, Secondary, Secondary, Alternate,
            // and n = 2 gives Alternate twice.
            int n = sw.Count;
            for (int i = 0; i < n; i++)
            {
                var tipo = n <= 1
                    ? ElementState.Primary
                    : (i == 0 || i == n - 1) ? ElementState.Alternate : ElementState.Secondary;
                ParameterWriter.ReplaceSymbol(doc, sw[i], tipo);
            }
        }

        /// <summary>
        /// Procura símbolo de interruptor para colocar: primeiro o da família de
        /// terceiros configurada em Configurações → Elementos elétricos (essa
        /// config é RESPEITADA — se a família dela não estiver carregada, não usa
        /// a do plugin); sem configuração, a da família do plugin ou a primeira
        /// de terceiros compatível.
        /// </summary>
        private static FamilySymbol? FindSwitchSymbol(Document doc)
        {
            // All loaded types that have a family are collected once; every test below filters
            // this list in memory.
            var todos = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Family != null).ToList();

            var cfgCh = ElementFamilyStore.Current().Chaveamento;
            string familiaEmUso = SwitchFamilyEmUso;
            var deOrigem = todos.Where(s =>
                string.Equals(s.Family!.Name, familiaEmUso,
                              StringComparison.OrdinalIgnoreCase)).ToList();

            // With a complete configuration, the type whose name equals the trimmed Code, ignoring
            // case, is preferred within the family in use.
            if (cfgCh != null && cfgCh.IsComplete())
            {
                var tipoEscolhido = deOrigem.FirstOrDefault(s =>
                    string.Equals(((Autodesk.Revit.DB.Element)s).Name,
                        cfgCh.Code.Trim(),
                        StringComparison.OrdinalIgnoreCase));
                if (tipoEscolhido != null) return tipoEscolhido;
            }

            // Conjunto escolhido admite QUALQUER tipo de uma chave dele —
            // o interruptor nunca é recusado por ter outro nome de tipo.
            if (deOrigem.Count > 0) return deOrigem[0];

            if (cfgCh != null && cfgCh.HasName())
                return null;   // configurada mas não carregada → sem interruptores

            // Fallback: families are taken once per id. After removing accents and upper-casing, a
            // name must contain INTERRUPTOR together with CONJUNTO or 4X2. Names containing
            // INTERRUPTORES also pass that test but are sorted last by a stable sort.
            var candidatas = todos
                .Select(s => s.Family)
                .GroupBy(f => CategoryIds.GetIdValue(f.Id))
                .Select(g => g.First())
                .Where(f => { string u = SwitchClassifier.RemoveDiacritics(f.Name).ToUpperInvariant();
                    return u.Contains("INTERRUPTOR") && (u.Contains("CONJUNTO") || u.Contains("4X2")); })
                .OrderBy(f => SwitchClassifier.RemoveDiacritics(f.Name).ToUpperInvariant().Contains("INTERRUPTORES") ? 1 : 0);

            foreach (var f in candidatas)
            {
                // The first family that has a Primary-state symbol wins.
                var sym = SwitchClassifier.FindMatchingSymbol(doc, f, ElementState.Primary, false);
                if (sym != null) return sym;
            }
            return null;
        }


        // ---------------------------------------------------------------
        // Apagar elementos na região antes de repovoar: interruptores da
        // família em uso (OST_LightingDevices) e luminárias
        // (OST_LightingFixtures).
        // ---------------------------------------------------------------
        /// <summary>
        /// Remove os interruptores da família em uso dentro da região; com um
        /// espaço, só os cuja posição está dentro dele.
        /// </summary>
        private static void DeleteInterruptoresInBox(
            Document doc, Space? space,
            double minX, double minY, double maxX, double maxY, Level? level, string familiaSw)
        {
            // Z runs from -10000 to 10000 ft, so only plan position and level decide what is hit.
            var outline = new Outline(
                new XYZ(minX, minY, -10000.0),
                new XYZ(maxX, maxY, 10000.0));

            // Only instances of the family being placed are matched, so other lighting devices in
            // the region are left alone.
            var swsInBox = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_LightingDevices)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(new BoundingBoxIntersectsFilter(outline))
                .Cast<FamilyInstance>()
                .Where(fi => string.Equals(fi.Symbol?.Family?.Name, familiaSw,
                                            StringComparison.OrdinalIgnoreCase))
                .Where(fi => level == null || fi.LevelId == level.Id)
                .ToList();

            var idsToDelete = new System.Collections.Generic.List<ElementId>();
            foreach (var fi in swsInBox)
            {
                // In space mode, a switch whose location is not a point is kept.
                if (space == null) { idsToDelete.Add(fi.Id); continue; }
                var p = (fi.Location as LocationPoint)?.Point;
                if (p != null && space.IsPointInSpace(p)) idsToDelete.Add(fi.Id);
            }

            if (idsToDelete.Count > 0)
                doc.Delete(idsToDelete);
        }

        /// <summary>
        /// Removes any fixture whose bounding box touches the rectangle, even one lying mostly
        /// outside it. Buzzers are excluded.
        /// </summary>
        private static void DeleteLuminariasInBox(
            Document doc,
            double minX, double minY, double maxX, double maxY,
            Level? level)
        {
            var outline = new Outline(
                new XYZ(minX, minY, -10000.0),
                new XYZ(maxX, maxY, 10000.0));

            var filter = new BoundingBoxIntersectsFilter(outline);

            var lumsInBox = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_LightingFixtures)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(filter)
                .Cast<FamilyInstance>()
                .Where(fi => level == null || fi.LevelId == level.Id)
                .Where(fi => !SwitchClassifier.IsBuzzer(fi))
                .Select(fi => fi.Id)
                .ToList();

            if (lumsInBox.Count > 0)
                doc.Delete(lumsInBox);
        }

        /// <summary>
        /// With no space box, nothing is deleted. The outline keeps the box's own heights, unlike
        /// the ±10000 ft used in box mode.
        /// </summary>
        private static void DeleteLuminariasInSpace(
            Document doc, Space space, Level? level)
        {
            var bbox = space.get_BoundingBox(null);
            if (bbox == null) return;

            var outline = new Outline(bbox.Min, bbox.Max);
            var filter = new BoundingBoxIntersectsFilter(outline);

            var lumsInBox = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_LightingFixtures)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(filter)
                .Cast<FamilyInstance>()
                .Where(fi => level == null || fi.LevelId == level.Id)
                .Where(fi => !SwitchClassifier.IsBuzzer(fi))
                .ToList();

            // Refina: só luminárias cuja posição/centro está dentro do polígono do espaço
            var idsToDelete = new System.Collections.Generic.List<ElementId>();
            foreach (var fi in lumsInBox)
            {
                // A fixture with no point location is tested at the centre of its bounding box
                // instead.
                var host = (fi.Location as LocationPoint)?.Point;
                if (host == null)
                {
                    var fbbox = fi.get_BoundingBox(null);
                    if (fbbox != null)
                        host = (fbbox.Min + fbbox.Max) * 0.5;
                }
                // A fixture with neither a point nor a box is kept.
                if (host == null) continue;
                if (space.IsPointInSpace(host))
                    idsToDelete.Add(fi.Id);
            }

            if (idsToDelete.Count > 0)
                doc.Delete(idsToDelete);
        }
    }
}
