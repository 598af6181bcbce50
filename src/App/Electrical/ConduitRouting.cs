/*
 * Builds a conduit run in a Revit document from a path of straight segments and reports the
 * outcome in a RouteResult. RouteConduits simplifies the path, creates one conduit per segment
 * with the given type, level and diameter, then hands the conduits to ConnectConduitSegments. For
 * each pair of neighbouring conduits, that method tries an elbow at their shared point and falls
 * back to a direct link plus a second elbow attempt on the nearest free connectors. Finally the
 * run's ends are linked to the optional box connectors, and a link is kept only if
 * ConduitEndFullyConnected accepts its position and direction. The conduit list and the simplified
 * path's segments share indices throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using FenbeLio.Core;

namespace App.Electrical
{
    /// <summary>
    /// Construção de rotas de eletroduto com conexão automática de conectores.
    /// </summary>
    public static class ConduitRouting
    {
        // ── Tolerâncias geométricas ───────────────────────────────────────────
        private const double TolerDist = 0.01;    // ~3 mm em pés (conectores coincidentes)
        /// <summary>
        /// At 0.02 ft this is twice TolerDist, so a box link may have a slightly larger gap than
        /// the one FindConnectorAt accepts at a junction.
        /// </summary>
        private const double TolerMax  = 0.02;    // ~6 mm — distância máxima para validar a conexão ao box
        /// <summary>
        /// For unit vectors a dot product of -0.95 is an angle of about 162°, so the two directions
        /// may be up to about 18° away from exactly opposite.
        /// </summary>
        private const double TolerDot  = -0.95;   // DotProduct ≤ -0.95 → direções opostas

        // ────────────────────────────────────────────────────────────────────
        // Métodos principais de construção
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Cria os segmentos do caminho como Conduit Revit, conecta os segmentos
        /// adjacentes via NewElbowFitting() e tenta conectar os conectores aos
        /// boxes nas extremidades.
        /// </summary>
        public static RouteResult RouteConduits(
            Document doc,
            SegmentPath rota,
            ElementId tipoConduit,
            Connector connInicio,   // nullable
            Connector connFim,      // nullable
            ElementId nivelId,
            double diametro)
        {
            // An invalid level stops the method before any element is created: Success is false,
            // the id list is empty and SegmentsConnected stays true.
            if (nivelId == ElementId.InvalidElementId)
                return new RouteResult(false, null,
                    "Nenhum conduíte encontrado.",
                    false, false, true);

            // From here on only the returned path is used, so segment endpoints, junction points
            // and end points all come from it and line up index by index with the conduits created
            // below.
            rota = rota.Simplify();

            // ── Criar um conduit por segmento ────────────────────────────────
            var ids     = new List<ElementId>();
            // Parallel to ids and to rota.Segments: ConnectConduitSegments assumes comps[i] was
            // built from rota.Segments[i].
            var conduit = new List<Conduit>();

            foreach (var seg in rota.Segments())
            {
                Conduit c;
                try
                {
                    // Any exception ends the whole route with Success false and the failing
                    // segment's coordinates, formatted to two decimals in internal units. Conduits
                    // already created in this call stay in the document, and their ids are not
                    // returned.
                    c = Conduit.Create(doc, nivelId, seg.Start(), seg.End(), tipoConduit);
                }
                catch (Exception ex)
                {
                    return new RouteResult(
                        false, null,
                        $"Falha ao criar segmento " +
                        $"({seg.Start().X:F2}, {seg.Start().Y:F2}) → " +
                        $"({seg.End().X:F2}, {seg.End().Y:F2}): {ex.Message}",
                        false, false, true);
                }
                ids.Add(c.Id);
                // Parameter.Set on a length takes Revit internal units (feet), so the diameter
                // must already be converted by the caller.
                c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set(diametro);
                conduit.Add(c);
            }

            // ── Conexões entre segmentos ─────────────────────────────────────
            bool hasElbows = ConnectConduitSegments(doc, conduit, rota);

            // ── Conectar aos boxes das extremidades ──────────────────────────
            bool boxIni  = false, boxFim  = false;
            // This is false only when the simplified path has no segments; then both box flags
            // stay false and Success is still true with an empty id list.
            if (conduit.Count > 0)
            {
                if (connInicio is not null)
                {
                    // The path's first point only ranks candidate connectors by distance. The
                    // single-conduit attempt runs first, and the all-conduits attempt runs only if
                    // it fails.
                    XYZ ptIni = rota.Segments()[0].Start();
                    // 1ª tentativa: conectores do primeiro eletroduto; depois, de todos
                    boxIni = TryConnectToConector(conduit.First(), ptIni, connInicio)
                          || TryConnectToConector(conduit,          ptIni, connInicio);
                }
                if (connFim is not null)
                {
                    // ^1 is the last segment, so ptFim is the far end of the run.
                    XYZ ptFim = rota.Segments()[^1].End();
                    boxFim = TryConnectToConector(conduit.Last(), ptFim, connFim)
                          || TryConnectToConector(conduit,         ptFim, connFim);
                }
            }

            // Success is true even when joints or box links failed; callers must read the three
            // flags to know how complete the run is.
            return new RouteResult(true, ids, null, boxIni, boxFim, hasElbows);
        }

        // ── Conexão dos segmentos entre si ───────────────────────────────────

        /// <summary>
        /// Conecta as pontas adjacentes dos segmentos via NewElbowFitting().
        /// Retorna false se alguma junção ficou sem fitting (unfitted corner).
        /// </summary>
        private static bool ConnectConduitSegments(Document doc, List<Conduit> comps, SegmentPath rota)
        {
            // With zero or one conduit there is no joint, which counts as all fitted.
            if (comps.Count < 2) return true;

            bool allFitted = true;
            for (int i = 0; i < comps.Count - 1; i++)
            {
                // The end of segment i is taken as the joint, which the next segment is expected
                // to start from.
                XYZ junctionPt = rota.Segments()[i].End();
                // A free connector within TolerDist of the joint is preferred. Otherwise the first
                // free connector in enumeration order is used, which may be the conduit's far end.
                Connector? connCurr = FindConnectorAt(comps[i],     junctionPt) ?? FirstUnconnected(comps[i]);
                Connector? connNext = FindConnectorAt(comps[i + 1], junctionPt) ?? FirstUnconnected(comps[i + 1]);
                // A joint without a usable connector on either side is counted as unfitted and
                // skipped.
                if (connCurr is null || connNext is null) { allFitted = false; continue; }

                // Measured before any linking, and used only to decide below whether a second bend
                // attempt is worth making.
                double dist = connCurr.Origin.DistanceTo(connNext.Origin);

                // Tenta NewElbowFitting mesmo com leve desalinhamento.
                try { doc.Create.NewElbowFitting(connCurr, connNext); } catch { }
                // Exceptions from NewElbowFitting are swallowed, so success is judged afterwards
                // by whether either connector now refers to a conduit fitting.
                if (IsPartOfFitting(doc, connCurr, connNext)) continue;

                // Sem fitting: conecta diretamente e tenta a curva com os conectores livres.
                try { connCurr.ConnectTo(connNext); } catch { }
                // AddCurvedBend runs only when the direct ConnectTo did not link the joint
                // connectors, and it only pairs the connectors that remain free. Its result is
                // not used here.
                if (dist > TolerDist && !connCurr.IsConnected) AddCurvedBend(doc, comps[i], comps[i + 1]);
                // This check covers only the joint's two connectors, so a fitting left on
                // comps[i] by the previous joint does not make this joint count as fitted.
                if (!IsPartOfFitting(doc, connCurr, connNext))
                    allFitted = false;
            }
            // False if at least one joint ended with no fitting found by the checks above.
            return allFitted;
        }

        /// <summary>
        /// Verifica se algum dos dois conectores está ligado a uma conexão de eletroduto.
        /// </summary>
        private static bool IsPartOfFitting(Document doc, Connector c1, Connector c2)
        {
            // Regenerating first makes the check read the model as it stands after the elbow or
            // link just attempted.
            doc.Regenerate();
            return IsConnectorInFitting(c1) || IsConnectorInFitting(c2);
        }

        /// <summary>
        /// Verifica se algum dos dois eletrodutos está ligado a uma conexão de eletroduto.
        /// </summary>
        private static bool IsPartOfFitting(Document doc, Conduit c1, Conduit c2)
        {
            doc.Regenerate();
            return ConduitHasFitting(c1) || ConduitHasFitting(c2);
        }

        /// <summary>
        /// Verifica se um conector está conectado a uma conexão de eletroduto (cotovelo).
        /// </summary>
        private static bool IsConnectorInFitting(Connector conn)
        {
            try
            {
                // AllRefs lists the connectors this one is linked to; a link counts only if its
                // owner is in the conduit fitting category.
                foreach (Connector link in conn.AllRefs)
                {
                    Element elem = link.Owner;
                    // Owners without a category cannot be fittings and are skipped.
                    if (elem?.Category == null) continue;

                    if (elem.Category.Id.Value == (long)BuiltInCategory.OST_ConduitFitting)
                    {
                        return true;
                    }
                }
            }
            catch { }
            // Any exception while enumerating links is treated as not in a fitting.
            return false;
        }

        /// <summary>
        /// Verifica se algum dos conectores de um eletroduto está conectado a uma conexão de eletroduto.
        /// </summary>
        private static bool ConduitHasFitting(Conduit c)
        {
            // All connectors are checked, not only the one at a particular joint.
            foreach (Connector conn in c.ConnectorManager.Connectors)
            {
                if (IsConnectorInFitting(conn))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tenta criar a curva entre os conectores livres mais próximos de dois eletrodutos adjacentes.
        /// Usa NewElbowFitting e, em caso de falha, a conexão direta.
        /// </summary>
        private static bool AddCurvedBend(Document doc, Conduit c1, Conduit c2)
        {
            // Only connectors not yet linked take part, on each of the two conduits.
            var conns1 = c1.ConnectorManager.Connectors.Cast<Connector>().Where(c => !c.IsConnected).ToList();
            var conns2 = c2.ConnectorManager.Connectors.Cast<Connector>().Where(c => !c.IsConnected).ToList();

            var combos = new List<(Connector, Connector, double)>();
            foreach (var ca in conns1)
                foreach (var cb in conns2)
                    combos.Add((ca, cb, ca.Origin.DistanceTo(cb.Origin)));

            // The pairs are sorted by distance, so with two free ends on each conduit the four
            // pairs are tried nearest first.
            combos.Sort((x, y) => x.Item3.CompareTo(y.Item3));

            foreach (var (cca, ccb, _) in combos)
            {
                // Tenta aplicar NewElbowFitting (que cria uma conexão rígida e fitting No 3D/Vista 3D)
                try
                {
                    // The first pair that yields a non-null fitting ends the search.
                    var fittingAdded = doc.Create.NewElbowFitting(cca, ccb);
                    if (fittingAdded != null) 
                        return true;
                }
                catch { }

                // Em caso de falha, tenta conectar diretamente
                try { cca.ConnectTo(ccb); } catch { }
            }
            // Direct links made on failed attempts are not undone when every pair fails.
            return false;
        }

        // ── Helpers de conexão a boxes ───────────────────────────────────────

        /// <summary>
        /// Tenta conectar os conectores vagos do conduit, do mais próximo ao mais
        /// distante do ponto, ao conector do box.
        /// Retorna true se uma conexão foi feita e validada.
        /// </summary>
        private static bool TryConnectToConector(Conduit c, XYZ pt, Connector connTarget)
        {
            // A box connector that already has a link is not touched.
            if (connTarget.IsConnected) return false;   // box já ocupado → não tenta

            // Free connectors are tried closest to pt first, so the intended end of the conduit is
            // normally tried first.
            var candidates = c.ConnectorManager.Connectors.Cast<Connector>()
                .Where(conn => !conn.IsConnected)
                .OrderBy(conn => conn.Origin.DistanceTo(pt))
                .ToList();

            foreach (var conn in candidates)
            {
                // A connector that refuses the link is skipped.
                try { conn.ConnectTo(connTarget); } catch { continue; }
                if (ConduitEndFullyConnected(conn, connTarget)) return true;
                // A link that fails the position or direction test is removed, so the connector is
                // free again for later attempts and for the all-conduits overload.
                try { conn.DisconnectFrom(connTarget); } catch { }
            }
            return false;
        }

        /// <summary>
        /// Tenta conectar os conectores vagos de todos os conduits da lista, do mais
        /// próximo ao mais distante do ponto, ao conector alvo.
        /// Retorna true se uma conexão foi feita e validada.
        /// </summary>
        private static bool TryConnectToConector(
            List<Conduit> comps, XYZ pt, Connector connTarget)
        {
            if (connTarget.IsConnected) return false;

            // Free connectors of every conduit in the run are pooled, so the search is not limited
            // to the first or last conduit.
            var candidates = comps
                .SelectMany(c => c.ConnectorManager.Connectors.Cast<Connector>())
                .Where(conn => !conn.IsConnected)
                .OrderBy(conn => conn.Origin.DistanceTo(pt))
                .ToList();

            foreach (var conn in candidates)
            {
                try { conn.ConnectTo(connTarget); } catch { continue; }
                if (ConduitEndFullyConnected(conn, connTarget)) return true;
                try { conn.DisconnectFrom(connTarget); } catch { }
            }
            return false;
        }

        /// <summary>
        /// Verifica se dois conectores estão na mesma posição física (≤ TolerMax)
        /// E com direções apontando em sentidos opostos (DotProduct ≤ TolerDot).
        /// </summary>
        private static bool ConduitEndFullyConnected(Connector c1, Connector c2)
        {
            // A gap over TolerMax (0.02 ft) rejects the link regardless of direction.
            if (c1.Origin.DistanceTo(c2.Origin) > TolerMax) return false;

            XYZ dir1 = c1.CoordinateSystem.BasisZ;
            XYZ dir2 = c2.CoordinateSystem.BasisZ;

            // Directions are compared on the horizontal plane when both have a horizontal part.
            // For example, (0.6, 0, 0.8) and (-1, 0, 0) give a 3D dot of -0.6 and fail, but after
            // projection the dot is -1 and they pass.
            XYZ? denorm1 = Denormalize(dir1);
            XYZ? denorm2 = Denormalize(dir2);

            // If either direction is close to vertical, the full 3D dot product is used instead.
            return denorm1 != null && denorm2 != null
                ? denorm1.DotProduct(denorm2) <= TolerDot
                : dir1.DotProduct(dir2)       <= TolerDot;
        }

        /// <summary>
        /// Drops Z and normalizes what is left; returns null when the horizontal length is 0.001 or
        /// less, which marks a near-vertical direction.
        /// </summary>
        private static XYZ? Denormalize(XYZ v)
        {
            var projected = new XYZ(v.X, v.Y, 0);
            return projected.GetLength() > 0.001 ? projected.Normalize() : null;
        }

        // ── Helpers de busca de conector ─────────────────────────────────────

        private static Connector? FindConnectorAt(Conduit c, XYZ pt) =>
            c.ConnectorManager.Connectors.Cast<Connector>()
                .Where(conn => !conn.IsConnected && conn.Origin.DistanceTo(pt) < TolerDist)
                .OrderBy(conn => conn.Origin.DistanceTo(pt))
                .FirstOrDefault();

        /// <summary>
        /// Position is ignored: this returns whichever free connector the manager enumerates first.
        /// </summary>
        private static Connector? FirstUnconnected(Conduit c) =>
            c.ConnectorManager.Connectors.Cast<Connector>()
                .FirstOrDefault(conn => !conn.IsConnected);

        // ────────────────────────────────────────────────────────────────────
        // Tipos públicos
        // ────────────────────────────────────────────────────────────────────

        /// <summary>Resultado da construção de um eletroduto.</summary>
        public readonly struct RouteResult
        {
            private readonly bool _success, _startConnected, _endConnected, _segmentsConnected;
            private readonly IReadOnlyList<ElementId> _createdElementIds;
            private readonly string? _errorMessage;

            /// <summary>
            /// The defaults let a failure be built from just success and a message.
            /// </summary>
            public RouteResult(
                bool   success,
                IReadOnlyList<ElementId>? ids                         = null,
                string? failureReason                                  = null,
                bool   inicioConectadoAoBox                           = false,
                bool   fimConectadoAoBox                              = false,
                bool   allSegmentsFitted                              = true)
            {
                _success                  = success;
                // Null ids become an empty list, so CreatedElementIds is never null.
                _createdElementIds        = ids ?? new List<ElementId>();
                _errorMessage             = failureReason;
                _startConnected           = inicioConectadoAoBox;
                _endConnected             = fimConectadoAoBox;
                _segmentsConnected        = allSegmentsFitted;
            }

            public bool                         Success()            => _success;
            public IReadOnlyList<ElementId>     CreatedElementIds()  => _createdElementIds;
            public string?                      ErrorMessage()       => _errorMessage;
            /// <summary>True se o conector de início foi encontrado e as pontas
            /// foram conectadas fisicamente ao box de destino.</summary>
            public bool                         StartConnected()     => _startConnected;
            /// <summary>True se o conector de fim foi encontrado e as pontas
            /// foram conectadas fisicamente ao box de destino.</summary>
            public bool                         EndConnected()       => _endConnected;
            /// <summary>True se todos os segmentos intermediários conectaram via fitting.
            /// False indica curva sem fitting (unfitted corner).</summary>
            public bool                         SegmentsConnected()  => _segmentsConnected;
        }
    }
}
