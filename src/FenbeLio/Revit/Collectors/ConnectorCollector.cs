/*
 * Finds free electrical connectors on family instances and picks, from two such lists, the pair
 * that would need the least conduit and bending. GetAllElectricalConnectors filters one fitting's
 * connectors, and GetBestConnectorPair scores every A×B combination. The scoring formula depends
 * on the endpoint types (ceiling or wall) and the ceiling routing mode, and the lowest score wins.
 * The general formula rates axis-aligned routes through GetOrthogonalPathScore and
 * CalculateLPathScore, while the GetFacing helpers flatten directions into the XY plane.
 * GetFallbackPoint wraps an element's location in a ConnectorResult when no connector is
 * available, and ConnectorCollector keeps no state apart from its tolerance constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FenbeLio.Core.Routing;

namespace FenbeLio.Revit.Collectors
{
    /// <summary>
    /// Resultado de busca de conector MEP.
    /// </summary>
    public readonly struct ConnectorResult
    {
        /// <summary>
        /// Ponto de conexão (origem do conector ou localização do elemento).
        /// </summary>
        public XYZ Point { get; }

        /// <summary>
        /// Conector MEP encontrado (null se usou fallback).
        /// </summary>
        public Connector Connector { get; }

        /// <summary>
        /// Indica se o ponto veio do fallback (sem conector MEP elétrico).
        /// </summary>
        public bool UsedFallback { get; }

        /// <summary>
        /// Mensagem de warning (apenas para fallback).
        /// </summary>
        public string Warning { get; }

        /// <summary>
        /// Construtor para conector encontrado.
        /// </summary>
        public ConnectorResult(XYZ point, Connector connector = null, bool usedFallback = false, string warning = null)
        {
            // A default(ConnectorResult) bypasses this constructor, leaving Point, Connector and
            // Warning null and UsedFallback false.
            Point = point;
            Connector = connector;
            UsedFallback = usedFallback;
            Warning = warning;
        }
    }

    /// <summary>
    /// Scores are in model length units (feet), because every penalty term is a multiple of the
    /// straight-line distance between the two connector origins.
    /// </summary>
    public static class ConnectorCollector
    {
        /// <summary>
        /// Tolerância geométrica usada nas comparações de coordenadas e comprimentos.
        /// </summary>
        private const double ConnectionTolerance = 0.001; // ~0.3mm em pés

        /// <summary>
        /// The instance must not be null, since MEPModel is read directly; an instance without an
        /// MEP model or connector manager gives an empty list. Reference connectors, connectors
        /// already connected and connectors whose IsConnected throws are dropped. If any remaining
        /// connector is in the cable tray/conduit domain, only those are returned; otherwise every
        /// remaining connector of any domain is returned.
        /// </summary>
        public static List<Connector> GetAllElectricalConnectors(FamilyInstance instance)
        {
            var mepModel = instance.MEPModel;
            if (mepModel?.ConnectorManager == null)
                return new List<Connector>();

            var allConnectors = mepModel.ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => IsValidElectricalConnector(c))
                .ToList();

            // Preferência: conectores do domínio de eletroduto/eletrocalha
            var conduitConnectors = allConnectors
                .Where(c => c.Domain == Domain.DomainCableTrayConduit)
                .ToList();

            return conduitConnectors.Count > 0 ? conduitConnectors : allConnectors;
        }

        /// <summary>
        /// Encontra o par de conectores mais alinhado entre dois elementos.
        /// Considera distância, alinhamento angular (dot product) e posicionamento de curvatura.
        /// </summary>
        public static (Connector connA, Connector connB) GetBestConnectorPair(
            List<Connector> connectorsA, List<Connector> connectorsB)
        {
            // Wall/Wall in Livre mode with no instances sends every pair through the general
            // formula with facing power zero, so only distance, axis alignment and domain shape
            // the choice.
            return GetBestConnectorPair(
                connectorsA,
                connectorsB,
                EndpointType.Wall,
                EndpointType.Wall,
                CeilingRoutingMode.Livre,
                instA: null,
                instB: null);
        }

        public static (Connector connA, Connector connB) GetBestConnectorPair(
            List<Connector> connectorsA,
            List<Connector> connectorsB,
            EndpointType typeA,
            EndpointType typeB,
            CeilingRoutingMode ceilingMode = CeilingRoutingMode.Livre,
            FamilyInstance instA = null,
            FamilyInstance instB = null)
        {
            // If either list is empty the result is (null, null), so callers must check both
            // before use; the lists themselves must not be null.
            if (connectorsA.Count == 0 || connectorsB.Count == 0)
                return (null, null);

            // Instance facings are reversed horizontal directions (see GetFacing); they are null
            // when no instance is passed, which zeroes the facing-power term in the general
            // branch.
            XYZ facingA = GetFacing(instA);
            XYZ facingB = GetFacing(instB);

            // Conexão Ceiling <-> Wall (em qualquer ordem)
            bool isMixedCeilingWall =
                (typeA == EndpointType.Ceiling && typeB == EndpointType.Wall) ||
                (typeA == EndpointType.Wall && typeB == EndpointType.Ceiling);

            // Conexão Ceiling <-> Ceiling
            bool isCeilingCeiling =
                typeA == EndpointType.Ceiling && typeB == EndpointType.Ceiling;

            Connector bestA = null;
            Connector bestB = null;
            // The lowest score wins; because the comparison is strict, a tie keeps the first pair
            // met in list order.
            double bestScore = double.MaxValue;

            foreach (Connector cA in connectorsA)
            {
                foreach (Connector cB in connectorsB)
                {
                    double distance = cA.Origin.DistanceTo(cB.Origin);

                    double dotProduct = cA.CoordinateSystem.BasisZ.DotProduct(cB.CoordinateSystem.BasisZ);
                    // Opposed connector axes (dot -1) give 0, parallel axes give 1 and
                    // perpendicular axes give 0.5; the raw axes include vertical parts, and this
                    // term is used only in the general branch.
                    double angularScore = (dotProduct + 1.0) / 2.0; // normaliza de [-1,1] para [0,1]

                    // Penalidade quando algum dos conectores não é do domínio elétrico
                    double differentElementPenalty = cA.Domain == Domain.DomainElectrical && cB.Domain == Domain.DomainElectrical ? 0.0 : distance * 0.05;

                    // The domain penalty above is 0 only when both connectors are in the
                    // electrical domain, and otherwise 5% of the distance: a 10 ft pair with one
                    // conduit-domain connector gets 0.5.
                    double score;

                    // Ceiling-to-ceiling pairs ignore angularScore and the orthogonal score; they
                    // weigh only how each connector's horizontal direction matches the first and
                    // last legs of the expected run.
                    if (isCeilingCeiling)
                    {
                        XYZ diffA = cB.Origin - cA.Origin;
                        XYZ diffB = cA.Origin - cB.Origin;

                        // Evitar garbage / NaN
                        if (diffA.GetLength() > 0.001)
                        {
                            // Both differences have the same length, so one check covers both;
                            // below 0.001 they stay unnormalized instead of being divided by a
                            // near-zero length.
                            diffA = diffA.Normalize(); diffB = diffB.Normalize();
                        }

                        // 45° mode models a route that runs straight along the larger horizontal
                        // offset and finishes with a 45° diagonal; the Z difference is not part of
                        // these legs.
                        if (ceilingMode == CeilingRoutingMode.FortyFiveDegrees)
                        {
                            // Caminho: trecho reto no eixo dominante seguido de diagonal a 45°
                            double dx = cB.Origin.X - cA.Origin.X;
                            double dy = cB.Origin.Y - cA.Origin.Y;
                            double absX = Math.Abs(dx);
                            double absY = Math.Abs(dy);

                            XYZ firstDir;
                            XYZ lastDir;

                            // When either horizontal offset is under 0.001 the route is one
                            // straight leg, so both ends use the full A-to-B direction, which may
                            // include a vertical component.
                            if (absX < 0.001 || absY < 0.001)
                            {
                                // Alinhados em um eixo: caminho reto
                                firstDir = diffA;
                                lastDir = diffA;
                            }
                            else if (absX >= absY)
                            {
                                // Example: dx = 5, dy = 3 gives a 2 ft straight leg along +X to
                                // the bend and then a diagonal of (3, 3, 0), normalized to about
                                // (0.707, 0.707, 0). When absX equals absY the straight length is
                                // 0, yet the first leg is still taken as X.
                                double straight = absX - absY;
                                XYZ bend = new XYZ(cA.Origin.X + Math.Sign(dx) * straight, cA.Origin.Y, cA.Origin.Z);
                                firstDir = new XYZ(Math.Sign(dx), 0, 0);
                                XYZ diagonal = new XYZ(cB.Origin.X - bend.X, cB.Origin.Y - bend.Y, 0);
                                lastDir = diagonal.GetLength() > 0.001 ? diagonal.Normalize() : firstDir;
                            }
                            else
                            {
                                // Mirror of the X case for a dominant Y offset: the straight leg
                                // runs along Y before the diagonal.
                                double straight = absY - absX;
                                XYZ bend = new XYZ(cA.Origin.X, cA.Origin.Y + Math.Sign(dy) * straight, cA.Origin.Z);
                                firstDir = new XYZ(0, Math.Sign(dy), 0);
                                XYZ diagonal = new XYZ(cB.Origin.X - bend.X, cB.Origin.Y - bend.Y, 0);
                                lastDir = diagonal.GetLength() > 0.001 ? diagonal.Normalize() : firstDir;
                            }

                            XYZ dirA = GetFacing(cA.CoordinateSystem.BasisZ);
                            XYZ dirB = GetFacing(cB.CoordinateSystem.BasisZ);

                            // Each align term runs from 0 (the connector's horizontal direction
                            // matches the leg) to 2 (opposite), and a vertical connector has no
                            // horizontal direction and gets a neutral 0.5. B is compared with the
                            // reversed last leg, so it should point back along the route it
                            // receives.
                            double alignA = dirA != null ? 1.0 - dirA.DotProduct(firstDir) : 0.5;
                            double alignB = dirB != null
                                ? 1.0 - dirB.DotProduct(new XYZ(-lastDir.X, -lastDir.Y, 0))
                                : 0.5;

                            // A perfectly aligned pair scores just its distance, while the worst
                            // case (both terms 2) scores 7 times the distance plus the domain
                            // penalty.
                            score = distance + (alignA + alignB) * distance * 1.5 + differentElementPenalty;
                        }
                        else
                        {
                            // Modo Livre: Score baseado no alinhamento horizontal (dot product).
                            XYZ dirA = GetFacing(cA.CoordinateSystem.BasisZ);
                            XYZ dirB = GetFacing(cB.CoordinateSystem.BasisZ);
                            // Here the connectors should face each other in plan: A along the
                            // flattened A-to-B direction and B along B-to-A. Flattened vectors of
                            // 0.001 or less are not normalized, so for a vertically stacked pair
                            // the dot products are near zero and each align term is about 1.
                            XYZ diffAFlat = new XYZ(diffA.X, diffA.Y, 0);
                            XYZ diffBFlat = new XYZ(diffB.X, diffB.Y, 0);
                            
                            if (diffAFlat.GetLength() > 0.001) diffAFlat = diffAFlat.Normalize();
                            if (diffBFlat.GetLength() > 0.001) diffBFlat = diffBFlat.Normalize();

                            double alignA = dirA != null ? 1.0 - dirA.DotProduct(diffAFlat) : 0.5;
                            double alignB = dirB != null ? 1.0 - dirB.DotProduct(diffBFlat) : 0.5;
                            
                            score = distance + (alignA + alignB) * distance * 1.5 + differentElementPenalty;
                        }
                    }
                    else if (isMixedCeilingWall && ceilingMode == CeilingRoutingMode.FortyFiveDegrees)
                    {
                        // Ceiling <-> Wall em 45°: o conector do teto deve sair no eixo dominante em direção à parede
                        Connector ceilingConn = typeA == EndpointType.Ceiling ? cA : cB;
                        // The endpoint types decide which of cA and cB is the ceiling connector,
                        // so list A may hold either the ceiling side or the wall side.
                        Connector wallConn = typeA == EndpointType.Wall ? cA : cB;

                        double dx = wallConn.Origin.X - ceilingConn.Origin.X;
                        double dy = wallConn.Origin.Y - ceilingConn.Origin.Y;
                        double absX = Math.Abs(dx);
                        double absY = Math.Abs(dy);

                        XYZ exitDir;
                        // The exit direction is the unit axis of the larger horizontal offset
                        // toward the wall, and ties choose X. Coincident plan positions default to
                        // +X, and when one offset is under 0.001 the direction takes the sign of
                        // the other.
                        if (absX < 0.001 && absY < 0.001)
                        {
                            exitDir = new XYZ(1, 0, 0);
                        }
                        else if (absX < 0.001 || absY < 0.001)
                        {
                            exitDir = new XYZ(absX > 0.001 ? Math.Sign(dx) : 0, absY > 0.001 ? Math.Sign(dy) : 0, 0);
                        }
                        else if (absX >= absY)
                        {
                            exitDir = new XYZ(Math.Sign(dx), 0, 0);
                        }
                        else
                        {
                            exitDir = new XYZ(0, Math.Sign(dy), 0);
                        }

                        XYZ ceilingFacing = GetFacing(ceilingConn.CoordinateSystem.BasisZ);
                        // 0 when the ceiling connector's horizontal direction equals the exit
                        // axis, 2 when it is opposite, and 0.5 when the connector is vertical.
                        double ceilingAlign = ceilingFacing != null ? 1.0 - ceilingFacing.DotProduct(exitDir) : 0.5;

                        // Curvatura extra quando o conector da parede não é vertical
                        double wallVertical = Math.Abs(wallConn.CoordinateSystem.BasisZ.Z);
                        // A wall connector pointing straight up or down (|Z| = 1) adds nothing,
                        // while a horizontal one adds twice the distance; the wall connector is
                        // scored by its verticality alone.
                        double wallPenalty = (1.0 - wallVertical) * distance * 2.0;

                        score = distance + ceilingAlign * distance * 1.5 + differentElementPenalty + wallPenalty;
                    }
                    else
                    {
                        // Wall-to-wall pairs, and ceiling-to-wall pairs outside 45° mode, use this
                        // general formula.
                        double orthogonalScore = GetOrthogonalPathScore(cA, cB);

                        double alignmentDist = 0.0;
                        double maintenancePenalty = 0.0;

                        // In free mode a mixed pair gets the same wall verticality penalty as the
                        // 45° branch, but the ceiling connector is compared with the true
                        // horizontal direction to the wall rather than with a dominant axis.
                        if (isMixedCeilingWall)
                        {
                            Connector wallConn = typeA == EndpointType.Wall ? cA : cB;
                            Connector ceilingConn = typeA == EndpointType.Ceiling ? cA : cB;

                            // Curvatura extra quando o conector da parede não é vertical
                            double wallVertical = Math.Abs(wallConn.CoordinateSystem.BasisZ.Z);
                            maintenancePenalty = (1.0 - wallVertical) * distance * 2.0;

                            // Alinhamento do conector do teto em direção à parede
                            XYZ ceilingFacing = GetFacing(ceilingConn.CoordinateSystem.BasisZ);
                            if (ceilingFacing != null)
                            {
                                XYZ toWall = new XYZ(
                                    wallConn.Origin.X - ceilingConn.Origin.X,
                                    wallConn.Origin.Y - ceilingConn.Origin.Y,
                                    0);

                                if (toWall.GetLength() > 0.001)
                                {
                                    double alignment = ceilingFacing.DotProduct(toWall.Normalize());
                                    // Example: a ceiling connector facing 90° away from the wall
                                    // (dot 0) in a 4 ft pair adds 6, and one facing the wall
                                    // directly adds 0.
                                    alignmentDist = (1.0 - alignment) * distance * 1.5;
                                }
                            }
                        }

                        // Facing power is non-zero only when instances were supplied, and each
                        // unit adds three times the distance. Other weights: 0.35× the distance
                        // for parallel axes, 0.8× for poor orthogonal routing, plus the mixed-pair
                        // terms computed above.
                        double facingPower = GetFacingPower(cA, facingA) + GetFacingPower(cB, facingB);
                        score = distance + angularScore * distance * 0.35 + differentElementPenalty
                                + orthogonalScore * distance * 0.8 + maintenancePenalty + alignmentDist
                                + facingPower * distance * 3.0;
                    }

                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestA = cA;
                        bestB = cB;
                    }
                }
            }

            return (bestA, bestB);
        }

        /// <summary>
        /// Avalia o quanto os conectores favorecem um caminho ortogonal entre eles.
        /// Retorna valores menores quando o conector A aponta para o caminho e o conector B o recebe.
        /// </summary>
        private static double GetOrthogonalPathScore(Connector cA, Connector cB)
        {
            XYZ start = cA.Origin;
            XYZ end = cB.Origin;

            // An axis counts as shared when the two coordinates differ by less than 0.001 ft; the
            // number of shared axes decides between a straight, an L-shaped or a three-leg
            // evaluation.
            bool sameX = Math.Abs(start.X - end.X) < ConnectionTolerance;
            bool sameY = Math.Abs(start.Y - end.Y) < ConnectionTolerance;
            bool sameZ = Math.Abs(start.Z - end.Z) < ConnectionTolerance;

            // Alinhados em dois eixos: caminho reto
            if ((sameX && sameY) || (sameX && sameZ) || (sameY && sameZ))
            {
                XYZ diff = end - start;
                // Coincident origins (all three axes shared) score 0.
                if (diff.GetLength() < ConnectionTolerance)
                    return 0.0;

                XYZ dir = diff.Normalize();
                double dotA = cA.CoordinateSystem.BasisZ.DotProduct(dir);
                double dotB = cB.CoordinateSystem.BasisZ.DotProduct(dir);
                // (1 - dotA)/2 is 0 when A points at B and 1 when it points away; (1 + dotB)/2 is
                // 0 when B points back at A. The sum ranges from 0 to 2.
                return (1.0 - dotA) / 2.0 + (1.0 + dotB) / 2.0;
            }

            // Nenhum eixo alinhado: testa todas as ordens de percurso pelos três eixos
            if (!sameX && !sameY && !sameZ)
            {
                // The start value of 2 equals the worst straight-line score, so this branch never
                // returns more than 2.
                double best = 2.0;
                int[][] axisOrders =
                {
                    new[] { 0, 1, 2 },
                    new[] { 0, 2, 1 },
                    new[] { 1, 0, 2 },
                    new[] { 1, 2, 0 },
                    new[] { 2, 0, 1 },
                    new[] { 2, 1, 0 }
                };

                double[] startCoords = { start.X, start.Y, start.Z };
                double[] endCoords = { end.X, end.Y, end.Z };

                // Each order moves one axis at a time from start to end, and only the first and
                // last legs are scored because they leave A and enter B. Example: order {2, 0, 1}
                // rises in Z first, then runs along X and arrives along Y.
                foreach (int[] order in axisOrders)
                {
                    double[] first = { startCoords[0], startCoords[1], startCoords[2] };
                    first[order[0]] = endCoords[order[0]];

                    double[] second = { first[0], first[1], first[2] };
                    second[order[1]] = endCoords[order[1]];

                    XYZ firstPoint = new XYZ(first[0], first[1], first[2]);
                    XYZ secondPoint = new XYZ(second[0], second[1], second[2]);

                    XYZ firstSegment = firstPoint - start;
                    XYZ lastSegment = end - secondPoint;

                    // A leg shorter than the tolerance has no usable direction, so that order is
                    // skipped.
                    if (firstSegment.GetLength() < ConnectionTolerance || lastSegment.GetLength() < ConnectionTolerance)
                        continue;

                    double dotA = cA.CoordinateSystem.BasisZ.DotProduct(firstSegment.Normalize());
                    double dotB = cB.CoordinateSystem.BasisZ.DotProduct(lastSegment.Normalize());
                    double candidate = (1.0 - dotA) / 2.0 + (1.0 + dotB) / 2.0;

                    if (candidate < best)
                        best = candidate;
                }

                return best;
            }

            // Exatamente um eixo alinhado: caminhos em L
            double viaY = CalculateLPathScore(start, new XYZ(start.X, end.Y, start.Z), end, cA, cB);
            double viaX = CalculateLPathScore(start, new XYZ(end.X, start.Y, start.Z), end, cA, cB);
            double bestL = Math.Min(viaY, viaX);

            // With equal heights the direct in-plan line is scored as well, and the lower of it
            // and the L routes is returned, so a diagonal can beat an L.
            if (sameZ)
            {
                XYZ diff = end - start;
                if (diff.GetLength() > ConnectionTolerance)
                {
                    XYZ dir = diff.Normalize();
                    double dotA = cA.CoordinateSystem.BasisZ.DotProduct(dir);
                    double dotB = cB.CoordinateSystem.BasisZ.DotProduct(dir);
                    double direct = (1.0 - dotA) / 2.0 + (1.0 + dotB) / 2.0;
                    return Math.Min(bestL, direct);
                }
            }

            return bestL;
        }

        /// <summary>
        /// Score de um caminho em L: início → canto → fim.
        /// </summary>
        private static double CalculateLPathScore(XYZ start, XYZ corner, XYZ end, Connector cA, Connector cB)
        {
            XYZ initialDir = corner - start;
            XYZ sideDir = end - corner;

            // A leg shorter than the tolerance returns 2, so a degenerate corner cannot win
            // against a real route that scores below 2.
            if (initialDir.GetLength() < ConnectionTolerance || sideDir.GetLength() < ConnectionTolerance)
                return 2.0;

            initialDir = initialDir.Normalize();
            sideDir = sideDir.Normalize();

            double penalty = 0d;

            // Each leg not along a single axis adds 0.5, so the result ranges from 0 to 3.
            if (!IsCardinalDirection(initialDir)) penalty += 0.5;
            if (!IsCardinalDirection(sideDir)) penalty += 0.5;

            // A should leave along the first leg, and B scores 0 when its axis points back along
            // the second leg toward the corner.
            double dotA = cA.CoordinateSystem.BasisZ.DotProduct(initialDir);
            double scoreA = (1.0 - dotA) / 2.0;

            double dotB = cB.CoordinateSystem.BasisZ.DotProduct(sideDir);
            double scoreB = (1.0 + dotB) / 2.0;

            return penalty + scoreA + scoreB;
        }
        
        private static bool IsCardinalDirection(XYZ dir, double tolerance = 0.1)
        {
            double absX = Math.Abs(dir.X);
            double absY = Math.Abs(dir.Y);
            double absZ = Math.Abs(dir.Z);

            // A unit vector is cardinal when one component exceeds 0.9 in magnitude and the other
            // two stay under 0.1: (0.95, 0.05, 0) passes, (0.707, 0.707, 0) does not.
            if ((absX > 1.0 - tolerance && absY < tolerance && absZ < tolerance) ||
                (absY > 1.0 - tolerance && absX < tolerance && absZ < tolerance) ||
                (absZ > 1.0 - tolerance && absX < tolerance && absY < tolerance))
            {
                return true;
            }

            return false;
        }
        
        #region Helper Methods

        /// <summary>
        /// Returns the instance's FacingOrientation flattened to XY, normalized and reversed, or
        /// null when there is no instance or the facing has no horizontal part. Because of the
        /// reversal, GetFacingPower penalizes connectors whose horizontal direction opposes
        /// FacingOrientation.
        /// </summary>
        private static XYZ GetFacing(FamilyInstance instance)
        {
            if (instance == null) return null;
            XYZ fw = instance.FacingOrientation;
            if (fw == null) return null;
            XYZ flat = new XYZ(fw.X, fw.Y, 0);
            if (flat.GetLength() < ConnectionTolerance) return null;
            return flat.Normalize().Negate();
        }
        
        /// <summary>
        /// Calculates how much a connector slot is "Facing" the globalFacing direction.
        /// Returns the positive dot product of the horizontal directions, or 0.0 if perpendicular or opposite.
        /// </summary>
        private static double GetFacingPower(Connector conn, XYZ globalFacing)
        {
            // A missing instance facing or a vertical connector gives 0, leaving the pair's score
            // unchanged.
            if (conn == null || globalFacing == null) return 0.0;
            
            XYZ connNormal = GetFacing(conn.CoordinateSystem.BasisZ);
            if (connNormal == null) return 0.0;

            // Example: a connector pointing exactly against the instance's FacingOrientation gives
            // 1, which GetBestConnectorPair turns into three times the pair distance.
            double power = connNormal.DotProduct(globalFacing);
            
            // If power <= 0, it means the connector points away or perfectly sideways from the facing direction
            if (power <= 0.0) return 0.0;

            return power;
        }
        
        /// <summary>
        /// Horizontal unit direction of a vector, or null when its XY length is not above the
        /// tolerance, which covers vertical connector axes; the negated comparison also yields null
        /// for a NaN length.
        /// </summary>
        private static XYZ GetFacing(XYZ vec)
        {
            if (vec == null) return null;
            XYZ flat = new XYZ(vec.X, vec.Y, 0);
            if (!(flat.GetLength() > ConnectionTolerance)) return null;
            return flat.Normalize();
        }


        #endregion

        #region Connector filters

        /// <summary>
        /// Only free, non-reference connectors pass; a connector whose IsConnected throws is
        /// treated as unusable, and the rest of the collection still proceeds.
        /// </summary>
        private static bool IsValidElectricalConnector(Connector c)
        {
            // Conectores de referência são ignorados
            if (c.ConnectorType == ConnectorType.Reference)
            {
                return false;
            }

            try
            {
                return !c.IsConnected;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // IsConnected não disponível para este conector
                return false;
            }
        }

        /// <summary>
        /// The instance must not be null. Returns the element's insertion point with UsedFallback
        /// set and a warning naming the element, or null when the location is not a single point;
        /// the result carries no connector, so nothing can be physically connected to it.
        /// </summary>
        public static ConnectorResult? GetFallbackPoint(FamilyInstance instance)
        {
            var loc = instance.Location as LocationPoint;
            if (loc != null)
            {
                var disp = $@"Elemento '{instance.Name}' não possui conector MEP elétrico. " +
                           "Usando centro geométrico como ponto de conexão. A conexão mecânica não será estabelecida.";
                return new ConnectorResult(loc.Point, null, true, disp);
            }
            return null;
        }

        #endregion
    }
}
