/*
 * Chooses which pair of free connectors to use when conduit is routed between two devices, and
 * builds a location-only result when a device offers no connector. GetConnectors produces each
 * device's candidate list. FindClosestPair scores every pairing of the two lists and keeps the
 * lowest score. Each score is the 3D distance plus weighted penalties, and the penalty mix depends
 * on whether both sides, one side or neither side is ExportFormat.Alternate, and on the bias flag.
 * The private helpers turn connector normals into plan directions, score axis-aligned routes and
 * measure facing bias, and they hold no shared state. CreateFallback returns the device's point
 * location as a ConnectionInfo marked IsFallback, with a warning message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using App.Electrical;

namespace CircuitExport;

/// <summary>
/// Service para determinar a melhor conexão MEP entre dispositivos
/// </summary>
public static class ConnectorSearch
{
    /// <summary>
    /// Tolerância geométrica
    /// </summary>
    private const double Tolerance = 0.001;
    
    /// <summary>
    /// Extrai conectores únicos de um dispositivo
    /// </summary>
    public static List<Connector> GetConnectors(
        FamilyInstance device)
    {
        MEPModel? mepModel = device.MEPModel;
        // A device without an MEP model or connector manager yields an empty list, and
        // FindClosestPair then returns (null, null) for any pairing that uses it.
        if (mepModel?.ConnectorManager == null)
        {
            return [];
        }
        
        // IsAvailable drops reference connectors, connectors already connected and connectors
        // whose connection state cannot be read.
        List<Connector> available = mepModel.ConnectorManager.Connectors
            .Cast<Connector>()
            .Where(IsAvailable)
            .ToList();
        
        // Priorizar conectores de eletroduto
        List<Connector> conduitConnectors = available.Where(static connector => connector.Domain == Domain.DomainCableTrayConduit).ToList();
        
        // If at least one free conduit-domain connector exists, only those are offered. For
        // example, two electrical connectors and one conduit connector give just the conduit one.
        // With no conduit connector, every free connector of any domain is returned.
        return conduitConnectors.Count > 0 ? conduitConnectors : available;
    }

    
    /// <summary>
    /// Determina a melhor conexão entre conectores de dois dispositivos
    /// </summary>
    public static (Connector? Device1Connector, Connector? Device2Connector) FindClosestPair(
        List<Connector> firstConnectors,
        List<Connector> secondConnectors)
    {
        // Both sides are treated as Primary, with Primary bias and no devices. This always lands
        // in the final generic branch, where the orientation bias is zero because both facing
        // directions are null.
        return FindClosestPair(firstConnectors, secondConnectors, ExportFormat.Primary, ExportFormat.Primary, SheetKind.Primary);
    }
    
    /// <summary>
    /// Determina a melhor conexão entre conectores de dois dispositivos com parâmetros customizáveis
    /// </summary>
    public static (Connector? Device1Connector, Connector? Device2Connector) FindClosestPair(
        List<Connector> firstConnectors,
        List<Connector> secondConnectors,
        ExportFormat firstType,
        ExportFormat secondType,
        SheetKind bias = SheetKind.Primary,
        FamilyInstance? firstDevice = null,
        FamilyInstance? secondDevice = null)
    {
        // An empty list on either side skips all scoring.
        if (firstConnectors.Count == 0 || secondConnectors.Count == 0)
        {
            return (null, null);
        }
        
        // Calcular vetores de orientação dos dispositivos (para viés direcional)
        XYZ? firstFacing = GetFacingDirection(firstDevice); // Device1 → Device2
        XYZ? secondFacing = GetFacingDirection(secondDevice); // Device2 → Device1
        
        // Detectar se é conexão circuito-circuito
        bool isMixed = firstType == ExportFormat.Alternate && secondType == ExportFormat.Primary || firstType == ExportFormat.Primary && secondType == ExportFormat.Alternate;
        // isMixed is true when exactly one side is Alternate and isCircuitPair when both are.
        // Primary-Primary pairs fall through to the generic branch.
        bool isCircuitPair = firstType == ExportFormat.Alternate && secondType == ExportFormat.Alternate;
        
        Connector? bestFirst = null;
        Connector? bestSecond = null;
        // Lower is better. Starting at MaxValue lets the first finite score be accepted.
        double bestScore = double.MaxValue;
        
        // Every combination is scored, so n and m connectors give n×m evaluations.
        foreach (Connector first in firstConnectors)
        {
            foreach (Connector second in secondConnectors)
            {
                // Distância 3D entre conectores
                var distance = first.Origin.DistanceTo(second.Origin);
                
                // Calcular alinhamento dos normais (produto escalar dos BasisZ)
                // Normais opostos (aproximando) = alinhamento perfeito = valor 1.0
                // Normais paralelos = valor -1.0 → normalizar para [0, 1]
                var normalAlignment = (first.CoordinateSystem.BasisZ.DotProduct(second.CoordinateSystem.BasisZ) + 1.0) / 2.0;
                
                // Sem penalidade extra de distância para pares de conectores elétricos
                var domainPenalty = first.Domain == Domain.DomainElectrical && second.Domain == Domain.DomainElectrical ? 0.0 : distance * 0.05;
                
                
                // Every branch adds domainPenalty, so a pair that is not electrical on both ends
                // pays an extra 5% of its distance (10 becomes 10.5). normalAlignment works out to
                // 0 for opposite BasisZ vectors and 1 for parallel ones, and only the final branch
                // uses it.
                double score;
                
                // Circuit-to-circuit branch: the stub penalties measure how well each connector's
                // plan normal points along the route.
                if (isCircuitPair)
                {
                    XYZ forward = second.Origin - first.Origin;
                    XYZ backward = first.Origin - second.Origin;
                    
                    // Vectors are normalized only when longer than 0.001. Coincident origins leave
                    // a near-zero vector, which makes the later dot products close to 0.
                    if (forward.GetLength() > 0.001) forward = forward.Normalize();
                    if (backward.GetLength() > 0.001) backward = backward.Normalize();
                    
                    // Com viés direcional ativo, determinar direção por eixo dominante (X ou Y)
                    // Escolhe apenas 1 dos 2 ângulos (left OU right) baseado na direção dominante
                    if (bias == SheetKind.Alternate)
                    {
                        // Calcular ângulo relativo entre os conectores para determinar eixo dominante
                        var deltaX = second.Origin.X - first.Origin.X; // Diferença em X
                        var deltaY = second.Origin.Y - first.Origin.Y; // Diferença em Y
                        // The absolute plan offsets pick the case below. Z differences are ignored
                        // here.
                        var absX = Math.Abs(deltaX);
                        var absY = Math.Abs(deltaY);
                        
                        // Se vertical ou perfeitamente diagonal, usar direção principal para ambos
                        XYZ mainDirection;
                        XYZ connectionDirection;
                        // For coincident or axis-straight offsets, both directions are the 3D
                        // forward vector, so any Z component takes part in the dot products.
                        if (absX < 0.001 && absY < 0.001)
                        {
                            // Praticamente no mesmo ponto - usar direção principal para ambos
                            mainDirection = forward;
                            connectionDirection = forward;
                        }
                        else if (absX < 0.001 || absY < 0.001)
                        {
                            // Alinhado em X ou Y (reto) - direção face-a-face
                            mainDirection = forward;
                            connectionDirection = forward;
                        }
                        else if (absX >= absY)
                        {
                            // Eixo X dominante ou empate (priorizar X)
                            // Para conectores se alinharem perfeitamente em X, Device1 precisa se mover para ponto intermediário
                            var adjustment = absX - absY; // Ajuste para Y alinhar
                            // Worked example: first at (0,0) and second at (10,4). absX is 10,
                            // absY is 4, the adjustment is 6 and the intermediate point is (6,0).
                            // toSecond is (4,4), so connectionDirection is the 45° unit
                            // (0.707,0.707) and mainDirection is (1,0,0).
                            var intermediate = new XYZ(first.Origin.X + (Math.Sign(deltaX) * adjustment), first.Origin.Y, first.Origin.Z);
                            
                            // Vetor direcional principal (no eixo X)
                            mainDirection = new XYZ(Math.Sign(deltaX), 0, 0);
                            
                            // Calcular direção de conexão considerando ponto intermediário
                            XYZ toSecond = new XYZ(second.Origin.X - intermediate.X, second.Origin.Y - intermediate.Y, 0);
                            connectionDirection = toSecond.GetLength() > 0.001 ? toSecond.Normalize() : mainDirection;
                        }
                        else
                        {
                            // Eixo Y dominante
                            var adjustment = absY - absX; // Ajuste para X alinhar
                            // Mirror of the X case. An offset of (3,8) gives an adjustment of 5,
                            // an intermediate point of (0,5), toSecond of (3,3) and mainDirection
                            // (0,1,0).
                            var intermediate = new XYZ(first.Origin.X, first.Origin.Y + (Math.Sign(deltaY) * adjustment), first.Origin.Z);
                            
                            // Vetor direcional principal (no eixo Y)
                            mainDirection = new XYZ(0, Math.Sign(deltaY), 0);
                            
                            // Calcular direção de conexão considerando ponto intermediário
                            XYZ toSecond = new XYZ(second.Origin.X - intermediate.X, second.Origin.Y - intermediate.Y, 0);
                            connectionDirection = toSecond.GetLength() > 0.001 ? toSecond.Normalize() : mainDirection;
                        }
                        
                        // Penalizar conexões opostas à direção principal (preferir conexões no eixo)
                        XYZ? firstStub = ToPlanarDirection(first.CoordinateSystem.BasisZ);
                        XYZ? secondStub = ToPlanarDirection(second.CoordinateSystem.BasisZ);
                        // A stub pointing along mainDirection costs 0, one at a right angle costs
                        // 1 and one pointing the opposite way costs 2. A vertical stub, which has
                        // no plan direction, gets a neutral 0.5.
                        var firstPenalty = firstStub != null ? 1.0 - firstStub.DotProduct(mainDirection) : 0.5;
                        double secondPenalty;
                        if (secondStub != null)
                        {
                            // Stub de Device2 aponta AWAY, então comparar com a direção oposta
                            XYZ reversed = new XYZ(-connectionDirection.X, -connectionDirection.Y, 0);
                            // The second connector is measured against the reversed connection
                            // direction. A stub pointing back toward the first connector costs 0.
                            secondPenalty = 1.0 - secondStub.DotProduct(reversed);
                        }
                        else
                        {
                            secondPenalty = 0.5;
                        }
                        
                        // Penalties scale with distance. At distance 10, a firstPenalty of 0 and a
                        // secondPenalty of 1 give 10 + 1×10×1.5 = 25, plus domainPenalty.
                        score = distance + ((firstPenalty + secondPenalty) * distance * 1.5) + domainPenalty;
                    }
                    else
                    {
                        // Viés direcional desativado: preferir conexões na direção das stubs
                        XYZ? firstStub = ToPlanarDirection(first.CoordinateSystem.BasisZ);
                        XYZ? secondStub = ToPlanarDirection(second.CoordinateSystem.BasisZ);
                        // planarForward e planarBackward são vetores planares (XY) de Device1→Device2 e Device2→Device1.
                        XYZ planarForward = new XYZ(forward.X, forward.Y, 0);
                        // These are plan-only copies of the two straight-line directions,
                        // normalized again after Z is dropped.
                        XYZ planarBackward = new XYZ(backward.X, backward.Y, 0);
                        if (planarForward.GetLength() > 0.001) planarForward = planarForward.Normalize();
                        if (planarBackward.GetLength() > 0.001) planarBackward = planarBackward.Normalize();
                        // Same 0/1/2 scale as the biased case, but measured against the straight
                        // plan line in each direction, with 0.5 for vertical stubs.
                        var firstPenalty = firstStub != null ? 1.0 - firstStub.DotProduct(planarForward) : 0.5;
                        var secondPenalty = secondStub != null ? 1.0 - secondStub.DotProduct(planarBackward) : 0.5;
                        
                        // Same weighting as the biased circuit case, so the two sub-cases give
                        // comparable scores.
                        score = distance + ((firstPenalty + secondPenalty) * distance * 1.5) + domainPenalty;
                    }
                }
                else if (isMixed && bias == SheetKind.Alternate)
                {
                    // Circuito-dispositivo com viés direcional
                    Connector circuitConnector = firstType == ExportFormat.Alternate ? first : second;
                    // isMixed guarantees one Alternate and one Primary side, so these pick
                    // opposite connectors of the pair.
                    Connector deviceConnector = firstType == ExportFormat.Primary ? first : second;
                    
                    var circuitOrigin = circuitConnector.Origin;
                    XYZ deviceOrigin = deviceConnector.Origin;
                    
                    // Calcular direção dominante: esquerda/direita (X) ou cima/baixo (Y)
                    var dx = deviceOrigin.X - circuitOrigin.X;
                    // Offsets run from the circuit connector to the device connector.
                    var dy = deviceOrigin.Y - circuitOrigin.Y;
                    var absDx = Math.Abs(dx); 
                    var absDy = Math.Abs(dy);
                    
                    // Direção dominante: se ambos zero, padrão (1,0); se um é zero usar outro; caso contrário maior valor absoluto
                    XYZ direction;
                    // Coincident points default to +X, a tie between the axes goes to X, and
                    // otherwise the larger axis wins. For example, dx = 5 and dy = -7 give
                    // (0,-1,0).
                    if (absDx < 0.001 && absDy < 0.001) direction = new XYZ(1, 0, 0); // Fallback padrão
                    else if (absDx < 0.001) direction = new XYZ(0, absDy > 0.001 ? Math.Sign(dy) : 0, 0); // X ≈ 0, usar Y
                    else if (absDy < 0.001) direction = new XYZ(absDx > 0.001 ? Math.Sign(dx) : 0, 0, 0); // Y ≈ 0, usar X
                    else if (absDx >= absDy) direction = new XYZ(Math.Sign(dx), 0, 0); // Maior é X
                    else direction = new XYZ(0, Math.Sign(dy), 0); // Maior é Y
                    
                    XYZ? circuitStub = ToPlanarDirection(circuitConnector.CoordinateSystem.BasisZ);
                    // 0 when the circuit stub points along the dominant axis, up to 2 when it
                    // points against it, and 0.5 when the stub is vertical.
                    var stubPenalty = circuitStub != null ? 1.0 - circuitStub.DotProduct(direction) : 0.5;
                    var verticality = Math.Abs(deviceConnector.CoordinateSystem.BasisZ.Z);
                    // Device connectors with vertical normals are favoured. |Z| = 1 adds nothing,
                    // while a horizontal normal adds 2×distance.
                    var verticalPenalty = (1.0 - verticality) * distance * 2.0;
                    
                    // Unlike the generic branch, this branch adds no axis penalty and no
                    // orientation bias.
                    score = distance + (stubPenalty * distance * 1.5) + domainPenalty + verticalPenalty;
                }
                else
                {
                    // Generic branch: covers Primary-Primary pairs and mixed pairs without the
                    // Alternate bias.
                    var axisPenalty = CalculateAxisPenalty(first, second);
                    var verticalPenalty = 0.0;
                    var facingPenalty = 0.0;
                    
                    if (isMixed)
                    {
                        Connector deviceConnector = firstType == ExportFormat.Primary ? first : second;
                        Connector circuitConnector = firstType == ExportFormat.Alternate ? first : second;
                        
                        var verticality = Math.Abs(deviceConnector.CoordinateSystem.BasisZ.Z);
                        // Same vertical preference for the device connector as in the biased mixed
                        // branch.
                        verticalPenalty = (1.0 - verticality) * distance * 2.0;
                        
                        XYZ? circuitStub = ToPlanarDirection(circuitConnector.CoordinateSystem.BasisZ);
                        if (circuitStub != null)
                        {
                            // Plan vector from the circuit connector to the device connector.
                            // facingPenalty stays 0 when the circuit stub is vertical or the
                            // device sits directly above or below.
                            XYZ toDevice = new XYZ(deviceConnector.Origin.X - circuitConnector.Origin.X, deviceConnector.Origin.Y - circuitConnector.Origin.Y, 0);
                            if (toDevice.GetLength() > 0.001)
                            {
                                var alignment = circuitStub.DotProduct(toDevice.Normalize());
                                // Alignment 1 costs 0, a perpendicular stub costs 1.5×distance and
                                // an opposite stub costs 3×distance.
                                facingPenalty = (1.0 - alignment) * distance * 1.5;
                            }
                        }
                    }
                    
                    // Each term is positive only when that connector's plan stub points along its
                    // device's reversed facing, and it is 0 when no device was passed.
                    var orientationBias = CalculateOrientationBias(first, firstFacing) + CalculateOrientationBias(second, secondFacing);
                    // Example: distance 10, normalAlignment 0, an electrical pair, axisPenalty 0.5
                    // and no other terms give 10 + 0 + 0 + 4 = 14.
                    score = distance + (normalAlignment * distance * 0.35) + domainPenalty + (axisPenalty * distance * 0.8) + verticalPenalty + facingPenalty + (orientationBias * distance * 3.0);
                }
                
                // The strict comparison keeps the earlier pair on a tie, so list order decides
                // between equal scores.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestFirst = first;
                    bestSecond = second;
                }
            }
        }
        
        return (bestFirst, bestSecond);
    }
    
    /// <summary>
    /// Calcula penalidade por desvios de eixo (X/Y/Z) entre conectores
    /// </summary>
    private static double CalculateAxisPenalty(
        Connector first,
        Connector second)
    {
        XYZ start = first.Origin;
        XYZ end = second.Origin;
        bool sameX = Math.Abs(start.X - end.X) < 0.001;
        bool sameY = Math.Abs(start.Y - end.Y) < 0.001;
        // Each axis counts as matching within 0.001. Which combination of matches holds selects
        // one of the three cases below.
        bool sameZ = Math.Abs(start.Z - end.Z) < 0.001;
        
        double viaX;
        double best;
        // Caso 1: Alinhado ortogonalmente (vertical/horizontal perfeito)
        if (sameX && sameY || sameX && sameZ || sameY && sameZ)
        {
            var delta = end - start;
            if (delta.GetLength() < 0.001)
            {
                return 0; // Mesma posição
            }
            
            // Here the points differ along one axis only, so the route is a single straight axis
            // segment.
            var direction = delta.Normalize();
            
            // Normais devem apontar para o vetor de conexão
            var firstDot = first.CoordinateSystem.BasisZ.DotProduct(direction); // +1 = aponta na direção
            var secondDot = second.CoordinateSystem.BasisZ.DotProduct(direction); // -1 = aponta contra
            
            // Penalidade: quanto mais alinhado com a direção, menor a penalidade
            var firstPenalty = (1.0 - firstDot) / 2.0;
            // Each term ranges from 0 to 1. A first normal along the segment and a second normal
            // against it give 0 + 0; the worst case gives 2.
            var secondPenalty = (1.0 + secondDot) / 2.0;
            
            return firstPenalty + secondPenalty;
        }
        
        // Caso 2: Totalmente diagonal
        if (!sameX && !sameY && !sameZ)
        {
            // 2.0 is the largest total two terms can reach, so it stands if every ordering is
            // skipped.
            var minimum = 2.0;
            
            // Each permutation is an axis order for a three-leg orthogonal route. Only the first
            // leg (from start) and the last leg (into end) are scored against the normals.
            int[][] orders =
            [
                [0,1,2], [0,2,1], [1,0,2], [1,2,0], [2,0,1], [2,1,0]
            ];

            double[] startCoords = [start.X, start.Y, start.Z];
            double[] endCoords = [end.X, end.Y, end.Z];
            
            foreach (int[] order in orders)
            {
                var firstStep = (double[])startCoords.Clone();
                
                // Movimento 1: ajusta primeira coordenada
                firstStep[order[0]] = endCoords[order[0]];
                
                var secondStep = (double[])firstStep.Clone();
                
                // Movimento 2: ajusta segunda coordenada, então total
                secondStep[order[1]] = endCoords[order[1]];
                
                // Segmento 1: do ponto inicial até o ponto intermediário
                XYZ firstPoint = new XYZ(firstStep[0], firstStep[1], firstStep[2]);
                XYZ secondPoint = new XYZ(secondStep[0], secondStep[1], secondStep[2]);
                XYZ firstSegment = firstPoint - start;
                // firstSegment runs along axis order[0] and secondSegment along order[2]. The
                // middle leg along order[1] is not scored.
                XYZ secondSegment = end - secondPoint;

                if (firstSegment.GetLength() < 0.001 || secondSegment.GetLength() < 0.001) continue;
                
                XYZ firstDirection = firstSegment.Normalize();
                XYZ secondDirection = secondSegment.Normalize();
                
                // Penalidade segmento 1: normal deve apontar na direção
                var firstDot = first.CoordinateSystem.BasisZ.DotProduct(firstDirection);
                var firstPenalty = (1.0 - firstDot) / 2.0;
                
                // Penalidade segmento 2: normal deve apontar contra a direção
                var secondDot = second.CoordinateSystem.BasisZ.DotProduct(secondDirection);
                var secondPenalty = (1.0 + secondDot) / 2.0;
                
                var total = firstPenalty + secondPenalty;
                if (total < minimum) minimum = total;
            }
            
            return minimum;
        }
        
        // Caso 3: Parcialmente alinhado (uma coordenada alinhada)
        double viaY = CalculateRoutePenalty(start, new XYZ(start.X, end.Y, start.Z), end, first, second);
        viaX = CalculateRoutePenalty(start, new XYZ(end.X, start.Y, start.Z), end, first, second);
        
        best = Math.Min(viaY, viaX);
        
        // When Z is the shared coordinate, the straight plan line is also tried, without the
        // diagonal surcharge.
        if (sameZ)
        {
            XYZ delta = end - start;
            if (delta.GetLength() > 0.001)
            {
                XYZ direction = delta.Normalize();
                
                var firstDot = first.CoordinateSystem.BasisZ.DotProduct(direction);
                var secondDot = second.CoordinateSystem.BasisZ.DotProduct(direction);
                
                var directPenalty = (1.0 - firstDot) / 2.0 + (1.0 + secondDot) / 2.0;
                
                return Math.Min(best, directPenalty);
            }
        }
        
        return best;
    }
    
    /// <summary>
    /// Calcula penalidade para movimentos diagonais
    /// </summary>
    private static double CalculateRoutePenalty(
        XYZ start,
        XYZ corner,
        XYZ end,
        Connector first,
        Connector second)
    {
        XYZ firstLeg = corner - start;
        XYZ secondLeg = end - corner;
        
        if (firstLeg.GetLength() < 0.001 || secondLeg.GetLength() < 0.001)
        {
            // A zero-length leg means the corner is not a real bend, and 2 makes this route lose
            // to any valid one.
            return 2;
        }
        
        var firstDirection = firstLeg.Normalize();
        var secondDirection = secondLeg.Normalize();
        
        double penalty;
        // Penalidade para diagonal (preferir verticais/horizontais)
        penalty = 0;
        // Each leg not close to an axis adds 0.5, so a route can total up to 3.
        if (!IsOrthogonal(firstDirection)) penalty += 0.5;
        if (!IsOrthogonal(secondDirection)) penalty += 0.5;
        
        // Penalidade para normais
        var firstDot = first.CoordinateSystem.BasisZ.DotProduct(firstDirection);
        var firstPenalty = (1.0 - firstDot) / 2.0;
        
        var secondDot = second.CoordinateSystem.BasisZ.DotProduct(secondDirection);
        var secondPenalty = (1.0 + secondDot) / 2.0;
        
        return penalty + firstPenalty + secondPenalty;
    }
    
    /// <summary>
    /// Verifica se um vetor é ortogonal (aproximado com threshold)
    /// </summary>
    private static bool IsOrthogonal(
        XYZ vector,
        double tolerance = 0.1)
    {
        var absX = Math.Abs(vector.X);
        var absY = Math.Abs(vector.Y);
        var absZ = Math.Abs(vector.Z);
        
        // Eixo ortogonal: um dos eixos é ~1.0 e os outros são < threshold
        if (absX > 1 - tolerance && absY < tolerance && absZ < tolerance) return true;
        if (absY > 1 - tolerance && absX < tolerance && absZ < tolerance) return true;
        return absZ > 1 - tolerance && absX < tolerance && absY < tolerance;
    }
    
    /// <summary>
    /// Calcula o vetor de orientação de um dispositivo
    /// </summary>
    private static XYZ? GetFacingDirection(
        FamilyInstance? device)
    {
        if (device == null)
        {
            return null;
        }
        
        XYZ? facing = device.FacingOrientation;
        
        if (facing == null)
        {
            return null;
        }
        
        XYZ planar = new XYZ(facing.X, facing.Y, 0);
        
        // A vertical facing has no plan direction and gives no bias.
        if (planar.GetLength() < 0.001)
        {
            return null;
        }
        
        // The facing is negated, so a device facing +Y biases toward stubs pointing -Y.
        return planar.Normalize().Negate();
    }
    
    /// <summary>
    /// Calcula o bias de orientação para um conector específico
    /// </summary>
    private static double CalculateOrientationBias(
        Connector? connector,
        XYZ? direction)
    {
        if (connector == null || direction == null)
        {
            return 0;
        }
        
        XYZ? stub = ToPlanarDirection(connector.CoordinateSystem.BasisZ);
        
        if (stub == null)
        {
            return 0;
        }
        
        var dot = stub.DotProduct(direction);
        
        // Stubs pointing away from or perpendicular to the direction add nothing. The result
        // ranges from 0 to 1.
        if (dot <= 0)
        {
            return 0;
        }
        
        return dot;
    }
    
    /// <summary>
    /// Normaliza um vetor removendo o componente Z (horizontal)
    /// </summary>
    private static XYZ? ToPlanarDirection(
        XYZ? vector)
    {
        if (vector == null)
        {
            return null;
        }
        
        XYZ planar = new XYZ(vector.X, vector.Y, 0);
        
        // Normals with a plan length of 0.001 or less, such as vertical ones, return null. Callers
        // read null as a neutral 0.5 or as zero bias.
        if (planar.GetLength() <= 0.001)
        {
            return null;
        }
        
        return planar.Normalize();
    }
    
    /// <summary>
    /// Verifica se um conector é válido para uso
    /// </summary>
    private static bool IsAvailable(
        Connector connector)
    {
        if (connector.ConnectorType == ConnectorType.Reference)
        {
            return false;
        }
        
        try
        {
            // Reading IsConnected can throw InvalidOperationException, and such connectors are
            // treated as unavailable.
            return !connector.IsConnected;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Obtém a localização segura de um dispositivo para conexão
    /// </summary>
    public static ConnectionInfo? CreateFallback(
        FamilyInstance device)
    {
        // Only point-located instances get a fallback. Any other location returns null.
        if (device.Location is LocationPoint location)
        {
            string message = $"Elemento '{device.Name}' não possui conector MEP elétrico. " +
                        $"Usando centro geométrico como ponto de conexão. " +
                        $"A conexão mecânica não será estabelecida.";
            
            // Link stays null and IsFallback is true, so the ConnectionInfo carries a location and
            // a message but no connector.
            return new ConnectionInfo(location.Point, null, hasWarning: true, warningMessage: message);
        }

        return null;
    }
}
