/*
 * Builds a run of Revit cable trays along a SegmentPath and attaches its ends to equipment
 * connectors. RouteCableTrays simplifies the path and creates one tray per segment with the
 * requested size. It then rotates near-vertical pieces so their X basis follows a reference
 * direction, joins neighbouring pieces, and connects the first and last pieces to the given start
 * and end connectors. Joining and equipment connection share one rule: only connectors that are
 * not yet connected are candidates, so each step works with what the previous one left free. Only
 * an invalid type id or a failed tray creation gives an unsuccessful result; rotation, join and
 * connection failures are swallowed and surface only as false flags or unjoined pieces.
 */
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitExport
{
    public static class CableTrayRouter
    {
        /// <summary>Limiar de comprimento de vetor considerado "não-zero".</summary>
        private const double MinVectorLength = 1e-6;

        /// <summary>Tolerância de coincidência de extremidades, em pés (~0,3 mm).</summary>
        private const double EndpointTolerance = 0.001;

        /// <summary>Tolerância para o conector do equipamento, em pés (~3 mm).</summary>
        private const double EquipmentTolerance = 0.01;

        /// <summary>
        /// Resultado da criação de eletrocalha.
        /// </summary>
        public readonly struct RouteResult
        {
            /// <summary>
            /// A default-constructed instance skips the constructor, so its id list is null rather
            /// than empty.
            /// </summary>
            private readonly bool success;

            private readonly string errorMessage;

            private readonly IReadOnlyList<ElementId> elementIds;

            private readonly bool startConnected;

            private readonly bool endConnected;

            public bool Success() => this.success;

            public string ErrorMessage() => this.errorMessage;

            public IReadOnlyList<ElementId> ElementIds() => this.elementIds;

            /// <summary>
            /// Indica que o início do caminho foi conectado ao conector de origem.
            /// </summary>
            public bool StartConnected() => this.startConnected;

            /// <summary>
            /// Indica que o fim do caminho foi conectado ao conector de destino.
            /// </summary>
            public bool EndConnected() => this.endConnected;

            /// <summary>
            /// A null id list is replaced with an empty one, so every result built here, failures
            /// included, can be iterated without a null check.
            /// </summary>
            public RouteResult(
                bool sucesso,
                IReadOnlyList<ElementId> eletrocalhas_criadas = null,
                string mensagem = null,
                bool inicio_no_equipamento = false,
                bool fim_no_equipamento = false)
            {
                this.success = sucesso;
                this.elementIds = eletrocalhas_criadas ?? new List<ElementId>();
                this.errorMessage = mensagem;
                this.startConnected = inicio_no_equipamento;
                this.endConnected = fim_no_equipamento;
            }
        }

        /// <summary>
        /// Cria um trecho de eletrocalha para cada segmento do caminho simplificado, aplica
        /// largura e altura, orienta os trechos, une os consecutivos e conecta as extremidades
        /// aos conectores informados.
        /// Retorna os ids dos trechos criados para que possam ser selecionados em lote.
        /// </summary>
        public static RouteResult RouteCableTrays(
            Document doc,
            SegmentPath path,
            ElementId levelId,
            Connector startConnector,
            Connector endConnector,
            ElementId trayTypeId,
            double width,
            double height,
            XYZ referenceDirection = null)
        {
            // Checked before any document change, so an invalid type id leaves the model
            // untouched.
            if (trayTypeId == ElementId.InvalidElementId)
            {
                return new RouteResult(
                    sucesso: false,
                    mensagem: "Nenhum tipo de eletrocalha encontrado.");
            }

            // Only the simplified path is used from here on. trays[i] is built from its segment i,
            // and JoinSegments and the endpoint lookups rely on that index match, which holds
            // because any creation failure returns before the later steps.
            path = path.Simplify();
            List<ElementId> createdIds = new();
            List<CableTray> trays = new();

            foreach (PathSegment segment in path.Segments())
            {
                CableTray tray;
                try
                {
                    // On an exception the method returns at once, with the failing segment's start
                    // and end X/Y formatted to two decimals; the result carries no ids, even for
                    // trays already created in this loop.
                    tray = CableTray.Create(doc, trayTypeId, segment.Start(), segment.End(), levelId);
                }
                catch (Exception ex)
                {
                    return new RouteResult(
                        sucesso: false,
                        mensagem:
                            $"Falha ao criar trecho de eletrocalha " +
                            $"({segment.Start().X:F2}, {segment.Start().Y:F2}) → " +
                            $"({segment.End().X:F2}, {segment.End().Y:F2}): {ex.Message}");
                }

                createdIds.Add(tray.Id);

                // Zero or negative sizes keep the type's default size; a missing parameter is
                // skipped by the null-conditional call.
                if (width > 0)
                {
                    Parameter widthParam = tray.get_Parameter(
                        BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                    widthParam?.Set(width);
                }

                if (height > 0)
                {
                    Parameter heightParam = tray.get_Parameter(
                        BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                    heightParam?.Set(height);
                }

                trays.Add(tray);
            }

            // An explicit reference direction wins; otherwise the end connector's X basis is used,
            // and with neither no tray is rotated.
            XYZ direction = referenceDirection ?? endConnector?.CoordinateSystem.BasisX;
            if (direction != null)
            {
                foreach (CableTray tray in trays)
                {
                    OrientTray(doc, tray, direction);
                }
            }

            // Runs after orientation, so elbows are built against the rotated connector frames.
            JoinSegments(doc, trays, path);

            bool startConnected = false;
            bool endConnected = false;
            // An empty simplified path creates no trays; this guard then keeps Segments()[0] from
            // being indexed, and the result is a success with no ids.
            if (trays.Count > 0)
            {
                if (startConnector != null)
                {
                    XYZ startPoint = path.Segments()[0].Start();
                    // The first tray's free connectors are tried nearest-first; only if none
                    // accepts does the list overload search every tray. Connectors taken by the
                    // joins are no longer free and are not candidates.
                    startConnected = ConnectToEquipment(
                        trays.First(),
                        startPoint,
                        startConnector) || ConnectToEquipment(trays, startPoint, startConnector);
                }

                if (endConnector != null)
                {
                    XYZ endPoint = path.Segments()[path.Segments().Count - 1].End();
                    endConnected = ConnectToEquipment(
                        trays.Last(),
                        endPoint,
                        endConnector) || ConnectToEquipment(trays, endPoint, endConnector);
                }
            }

            return new RouteResult(
                sucesso: true,
                eletrocalhas_criadas: createdIds,
                inicio_no_equipamento: startConnected,
                fim_no_equipamento: endConnected);
        }

        /// <summary>
        /// Gira um trecho vertical de eletrocalha em torno do próprio eixo para que sua
        /// largura se alinhe à direção de referência informada. Trechos cujo eixo não é
        /// vertical mantêm a orientação padrão do Revit.
        /// </summary>
        private static void OrientTray(
            Document doc,
            CableTray tray,
            XYZ direction)
        {
            // The first connector that is not of Reference type supplies the tray's frame, and its
            // Z basis is taken as the tray axis; a tray without one stays as created.
            Connector connector = tray.ConnectorManager.Connectors.Cast<Connector>()
                .FirstOrDefault(c => c.ConnectorType != ConnectorType.Reference);
            if (connector == null)
            {
                return;
            }

            XYZ axis = connector.CoordinateSystem.BasisZ;
            // Dropping Z leaves the axis's horizontal part; the check below returns when it
            // exceeds 0.3, which for a unit axis means tilted more than about 17 degrees from
            // vertical.
            XYZ horizontal = new(axis.X, axis.Y, 0);

            // Só trechos com eixo (quase) vertical são girados.
            if (horizontal.GetLength() > 0.3)
            {
                return;
            }

            // Removes the direction's component along the axis; a direction parallel to the axis
            // leaves nothing to align with, and the tray is kept as is.
            XYZ projected = direction - axis * direction.DotProduct(axis);
            if (projected.GetLength() < MinVectorLength)
            {
                return;
            }

            // Rotates from the connector's X basis to the projection, about the axis through the
            // connector origin. Example: X basis (1,0,0), projection (0,1,0), axis (0,0,1) gives
            // +π/2.
            double angle = SignedAngle(
                connector.CoordinateSystem.BasisX,
                projected,
                axis);
            RotateAroundAxis(
                doc,
                tray.Id,
                connector.Origin,
                axis,
                angle);
        }

        private static void RotateAroundAxis(
            Document doc,
            ElementId elementId,
            XYZ origin,
            XYZ axis,
            double angle)
        {
            // Angles up to 0.001 radian count as already aligned, and a near-zero axis cannot
            // define the rotation line.
            if (Math.Abs(angle) <= 0.001)
            {
                return;
            }

            if (axis.GetLength() < MinVectorLength)
            {
                return;
            }

            try
            {
                Line line = Line.CreateUnbound(origin, axis);
                ElementTransformUtils.RotateElement(doc, elementId, line, angle);
                // Regenerate makes later reads of this tray's connectors reflect the rotation
                // before joining starts.
                doc.Regenerate();
            }
            catch
            {
                // Mantém orientação padrão se a rotação falhar.
            }
        }

        private static double SignedAngle(
            XYZ from,
            XYZ to,
            XYZ axis)
        {
            // Yields an angle in [-π, π] measured in the plane normal to the axis; 0 comes back
            // when the axis or either projection is too short to have a direction.
            if (axis.GetLength() < MinVectorLength)
            {
                return 0;
            }

            axis = axis.Normalize();
            XYZ fromProjected = from - axis * from.DotProduct(axis);
            XYZ toProjected = to - axis * to.DotProduct(axis);

            if (fromProjected.GetLength() < MinVectorLength || toProjected.GetLength() < MinVectorLength)
            {
                return 0;
            }

            fromProjected = fromProjected.Normalize();
            toProjected = toProjected.Normalize();

            // The dot product is clamped because rounding after normalising can push it just past
            // 1, where Math.Acos returns NaN.
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, fromProjected.DotProduct(toProjected))));

            // Usa o produto misto para determinar o sinal do ângulo
            // Isso garante que o ângulo vai na direção correta da rotação
            if (fromProjected.CrossProduct(toProjected).DotProduct(axis) < 0)
            {
                // Acos alone gives only 0 to π. With from (1,0,0), to (0,-1,0) and axis (0,0,1),
                // the cross product is (0,0,-1) and its dot with the axis is -1, so the result
                // becomes -π/2.
                angle = -angle;
            }

            return angle;
        }

        /// <summary>
        /// Junta os trechos consecutivos entre si com a peça de canto (cotovelo) da
        /// própria família de eletrocalha, exatamente como unir dois tramos à mão.
        /// </summary>
        private static void JoinSegments(
            Document doc,
            List<CableTray> trays,
            SegmentPath path)
        {
            if (trays.Count < 2)
            {
                return;
            }

            for (int i = 0; i < trays.Count - 1; i++)
            {
                // The end of segment i is where trays i and i+1 should meet. A free connector
                // within 0.01 ft of it is preferred; otherwise the tray's first free connector is
                // used, whatever its position.
                XYZ joint = path.Segments()[i].End();
                Connector first = FindFreeConnectorAt(
                    trays[i],
                    joint) ?? FindFreeConnector(trays[i]);
                Connector second = FindFreeConnectorAt(
                    trays[i + 1],
                    joint) ?? FindFreeConnector(trays[i + 1]);
                if (first != null && second != null)
                {
                    // The gap is measured before any attempt. An elbow is tried first, then a
                    // direct connection, and ConnectNearestFree runs only when both fail and the
                    // connectors are more than 0.01 ft apart; a failed pair 0.005 ft apart stays
                    // unjoined without any report.
                    double gap = first.Origin.DistanceTo(second.Origin);
                    try
                    {
                        _ = doc.Create.NewElbowFitting(first, second);
                    }
                    catch
                    {
                        try
                        {
                            first.ConnectTo(second);
                        }
                        catch
                        {
                            // Tenta os pares de conectores livres mais próximos se a geometria não aceitar a elbow nem a conexão direta.
                            if (gap > EquipmentTolerance)
                            {
                                ConnectNearestFree(doc, trays[i], trays[i + 1]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fallback topológico: se a eletrocalha não produzir uma elbow entre os segmentos,
        /// conecta os conectores livres mais próximos das duas eletrocalhas.
        /// </summary>
        private static void ConnectNearestFree(
            Document doc,
            CableTray first,
            CableTray second)
        {
            List<Connector> firstFree = first.ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => !c.IsConnected)
                .ToList();
            List<Connector> secondFree = second.ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => !c.IsConnected)
                .ToList();

            var pairs = new List<(Connector x, Connector y, double dist)>();
            foreach (Connector x in firstFree)
            {
                foreach (Connector y in secondFree)
                {
                    pairs.Add((x, y, x.Origin.DistanceTo(y.Origin)));
                }
            }

            // Closest pair first; List.Sort is unstable, so pairs at equal distance have no fixed
            // order.
            pairs.Sort(
                (x, y) => x.dist.CompareTo(y.dist));

            // Each pair gets an elbow attempt, then a direct connection; the first success ends
            // the method, and if all fail nothing is reported.
            foreach ((Connector from, Connector to, double _) in pairs)
            {
                try
                {
                    _ = doc.Create.NewElbowFitting(from, to);
                    return;
                }
                catch
                {
                    try
                    {
                        from.ConnectTo(to);
                        return;
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Conecta ao conector de destino o conector livre do trecho mais próximo do ponto
        /// informado, unindo os dois diretamente, sem peça de acoplamento.
        /// </summary>
        private static bool ConnectToEquipment(
            CableTray tray,
            XYZ point,
            Connector target)
        {
            // An already connected target is reported as not connected, whatever it is connected
            // to.
            if (target.IsConnected)
            {
                return false;
            }

            foreach (Connector connector in tray.ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => !c.IsConnected)
                .OrderBy(c => c.Origin.DistanceTo(point))
                .ToList())
            {
                try
                {
                    connector.ConnectTo(target);
                    return true;
                }
                catch
                {
                    // Tenta o próximo conector livre; a falha segue silenciosa.
                }
            }

            return false;
        }

        /// <summary>
        /// Conecta ao equipamento o conector livre mais próximo do ponto informado,
        /// percorrendo todos os trechos criados.
        /// </summary>
        private static bool ConnectToEquipment(
            List<CableTray> trays,
            XYZ point,
            Connector target)
        {
            if (target.IsConnected)
            {
                return false;
            }

            // Searches every free connector of every tray, so the target can end up on a piece in
            // the middle of the run if that connector is nearest to the point.
            foreach (Connector connector in trays.SelectMany(t => t.ConnectorManager.Connectors.Cast<Connector>())
                .Where(c => !c.IsConnected)
                .OrderBy(c => c.Origin.DistanceTo(point))
                .ToList())
            {
                try
                {
                    connector.ConnectTo(target);
                    return true;
                }
                catch
                {
                    // Tenta o próximo conector livre; a falha segue silenciosa.
                }
            }

            return false;
        }

        /// <summary>
        /// Retorna o conector livre de uma eletrocalha mais próximo do ponto informado,
        /// desde que esteja a menos de 0,01 pé dele.
        /// </summary>
        private static Connector FindFreeConnectorAt(CableTray tray, XYZ point)
        {
            // The 0.01 ft limit is strict. Among qualifying connectors the nearest wins, and null
            // comes back when none is free nearby.
            return tray.ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => !c.IsConnected
                    && c.Origin.DistanceTo(point) < 0.01)
                .OrderBy(c => c.Origin.DistanceTo(point))
                .FirstOrDefault();
        }

        private static Connector FindFreeConnector(CableTray tray)
        {
            // First free connector in enumeration order, ignoring position, or null when all are
            // connected.
            return tray.ConnectorManager.Connectors.Cast<Connector>()
                .FirstOrDefault(c => !c.IsConnected);
        }
    }
}
