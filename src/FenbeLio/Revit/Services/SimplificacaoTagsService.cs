/*
 * Replaces the wiring annotation tags along one conduit run with a single lettered marker and a
 * leader line, and reverses that. SimplificarTrecho picks the run's tags, hides them, and places
 * the marker beside the run. It stores the hidden tags' UniqueIds on the marker through extensible
 * storage and adds a legend row holding copies of the tags. ReverterTrecho finds the marker again
 * by recomputing where it would have been placed, unhides the tags, deletes the marker and its
 * legend row, and shifts later letters down by one. ResetarSimplificacoes unhides every wiring tag
 * and deletes all markers and the legend view. All of these create, change or delete elements, so
 * the caller must already have a Revit transaction open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using FenbeLio.Revit.Services.BrasaVo;

namespace FenbeLio.Revit.Services
{
    /// <summary>
    /// Serviço do botão "Simplificar Tags".
    /// </summary>
    public static class SimplificacaoTagsService
    {
        /// <summary>
        /// The family name is matched case-insensitively everywhere it is used. The same family
        /// supplies the markers in plan views and the row headers in the legend, so a letter can
        /// appear on more than one instance.
        /// </summary>
        public const string FamiliaLegenda = "Legenda_Fiação_NB_Tools";
        /// <summary>
        /// The marker's letter is kept in this text parameter. It is the only link between a marker
        /// in a view, its legend row and the renumbering logic.
        /// </summary>
        public const string ParamDescricao = "Descrição";
        public const string NomeLegendView = "Legenda Fiação";

        /// <summary>
        /// Integer wire-count parameters copied from each original tag to its copy in the legend. A
        /// value is copied only when the source parameter stores an integer.
        /// </summary>
        private static readonly string[] ParametrosFiosInteiros = new[]
        {
            "N_Fase",
            "N_Neutro",
            "N_Terra",
            "N_Retorno"
        };

        /// <summary>
        /// Identifying parameters also copied to the legend copy. A string value is copied as text,
        /// and an integer value is copied as its decimal text.
        /// </summary>
        private static readonly string[] ParametrosReplicaAnotacao = new[]
        {
            "N_Circuito",
            "CircuitId",
            "Bit_Fase",
            "Bit_Terra"
        };

        /// <summary>
        /// Vertical distance between legend rows, in Revit internal units. New rows go this far
        /// below the lowest existing row, and rows below a removed one move up by the same amount.
        /// </summary>
        private const double EspacamentoVertical = 1.6;
        /// <summary>
        /// X offset in the legend where the first tag copy starts. The marker itself sits at X 0.
        /// </summary>
        private const double RecuoHorizontal = 0.9;
        private const double BaseLegendaY = 0.0;
        /// <summary>
        /// Width assumed for a legend copy whose bounding box can't be read. The copy is also
        /// treated as centred on its insertion point.
        /// </summary>
        private const double TextHRef = 0.36;
        /// <summary>
        /// Distance of the marker from the run's midpoint, measured along the perpendicular chosen
        /// by DirecaoPerpendicular. ReverterTrecho relies on the same value to find the marker
        /// again.
        /// </summary>
        private const double AfastamentoPlaca = 1.0;
        private const string CampoTagsOcultas = "TagsOcultas";

        /// <summary>
        /// Lets a command check, before starting, that some type of the legend family is loaded in
        /// the document.
        /// </summary>
        public static bool LegendaSymbolDisponivel(Document doc)
        {
            return ObterSymbolLegenda(doc) != null;
        }

        // ---------------------------------------------------------------------
        // Simplificação
        // ---------------------------------------------------------------------

        public static string SimplificarTrecho(
            Document doc,
            View view,
            List<Conduit> trecho,
            List<List<Conduit>> todosTrechos,
            FiacaoLogPavimento log,
            out string erro)
        {
            erro = string.Empty;

            FamilySymbol symbol = ObterSymbolLegenda(doc);
            if (symbol == null)
            {
                erro = "Família \"" + FamiliaLegenda + "\" não está carregada. Use \"Carregar Famílias\".";
                return null;
            }

            // Geometry-based pick: each tag visible in the view is assigned to its nearest run,
            // and only the tags assigned to this run are returned.
            List<FamilyInstance> candidatas = ObterTagsDoTrecho(doc, view, trecho, todosTrechos);
            FiacaoLogTrecho logTrecho = FiacaoLogStore.AcharTrechoPorConduits(
                log,
                trecho.Select(c => c.UniqueId));
            // When the floor's log has an entry for this run, tags are matched per logged circuit
            // instead. If that matching finds nothing, the geometric pick is used as a fallback.
            List<FamilyInstance> replicas = logTrecho != null ? ObterTagsDoLog(doc, view, trecho, logTrecho) : candidatas;
            if (replicas.Count == 0) replicas = candidatas;
            if (replicas.Count == 0)
            {
                erro = "Este trecho não possui fiação passada (nenhuma tag de fiação encontrada por perto).";
                return null;
            }

            Conduit principal;
            Curve curve = ObterCurvaPrincipal(trecho, out principal);
            if (curve == null || principal == null)
            {
                erro = "Não foi possível obter a geometria do trecho.";
                return null;
            }

            // Normalized parameter 0.5 gives the midpoint of the chosen conduit's curve. The
            // leader ends at this point.
            XYZ mid = curve.Evaluate(0.5, true);
            // The new letter is chosen before any marker is created, so the marker's own empty
            // parameter can't affect the choice.
            string indice = ProximoIndice(doc);

            // Revit refuses to place an instance of a symbol that isn't active. The symbol is
            // therefore activated, and the document regenerated, first.
            if (!symbol.IsActive)
            {
                symbol.Activate();
                doc.Regenerate();
            }

            XYZ dirPerp = DirecaoPerpendicular(curve);
            XYZ posPlaca = new XYZ(
                mid.X + dirPerp.X * AfastamentoPlaca,
                mid.Y + dirPerp.Y * AfastamentoPlaca,
                mid.Z);

            FamilyInstance placa = doc.Create.NewFamilyInstance(posPlaca, symbol, view);
            DefinirParametro(placa, ParamDescricao, indice);
            AdicionarLeader(doc, placa, posPlaca, mid);

            // Tags found by both methods are merged and de-duplicated by ElementId, so each tag is
            // hidden and stored only once.
            List<FamilyInstance> ocultar = replicas.Concat(candidatas)
                .GroupBy(r => r.Id)
                .Select(g => g.First())
                .ToList();

            // Oculta as réplicas e as anotações originais (candidatas) do trecho.
            var ids = ocultar.Select(r => r.Id).ToList();
            // The marker creation and storage steps below still run even if hiding fails, so the
            // run can end up with a marker while its tags remain visible.
            try
            {
                view.HideElements(ids);
            }
            catch
            {
                // Continua se algum elemento não puder ser ocultado individualmente.
            }

            // These stored UniqueIds let ReverterTrecho unhide exactly these tags later, without
            // searching by geometry again.
            GravarTagsOcultas(placa, ocultar.Select(t => t.UniqueId));

            // Grava o mapeamento (índice -> tags) na legenda.
            var legenda = ObterOuCriarLegendView(doc);
            if (legenda != null)
            {
                // Only the chosen replicas are copied into the legend, not the geometric
                // candidates. If no legend view exists or can be created, no legend row is added.
                GravarNaLegenda(doc, legenda, symbol, indice, replicas);
            }

            return indice;
        }

        /// <summary>
        /// Retorna o índice de simplificação do trecho selecionado (busca por
        /// proximidade com a placa), reexibe as tags do trecho e apaga a placa.
        /// </summary>
        public static string ReverterTrecho(
            Document doc,
            View view,
            List<Conduit> trecho,
            List<List<Conduit>> todosTrechos,
            FiacaoLogPavimento log,
            out string erro)
        {
            erro = string.Empty;
            Conduit trechoPrincipal;

            Curve trechoCurve = ObterCurvaPrincipal(trecho, out trechoPrincipal);
            if (trechoCurve == null)
            {
                erro = "Não foi possível obter a geometria do trecho.";
                return null;
            }

            // The marker position is rebuilt with the same midpoint, perpendicular and offset used
            // by SimplificarTrecho. If the run has moved or changed since it was simplified, the
            // marker can fall outside the 1.5 search radius.
            XYZ mid = trechoCurve.Evaluate(0.5, true);
            XYZ dirPerp = DirecaoPerpendicular(trechoCurve);
            XYZ posPlaca = new XYZ(
                mid.X + dirPerp.X * AfastamentoPlaca,
                mid.Y + dirPerp.Y * AfastamentoPlaca,
                mid.Z);

            FamilyInstance placaMaisProxima = null;
            double menorDist = double.MaxValue;
            // A collector built on a view id returns only the elements visible in that view. Only
            // markers in this view are candidates, and distance is measured in XY only.
            foreach (FamilyInstance r in new FilteredElementCollector(doc, view.Id)
                         .OfClass(typeof(FamilyInstance))
                         .Cast<FamilyInstance>()
                         .Where(f => f.Symbol?.Family != null
                            && f.Symbol.Family.Name.Equals(
                                FamiliaLegenda,
                                StringComparison.OrdinalIgnoreCase)))
            {
                var loc = r.Location as LocationPoint;
                if (loc == null) continue;

                double dx = loc.Point.X - posPlaca.X;
                double dy = loc.Point.Y - posPlaca.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist < menorDist)
                {
                    menorDist = dist;
                    placaMaisProxima = r;
                }
            }

            // Example: a marker 0.4 from the expected point is accepted. If the nearest marker is
            // 2.0 away, the run is reported as not simplified and nothing changes.
            if (placaMaisProxima == null || menorDist > 1.5)
            {
                erro = "Este trecho não está simplificado.";
                return null;
            }

            // The letter may come back null when the parameter is missing. In that case the legend
            // row is left in place, renumbering is skipped, and an empty string is returned.
            string indice = placaMaisProxima.LookupParameter(ParamDescricao)?.AsString()?.Trim();
            List<string> taguesGravadas = LerTagsOcultas(placaMaisProxima);

            List<ElementId> unhide;
            // UniqueIds that no longer resolve to an element are dropped, so tags deleted since
            // the simplification are skipped silently.
            if (taguesGravadas != null && taguesGravadas.Count > 0)
            {
                unhide = taguesGravadas
                    .Select(uid => doc.GetElement(uid)?.Id)
                    .Where(id => id != null && id != ElementId.InvalidElementId)
                    .ToList();
            }
            else
            {
                // When nothing is stored, hidden tags are searched for by geometry. The true flag
                // scans by owner view across the whole document, which also returns tags hidden in
                // the view.
                List<FamilyInstance> visiveis = ObterTagsDoTrecho(doc, view, trecho, todosTrechos, true);

                FiacaoLogTrecho logTrecho = FiacaoLogStore.AcharTrechoPorConduits(
                    log,
                    trecho.Select(c => c.UniqueId));
                if (logTrecho != null)
                {
                    visiveis = visiveis
                        .Concat(ObterTagsDoLog(doc, view, trecho, logTrecho, true))
                        .ToList();
                }

                unhide = visiveis.Select(r => r.Id).Distinct().ToList();
            }

            if (unhide.Count > 0)
            {
                try
                {
                    view.UnhideElements(unhide);
                }
                catch
                {
                    // Continua delete do placa mesmo se unhide falhar.
                }
            }

            // The marker is deleted only after the unhide step, and it is deleted even when
            // unhiding failed.
            doc.Delete(placaMaisProxima.Id);
            if (!string.IsNullOrEmpty(indice))
            {
                RemoverReplicaLegenda(doc, indice);
            }

            // Renumbering runs after the legend row is removed, so that row is found by its old
            // letter. Example: removing B (index 1) turns C into B and D into C in both views and
            // legend.
            RenumerarPlacas(doc, LetrasParaIndice(indice));

            return indice ?? string.Empty;
        }

        /// <summary>
        /// Removes the legend row whose header marker has the given letter, then closes the gap it
        /// leaves.
        /// </summary>
        private static void RemoverReplicaLegenda(Document d, string indice)
        {
            // Apaga a réplica do índice correspondente na legenda.
            var legenda = CircuitExport.SingleLineDiagramViews.FindViewByName(d, NomeLegendView);
            if (legenda == null)
            {
                return;
            }

            var replica = ObterPlacas(d).FirstOrDefault(r =>
                r.OwnerViewId == legenda.Id
                && string.Equals(
                    r.LookupParameter(ParamDescricao)?.AsString()?.Trim(),
                    indice,
                    StringComparison.OrdinalIgnoreCase));

            if (replica == null)
            {
                return;
            }

            // Every instance in the legend within 0.8 vertically of the header counts as part of
            // that row. This works because GravarNaLegenda places a row's header and copies at the
            // same Y.
            var pontoReplica = (replica.Location as LocationPoint)?.Point.Y ?? 0.0;
            // This collects every family instance in the legend view, not only markers, so the tag
            // copies are deleted and moved together with their headers.
            var outrasReplicas = new FilteredElementCollector(d, legenda.Id)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .ToList();

            var apagar = new List<ElementId>();
            var mover = new List<ElementId>();

            foreach (var r in outrasReplicas)
            {
                var ponto = (r.Location as LocationPoint)?.Point.Y ?? double.NaN;
                if (double.IsNaN(ponto))
                {
                    continue;
                }

                var delta = ponto - pontoReplica;
                // Example: with the header at Y -1.6, an instance at -1.5 is deleted. Instances at
                // -3.2 and below move up by 1.6, and rows above stay where they are.
                if (Math.Abs(delta) < 0.8)
                {
                    apagar.Add(r.Id);
                }
                else if (ponto < pontoReplica - 0.8)
                {
                    mover.Add(r.Id);
                }
            }

            if (apagar.Count > 0)
            {
                d.Delete(apagar);
            }

            if (mover.Count > 0)
            {
                try
                {
                    ElementTransformUtils.MoveElements(d, mover, new XYZ(0.0, EspacamentoVertical, 0.0));
                }
                catch
                {
                    // Reposicionamento é cosmético; ignora falhas.
                }
            }
        }

        /// <summary>
        /// Próximo índice alfabético (A, B, …, Z, AA, …) que ainda não exista em
        /// nenhuma placa da família de legenda.
        /// </summary>
        public static string ProximoIndice(Document doc)
        {
            // Letters are collected from every marker in the document, including legend headers,
            // and compared case-insensitively.
            var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in ObterPlacas(doc))
            {
                var valor = r.LookupParameter(ParamDescricao)?.AsString();
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    existentes.Add(valor.Trim());
                }
            }

            // The loop has no upper bound. It returns the first unused letter in sequence, so with
            // A, B and D present the result is C. Because renumbering keeps letters contiguous,
            // this is normally the letter after the last one.
            for (var i = 0; ; i++)
            {
                var candidato = IndiceParaLetras(i);
                if (!existentes.Contains(candidato))
                {
                    return candidato;
                }
            }
        }

        /// <summary>Converte índice 0-based em letras estilo Excel: 0=A … 25=Z, 26=AA …</summary>
        private static string IndiceParaLetras(int indiceZeroBased)
        {
            // Bijective base-26 conversion. Example: 27 gives n 28, remainder 1 gives 'B', then n
            // 1 and remainder 0 gives 'A', so the result is "AB".
            var resultado = string.Empty;
            var n = indiceZeroBased + 1;
            while (n > 0)
            {
                var resto = (n - 1) % 26;
                var letra = (char)('A' + resto);
                resultado = letra + resultado;
                n = (n - 1) / 26;
            }

            return resultado;
        }

        /// <summary>
        /// Inverte <see cref="IndiceParaLetras(int)"/>: "A"=0, "Z"=25, "AA"=26. Retorna -1 em entrada
        /// inválida (vazia ou contendo caracteres fora de A–Z).
        /// </summary>
        private static int LetrasParaIndice(string indice)
        {
            // Example: "ab" is trimmed and upper-cased, then n becomes 1, then 1*26+2 = 28, so 27
            // is returned. Any character outside A–Z gives -1.
            if (string.IsNullOrWhiteSpace(indice))
            {
                return -1;
            }

            var n = 0;
            var s = indice.Trim().ToUpperInvariant();
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c < 'A' || c > 'Z')
                {
                    return -1;
                }

                n = n * 26 + (c - 'A' + 1);
            }

            return n - 1;
        }

        /// <summary>
        /// Shifts down by one letter every marker whose letter is after the removed one. Markers
        /// whose parameter isn't valid letters give -1 and are left unchanged.
        /// </summary>
        private static void RenumerarPlacas(Document d, int indiceRemovidoZeroBased)
        {
            if (indiceRemovidoZeroBased < 0)
            {
                return;
            }

            // The markers are copied into a list before any parameter is changed, so the edits
            // don't run during the live collector enumeration.
            foreach (var placa in new List<FamilyInstance>(ObterPlacas(d)))
            {
                var v = LetrasParaIndice(placa.LookupParameter(ParamDescricao)?.AsString());
                if (v <= indiceRemovidoZeroBased)
                {
                    continue;
                }

                DefinirParametro(placa, ParamDescricao, IndiceParaLetras(v - 1));
            }
        }

        // ---------------------------------------------------------------------
        // Reset
        // ---------------------------------------------------------------------

        public static void ResetarSimplificacoes(
            Document doc,
            out int indicesRemovidos,
            out int tagsReexibidas)
        {
            // Tags are unhidden first, then markers are deleted. The number returned counts only
            // tags that were actually hidden and successfully unhidden.
            tagsReexibidas = ReexibirTagsFiacao(doc);

            // Every instance of the legend family in the document is counted and deleted,
            // plan-view markers and legend headers alike.
            var placas = ObterPlacas(doc).Select(r => r.Id).ToList();
            indicesRemovidos = placas.Count;
            if (placas.Count > 0)
            {
                try
                {
                    doc.Delete(placas);
                }
                catch
                {
                    // Ignora caso algum elemento seja protegido.
                }
            }

            // Deleting the legend view also removes the tag copies placed in it. A fresh view is
            // created from the seed legend on the next simplification.
            var legenda = CircuitExport.SingleLineDiagramViews.FindViewByName(doc, NomeLegendView);
            if (legenda != null)
            {
                try
                {
                    doc.Delete(legenda.Id);
                }
                catch
                {
                    // Ignora caso falhe.
                }
            }
        }

        /// <summary>
        /// Unhides every hidden wiring tag in every view and returns how many were unhidden.
        /// </summary>
        private static int ReexibirTagsFiacao(Document d)
        {
            var total = 0;
            // Tags are grouped by owner view because HideElements and UnhideElements act on one
            // view at a time. Tags whose owner id doesn't resolve to a View are skipped.
            var grupos = new FilteredElementCollector(d)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                .Cast<FamilyInstance>()
                .Where(fi => fi.Symbol?.Family != null
                    && fi.Symbol.Family.Name.Equals(
                        "Fiação Geral_NB_Tools",
                        StringComparison.OrdinalIgnoreCase))
                .GroupBy(fi => fi.OwnerViewId);

            foreach (var grupo in grupos)
            {
                if (d.GetElement(grupo.Key) is not View view)
                {
                    continue;
                }

                var idsParaUnhide = grupo
                    .Where(fi =>
                    {
                        try
                        {
                            // An element that throws when its visibility is checked is treated as
                            // not hidden and left as it is.
                            return fi.IsHidden(view);
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .Select(fi => fi.Id)
                    .ToList();

                if (idsParaUnhide.Count == 0)
                {
                    continue;
                }

                try
                {
                    view.UnhideElements(idsParaUnhide);
                    // The count grows only when the unhide call for the whole view succeeds. A
                    // failed view contributes nothing to the total.
                    total += idsParaUnhide.Count;
                }
                catch
                {
                    // Continua mesmo se uma view falhar.
                }
            }

            return total;
        }

        private static IEnumerable<FamilyInstance> ObterPlacas(Document d)
        {
            return new FilteredElementCollector(d)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi => fi.Symbol?.Family != null
                    && fi.Symbol.Family.Name.Equals(
                        FamiliaLegenda,
                        StringComparison.OrdinalIgnoreCase));
        }

        // ---------------------------------------------------------------------
        // Storage local dos UniqueIds ocultos por placa
        // ---------------------------------------------------------------------

        private static readonly Guid ExtensaoCampoGuid
                = new Guid("C4E1B07A-9D52-4F38-AA61-1E7C5B9D3A20");

        /// <summary>
        /// The schema is looked up by its GUID and built only when it isn't registered yet in the
        /// session. Its single string field holds the hidden UniqueIds.
        /// </summary>
        private static Schema ObterSchema()
        {
            var schema = Schema.Lookup(ExtensaoCampoGuid);
            if (schema != null)
            {
                return schema;
            }

            var builder = new SchemaBuilder(ExtensaoCampoGuid);
            builder.SetSchemaName("BrasaVoTagsOcultasIndice");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("BrasaVo");
            builder.AddSimpleField(CampoTagsOcultas, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Joins the UniqueIds with ';' after dropping empty ones. SetEntity replaces any entity of
        /// this schema already on the marker.
        /// </summary>
        private static void GravarTagsOcultas(Element placa, IEnumerable<string> uniqueIds)
        {
            try
            {
                var entity = new Entity(ObterSchema());
                entity.Set<string>(
                    CampoTagsOcultas,
                    string.Join(";", uniqueIds.Where(id => !string.IsNullOrEmpty(id))));
                placa.SetEntity(entity);
            }
            catch
            {
                // Silencia falhas de storage para não derrubar o botão.
            }
        }

        /// <summary>
        /// Returns null when the schema isn't registered, the marker has no valid entity, or
        /// reading fails. Returns an empty list when the stored text is empty. ReverterTrecho
        /// treats both cases the same way and falls back to a geometric search.
        /// </summary>
        private static List<string> LerTagsOcultas(Element placa)
        {
            var schema = Schema.Lookup(ExtensaoCampoGuid);
            if (schema == null)
            {
                return null;
            }

            try
            {
                var entity = placa.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    return null;
                }

                var raw = entity.Get<string>(CampoTagsOcultas);
                return (raw ?? string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // Busca das tags de fiação e associação aos trechos
        // ---------------------------------------------------------------------

        private static List<FamilyInstance> ObterTagsFiacao(
            Document d,
            View view,
            bool porViewAtual = false)
        {
            // The view-based collector returns only elements visible in the view, while the
            // document-wide branch filtered by owner view also returns hidden ones. Either way,
            // only tags of the wiring family are kept.
            return (porViewAtual
                    ? new FilteredElementCollector(d)
                        .OfClass(typeof(FamilyInstance))
                        .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                        .Cast<FamilyInstance>()
                        .Where(r => r.OwnerViewId == view.Id)
                    : new FilteredElementCollector(d, view.Id)
                        .OfClass(typeof(FamilyInstance))
                        .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                        .Cast<FamilyInstance>())
                .Where(r => r.Symbol?.Family != null
                    && r.Symbol.Family.Name.Equals(
                        "Fiação Geral_NB_Tools",
                        StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Associa cada tag ao trecho mais próximo (desempatando pela orientação)
        // e devolve as que pertencem ao trecho informado.
        private static List<FamilyInstance> ObterTagsDoTrecho(
            Document d,
            View view,
            List<Conduit> trecho,
            List<List<Conduit>> todosTrechos,
            bool porViewAtual = false)
        {
            List<FamilyInstance> resultado = new List<FamilyInstance>();
            var candidatos = ObterTagsFiacao(d, view, porViewAtual);
            if (candidatos.Count == 0)
            {
                return resultado;
            }

            var segmentosPorTrecho = todosTrechos.Select(ObterSegmentos).ToList();

            var trechoPrincipalIdx = -1;
            for (var i = 0; i < todosTrechos.Count; i++)
            {
                if (ReferenceEquals(todosTrechos[i], trecho))
                {
                    trechoPrincipalIdx = i;
                    break;
                }
            }

            if (trechoPrincipalIdx < 0)
            {
                return resultado;
            }

            var rotacoesPorTrecho = segmentosPorTrecho
                .Select(RotacaoPrincipal)
                .ToList();

            foreach (var replica in candidatos)
            {
                var loc = replica.Location as LocationPoint;
                var pA = loc?.Point;
                if (pA == null)
                {
                    continue;
                }

                // Distances are taken to the closest conduit segment of each run, in XY only. Runs
                // with no usable segments get double.MaxValue.
                var distanciaMinima = double.MaxValue;
                var distanciasPorTrecho = new double[segmentosPorTrecho.Count];
                for (var i = 0; i < segmentosPorTrecho.Count; i++)
                {
                    var d2 = DistanciaAoTrecho(segmentosPorTrecho[i], pA);
                    distanciasPorTrecho[i] = d2;
                    if (d2 < distanciaMinima)
                    {
                        distanciaMinima = d2;
                    }
                }

                // Among runs within 1.5 of the nearest one, the run whose main direction is
                // closest to the tag's rotation wins. Without a rotation every gap is 0, and the
                // first qualifying run in list order wins.
                var temCurva = TentarObterRotacao(loc, out var rotacao);
                var melhorTrechoIdx = -1;
                var melhorDistanciaRotacao = double.MaxValue;
                for (var i = 0; i < distanciasPorTrecho.Length; i++)
                {
                    if (distanciasPorTrecho[i] > distanciaMinima + 1.5)
                    {
                        continue;
                    }

                    var distanciaRotacao = temCurva
                        ? DiferencaAngular(rotacao, rotacoesPorTrecho[i])
                        : 0.0;

                    // The 1e-6 margin makes near-equal angle gaps keep the earlier run rather than
                    // flip-flopping on rounding.
                    if (distanciaRotacao < melhorDistanciaRotacao - 1e-6)
                    {
                        melhorDistanciaRotacao = distanciaRotacao;
                        melhorTrechoIdx = i;
                    }
                }

                if (melhorTrechoIdx == trechoPrincipalIdx)
                {
                    resultado.Add(replica);
                }
            }

            return resultado;
        }

        private static List<FamilyInstance> ObterTagsDoLog(
            Document d,
            View view,
            List<Conduit> trecho,
            FiacaoLogTrecho logTrecho,
            bool porViewAtual = false)
        {
            // Matches each logged circuit to one tag. A tag qualifies when its circuit number and
            // wire composition are equal, and the qualifying tag nearest the run is chosen.
            var resultado = new List<FamilyInstance>();
            if (logTrecho?.Circuitos == null || logTrecho.Circuitos.Count == 0)
            {
                return resultado;
            }

            var candidatos = ObterTagsFiacao(d, view, porViewAtual);
            if (candidatos.Count == 0)
            {
                return resultado;
            }

            var segmentos = ObterSegmentos(trecho);
            var vinculados = new HashSet<ElementId>();

            foreach (var circuito in logTrecho.Circuitos)
            {
                FamilyInstance melhor = null;
                var menorDistancia = double.MaxValue;

                foreach (var candidato in candidatos)
                {
                    // A tag already claimed by an earlier circuit is skipped. Two identical logged
                    // circuits therefore get two distinct tags, and a circuit with no free match
                    // adds nothing.
                    if (vinculados.Contains(candidato.Id))
                    {
                        continue;
                    }

                    var numero = candidato.LookupParameter("N_Circuito")?.AsString()?.Trim();
                    if (!string.Equals(numero, circuito.NumeroCircuito?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var composicao = ObterComposicao(candidato);
                    if (!string.Equals(composicao, circuito.Composicao, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var p = (candidato.Location as LocationPoint)?.Point;
                    if (p == null)
                    {
                        continue;
                    }

                    var distancia = DistanciaAoTrecho(segmentos, p);
                    if (distancia < menorDistancia)
                    {
                        menorDistancia = distancia;
                        melhor = candidato;
                    }
                }

                if (melhor != null)
                {
                    vinculados.Add(melhor.Id);
                    resultado.Add(melhor);
                }
            }

            return resultado;
        }

        /// <summary>
        /// Builds a composition string from the wire counts, for example fase 2, neutro 1, retorno
        /// 0 and terra 1 give "FFNT". Missing or non-integer parameters count as 0, and negative
        /// values are clamped to 0.
        /// </summary>
        private static string ObterComposicao(FamilyInstance replica)
        {
            int Param(string nome)
            {
                var p = replica.LookupParameter(nome);
                return (p != null && p.StorageType == StorageType.Integer)
                    ? Math.Max(0, p.AsInteger())
                    : 0;
            }

            return new string('F', Param("N_Fase"))
                + new string('N', Param("N_Neutro"))
                + new string('R', Param("N_Retorno"))
                + new string('T', Param("N_Terra"));
        }

        /// <summary>
        /// Returns false, with rotation 0, when there is no location point or reading its rotation
        /// throws.
        /// </summary>
        private static bool TentarObterRotacao(LocationPoint loc, out double rotacao)
        {
            rotacao = 0.0;
            if (loc == null)
            {
                return false;
            }

            try
            {
                rotacao = NormalizarRotacao(loc.Rotation);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the angle of the longest segment in XY, using squared lengths for the comparison.
        /// A run with no segments yields 0.
        /// </summary>
        private static double RotacaoPrincipal(List<(XYZ A, XYZ B)> segmentos)
        {
            var melhorComprimento = -1.0;
            var melhorRotacao = 0.0;

            foreach (var (a, b) in segmentos)
            {
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var comprimento = dx * dx + dy * dy;
                if (comprimento > melhorComprimento)
                {
                    melhorComprimento = comprimento;
                    melhorRotacao = Math.Atan2(dy, dx);
                }
            }

            return NormalizarRotacao(melhorRotacao);
        }

        private static double NormalizarRotacao(double rotacao)
        {
            // Só a orientação da curva importa aqui: elementos alinhados ao
            // mesmo segmento podem ter rotações equivalentes como 0 e 180°.
            // Normaliza em [0, 180°).
            const double Meia = Math.PI;
            // Examples: -π/4 becomes 3π/4, and 3π/2 becomes π/2.
            var resultado = rotacao % Meia;
            if (resultado < 0)
            {
                resultado += Meia;
            }

            return resultado;
        }

        /// <summary>
        /// Smallest gap between two undirected orientations, in [0, π/2]. For example, 10° and 170°
        /// give 160°, folded to 20°.
        /// </summary>
        private static double DiferencaAngular(double a, double b)
        {
            var d = Math.Abs(a - b) % Math.PI;
            return d > Math.PI / 2.0 ? Math.PI - d : d;
        }

        /// <summary>
        /// Conduits without a curve location are left out. Only the end points are kept, so curved
        /// conduits are treated as straight chords.
        /// </summary>
        private static List<(XYZ A, XYZ B)> ObterSegmentos(List<Conduit> trecho)
        {
            return trecho
                .Select(c => (c.Location as LocationCurve)?.Curve)
                .Where(c => c != null)
                .Select(c => (c.GetEndPoint(0), c.GetEndPoint(1)))
                .ToList();
        }

        private static double DistanciaAoTrecho(List<(XYZ A, XYZ B)> segmentos, XYZ p)
        {
            if (segmentos == null || segmentos.Count == 0)
            {
                return double.MaxValue;
            }

            var melhor = double.MaxValue;
            foreach (var (a, b) in segmentos)
            {
                var d = DistanciaPontoSegmento(p, a, b);
                if (d < melhor)
                {
                    melhor = d;
                }
            }

            return melhor;
        }

        /// <summary>
        /// 2D distance from a point to a segment, with the projection clamped to the ends. Example:
        /// a (0,0), b (10,0), p (12,3) gives t 1.2, clamped to 1, so the distance is √13 ≈ 3.61. A
        /// segment shorter than 1e-6 is treated as point a.
        /// </summary>
        private static double DistanciaPontoSegmento(XYZ p, XYZ a, XYZ b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var px = p.X - a.X;
            var py = p.Y - a.Y;

            var lenSq = dx * dx + dy * dy;
            var t = lenSq < 1e-12 ? 0.0 : (px * dx + py * dy) / lenSq;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;

            var projX = a.X + t * dx;
            var projY = a.Y + t * dy;
            var ex = p.X - projX;
            var ey = p.Y - projY;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        // Resolve (e cria se necessário, duplicando uma legenda semente)
        // a view "Legenda Fiação" exclusiva dessa ferramenta.
        private static View ObterOuCriarLegendView(Document d)
        {
            var dedicada = CircuitExport.SingleLineDiagramViews.FindViewByName(d, NomeLegendView);
            if (dedicada != null)
            {
                return dedicada;
            }

            // With ViewDuplicateOption.Duplicate, only the view is copied, without its
            // view-specific annotations. The copy therefore starts empty except for what the
            // legend itself holds. Returns null when no seed legend exists or duplication fails.
            var semente = CircuitExport.SingleLineDiagramViews.FindAlternateView(d, ElementId.InvalidElementId);
            if (semente == null)
            {
                return null;
            }

            var duplicataId = semente.Duplicate(ViewDuplicateOption.Duplicate);
            if (duplicataId == ElementId.InvalidElementId)
            {
                return null;
            }

            var duplicata = d.GetElement(duplicataId) as View;
            if (duplicata == null)
            {
                return null;
            }

            // Renaming lets EncontrarLegendPorNome find this view on later calls.
            duplicata.Name = NomeLegendView;
            return duplicata;
        }

        private static void GravarNaLegenda(
            Document d,
            View legenda,
            FamilySymbol symbol,
            string indice,
            List<FamilyInstance> replicas)
        {
            var existentes = new FilteredElementCollector(d, legenda.Id)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi => fi.Symbol?.Family != null
                    && fi.Symbol.Family.Name.Equals(
                        FamiliaLegenda,
                        StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The first row goes at Y 0. Each later row goes 1.6 below the lowest existing header,
            // for example -1.6 and then -3.2.
            var baseY = BaseLegendaY;
            if (existentes.Count > 0)
            {
                baseY = existentes.Min(e => (e.Location as LocationPoint)?.Point.Y ?? 0.0)
                    - EspacamentoVertical;
            }

            var pPlaca = new XYZ(0.0, baseY, 0.0);
            var placa = d.Create.NewFamilyInstance(pPlaca, symbol, legenda);
            DefinirParametro(placa, ParamDescricao, indice);

            // Ordena as réplicas pela posição (X, depois Y).
            var replicasOrdenadas = replicas
                .Where(r => r.Symbol != null)
                .OrderBy(r => (r.Location as LocationPoint)?.Point.X ?? 0.0)
                .ThenBy(r => (r.Location as LocationPoint)?.Point.Y ?? 0.0)
                .ToList();

            if (replicasOrdenadas.Count == 0)
            {
                return;
            }

            // Cria shapes de uma vez, todos na mesma linha da base, e só então
            // os reposiciona lado a lado — assim o tamanho observado deles
            // coincide com o tamanho que aparecerá na legenda.
            var shapes = new List<FamilyInstance>(replicasOrdenadas.Count);
            foreach (var replica in replicasOrdenadas)
            {
                var symbolReplica = replica.Symbol;
                // Each tag's own symbol must also be active before instances of it can be placed.
                if (!symbolReplica.IsActive)
                {
                    symbolReplica.Activate();
                    d.Regenerate();
                }

                var pShape = new XYZ(RecuoHorizontal, baseY, 0.0);
                var shape = d.Create.NewFamilyInstance(
                    pShape,
                    symbolReplica,
                    legenda);

                CopiarParametros(replica, shape);
                shapes.Add(shape);
            }

            // A single regenerate after creating all copies lets their bounding boxes reflect the
            // copied parameters before any widths are measured.
            d.Regenerate();

            var deslocamento = 0.0;
            foreach (var shape in shapes)
            {
                var bb = shape.get_BoundingBox(legenda);
                double esquerda;
                double larguraEfetiva;
                if (bb != null)
                {
                    larguraEfetiva = Math.Max(bb.Max.X - bb.Min.X, 1e-6);
                    esquerda = bb.Min.X - RecuoHorizontal;
                }
                else
                {
                    larguraEfetiva = TextHRef;
                    esquerda = -TextHRef / 2.0;
                }

                // The delta works out to deslocamento - bb.Min.X + RecuoHorizontal, which puts
                // each copy's left edge at RecuoHorizontal + deslocamento. Example: widths 0.5 and
                // 0.7 give left edges 0.9 and 1.4.
                var delta = new XYZ(
                    RecuoHorizontal + deslocamento - esquerda - RecuoHorizontal,
                    0.0,
                    0.0);

                if (delta.GetLength() > 1e-9)
                {
                    ElementTransformUtils.MoveElement(d, shape.Id, delta);
                }

                deslocamento += larguraEfetiva;
            }
        }

        /// <summary>
        /// The perpendicular is flipped to point toward +X, or toward +Y when it is nearly vertical
        /// in plan. A run along X therefore gets (0,1), a run along Y gets (1,0) whichever way it
        /// was drawn, and a near-vertical run falls back to (0,1).
        /// </summary>
        private static XYZ DirecaoPerpendicular(Curve curve)
        {
            var direcao = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();

            var dirXy = new XYZ(direcao.X, direcao.Y, 0.0);
            var dirBase = dirXy.GetLength() < 1e-3
                ? new XYZ(1.0, 0.0, 0.0)
                : dirXy.Normalize();

            var perp = new XYZ(-dirBase.Y, dirBase.X, 0.0);
            if (Math.Abs(perp.X) > 1e-3)
            {
                return perp.X >= 0.0
                    ? perp
                    : new XYZ(-perp.X, -perp.Y, 0.0);
            }

            return perp.Y >= 0.0
                ? perp
                : new XYZ(-perp.X, -perp.Y, 0.0);
        }

        /// <summary>
        /// Only instances that are AnnotationSymbols get a leader. The document is regenerated
        /// before the leaders are read back, and the last leader in the list is the one
        /// repositioned.
        /// </summary>
        private static void AdicionarLeader(Document d, FamilyInstance placa, XYZ posPlaca, XYZ midTrecho)
        {
            try
            {
                var ann = placa as AnnotationSymbol;
                if (ann == null)
                {
                    return;
                }

                ann.addLeader();
                d.Regenerate();

                var leaders = ann.GetLeaders();
                if (leaders == null || leaders.Count == 0)
                {
                    return;
                }

                var leader = leaders[leaders.Count - 1];
                // The end and elbow are both set to the run's midpoint at the marker's Z, which
                // gives a single straight leader segment.
                var fim = new XYZ(midTrecho.X, midTrecho.Y, posPlaca.Z);
                leader.End = fim;
                leader.Elbow = fim;
            }
            catch
            {
                // Silencia falhas inesperadas do leader.
            }
        }

        // ---------------------------------------------------------------------
        // Cópia de parâmetros da réplica original para o shape correspondente
        // ---------------------------------------------------------------------

        private static void CopiarParametros(FamilyInstance replica, FamilyInstance shape)
        {
            foreach (var nome in ParametrosFiosInteiros)
            {
                var p = replica.LookupParameter(nome);
                if (p == null)
                {
                    continue;
                }

                if (p.StorageType == StorageType.Integer)
                {
                    DefinirParametroInteiro(shape, nome, p.AsInteger());
                }
            }

            foreach (var nome in ParametrosReplicaAnotacao)
            {
                var p = replica.LookupParameter(nome);
                if (p == null)
                {
                    continue;
                }

                if (p.StorageType == StorageType.String)
                {
                    // Integer sources are sent as text too. DefinirParametro parses that text back
                    // into an integer when the target parameter stores integers.
                    DefinirParametro(shape, nome, p.AsString() ?? string.Empty);
                }
                else if (p.StorageType == StorageType.Integer)
                {
                    DefinirParametro(shape, nome, p.AsInteger().ToString());
                }
            }
        }

        /// <summary>
        /// Writes only to an existing, writable integer parameter. Any other case is ignored
        /// without an error.
        /// </summary>
        private static void DefinirParametroInteiro(FamilyInstance shape, string paramName, int valor)
        {
            var p = shape.LookupParameter(paramName);
            if (p == null || p.IsReadOnly)
            {
                return;
            }

            if (p.StorageType == StorageType.Integer)
            {
                p.Set(valor);
            }
        }

        /// <summary>
        /// Example: "12" written to an integer parameter sets 12, while "A" is ignored. Parameters
        /// of other storage types and read-only parameters are never changed.
        /// </summary>
        private static void DefinirParametro(FamilyInstance shape, string paramName, string valor)
        {
            var p = shape.LookupParameter(paramName);
            if (p == null || p.IsReadOnly)
            {
                return;
            }

            if (p.StorageType == StorageType.String)
            {
                p.Set(valor);
            }
            else if (p.StorageType == StorageType.Integer
                     && int.TryParse(valor, out var n))
            {
                p.Set(n);
            }
        }

        /// <summary>
        /// Returns the first symbol found of the legend family, whichever type that is, or null
        /// when the family isn't loaded.
        /// </summary>
        private static FamilySymbol ObterSymbolLegenda(Document d)
        {
            return new FilteredElementCollector(d)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family != null
                    && s.Family.Name.Equals(FamiliaLegenda, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prefers the longest conduit that is close to level, where the chord direction has |Z|
        /// below 0.3. Otherwise it uses the longest conduit of any slope. Both outputs are null
        /// when no conduit has a curve location.
        /// </summary>
        private static Curve ObterCurvaPrincipal(List<Conduit> trecho, out Conduit principal)
        {
            principal = null;

            Curve cabo = null;
            Curve qualquer = null;
            Conduit caboPrincipal = null;
            Conduit qualquerPrincipal = null;
            var melhorComprimentoCabo = -1.0;
            var melhorComprimentoQualquer = -1.0;

            foreach (var conduit in trecho)
            {
                var curve = (conduit.Location as LocationCurve)?.Curve;
                if (curve == null)
                {
                    continue;
                }

                if (curve.Length > melhorComprimentoQualquer)
                {
                    melhorComprimentoQualquer = curve.Length;
                    qualquer = curve;
                    qualquerPrincipal = conduit;
                }

                var direcao = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                if (Math.Abs(direcao.Z) < 0.3 && curve.Length > melhorComprimentoCabo)
                {
                    melhorComprimentoCabo = curve.Length;
                    cabo = curve;
                    caboPrincipal = conduit;
                }
            }

            principal = caboPrincipal ?? qualquerPrincipal;
            return cabo ?? qualquer;
        }

        /// <summary>
        /// Distance between two points in plan, ignoring Z.
        /// </summary>
        private static double DistanciaXY(XYZ a, XYZ b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
