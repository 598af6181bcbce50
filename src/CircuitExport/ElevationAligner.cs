/*
 * Matches the height parameter of two wall family instances, then slides one of them sideways so
 * both sit on the same line. AlignPair runs the sequence. It reads both heights through
 * ReadElevation and passes a close pair to EqualizeElevation, which keeps the value nearer a
 * standard height and writes it through SetElevation. The lateral step runs only when the heights
 * already matched or were just equalized: it builds a plan axis from the first instance's facing,
 * measures the side offset along it and moves the unconnected instance by that amount. Edits go
 * straight into the given document, so the caller must hold an open transaction.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace CircuitExport
{
    /// <summary>
    /// Ajuste de altura (elevação do ponto) e alinhamento para elétrica e voz/dados.
    /// REGRA PRINCIPAL:
    /// - Para cada par de componentes (ex.: interruptor e ponto de voz/dados), se as elevações
    ///   diferem menos que o espaçamento máximo, o parâmetro "Elevação do Ponto" do componente
    ///   mais afastado das elevações padrão recebe a elevação do outro
    ///   (preferindo não alterar o componente que está conectado).
    /// - Depois, se estiverem em frente e quase alinhados, o componente não conectado
    ///   é deslocado lateralmente até ficar alinhado com o outro.
    /// </summary>
    internal static class ElevationAligner
    {
        // Metros por pé.
        private const double MetersPerFoot = 0.3048;

        /// <summary>
        /// Deslocamento lateral máximo (em pés internos do Revit, aprox. 10 cm)
        /// para que um par seja alinhado.
        /// </summary>
        public const double MoveLimitFeet = 0.328;
        /// <summary>
        /// Diferença máxima de elevação (em pés internos, 18 cm) para que um par
        /// seja igualado via parâmetro "Elevação do Ponto".
        /// </summary>
        public const double MaxSpacingFeet = 0.5905511811023622;
        /// <summary>
        /// In feet, about 0.3 mm. It is the shared threshold for treating two heights as equal, a
        /// side offset as noise, and a flattened facing vector as too short to give a direction.
        /// </summary>
        private const double Tolerance = 0.001;

        /// <summary>
        /// Argument order matters: the first instance's lateral axis sets the measuring frame, and
        /// the second instance is preferred when one must move. Each failed check returns silently,
        /// so a call may change the height, the position, both or nothing.
        /// </summary>
        public static void AlignPair(Document doc, FamilyInstance switchFi, FamilyInstance voiceFi)
        {
            if (doc == null || switchFi == null || voiceFi == null)
            {
                return;
            }

            // Either value is null when the parameter is missing or unreadable; the flag then
            // stays false and nothing is changed.
            double? nullable = ReadElevation(switchFi);
            double? nullable2 = ReadElevation(voiceFi);
            bool flag = false;
            
            // A PRIMEIRA VALIDAÇÃO: igualar a elevação se a diferença estiver dentro do máximo permitido
            if (nullable.HasValue && nullable2.HasValue)
            {
                double nivelAtual = Math.Abs(nullable2.Value - nullable.Value);
                const double MAX_DIFERENCA_PERMITIDA = 0.5905511811023622; // 18 cm
                
                // Both bounds are strict: a gap of exactly the maximum or wider leaves the flag
                // false, so the pair is not slid either.
                if (nivelAtual > Tolerance && nivelAtual < MAX_DIFERENCA_PERMITIDA)
                {
                    // The flag is set even if the write inside is skipped or fails, so the lateral
                    // step still runs on the old heights.
                    EqualizeElevation(doc, switchFi, voiceFi, nullable.Value, nullable2.Value);
                    flag = true;
                }
                else if (!(nivelAtual > Tolerance))
                {
                    // Estão praticamente no mesmo nível (dentro da tolerância)
                    flag = true;
                }
            }
            
            // Se não validou na primeira, retorna (não precisa ajustar)
            if (!flag)
            {
                return;
            }

            // Only point-based instances go on; an instance without a LocationPoint ends the call
            // here.
            XYZ cs = (switchFi.Location as LocationPoint)?.Point;
            XYZ xYZ = (voiceFi.Location as LocationPoint)?.Point;
            
            if (cs == null || xYZ == null)
            {
                return;
            }

            XYZ direction = GetAlignmentDirection(switchFi, voiceFi);
            if (direction == null)
            {
                return;
            }

            // Signed side offset of the second instance from the first along the first's lateral
            // axis; height and depth differences drop out of the projection. Example: a 0.2 ft
            // side offset gives num2 = 0.2, inside the 0.328 ft limit, so a move follows.
            double num2 = (xYZ - cs).DotProduct(direction);
            double nALinha = Math.Abs(num2);
            
            // Se estiverem muito próximos (ruído) ou afastados demais, deixa como está.
            if (nALinha <= Tolerance || nALinha >= MoveLimitFeet)
            {
                return;
            }

            // Move apenas o componente que não está conectado
            FamilyInstance componenteMovel;
            bool moverVoice;
            // The second instance is tried first, so when neither is connected it is the one
            // moved.
            if (!IsConnected(voiceFi))
            {
                componenteMovel = voiceFi;
                moverVoice = true;
            }
            else if (!IsConnected(switchFi))
            {
                componenteMovel = switchFi;
                moverVoice = false;
            }
            else
            {
                // Ambos conectados → não move nenhum
                return;
            }

            // The sign makes the gap close rather than widen: moving the second instance by -num2
            // or the first by +num2 along the axis both bring the projected offset to zero. With
            // num2 = 0.2, the second instance moves 0.2 ft against the axis.
            double deslocamento = moverVoice ? -num2 : num2;
            XYZ translation = direction.Multiply(deslocamento);

            // Any exception from the move or the regeneration is swallowed, and the caller gets no
            // result telling whether the move took place.
            try
            {
                ElementTransformUtils.MoveElement(doc, componenteMovel.Id, translation);
                doc.Regenerate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both distances are in feet, whatever the local names say; a tie goes to fiBase, which
        /// keeps its height. Example: fiBase at 3.937 ft (distance 0) and fiRef at 3.8 ft (distance
        /// 0.137) sets fiRef to 3.937.
        /// </summary>
        private static void EqualizeElevation(Document doc, FamilyInstance fiBase, FamilyInstance fiRef, double elevBase, double elevRef)
        {
            // Distância de cada elevação até a elevação padrão mais próxima
            double elevRefMetros = DistanceToStandardElevation(elevBase);
            double fiRefMetros = DistanceToStandardElevation(elevRef);
            
            FamilyInstance pontoTolerado;
            FamilyInstance pontoComElevacao;
            double elevacaoAlvo;
            
            // O componente mais próximo de uma elevação padrão é a referência;
            // o outro recebe a elevação dele
            
            if (elevRefMetros <= fiRefMetros)
            {
                pontoTolerado = fiBase;
                pontoComElevacao = fiRef;
                elevacaoAlvo = elevBase;
            }
            else
            {
                pontoTolerado = fiRef;
                pontoComElevacao = fiBase;
                elevacaoAlvo = elevRef;
            }
            
            // Se o componente a ajustar está conectado e a referência não,
            // inverte os papéis para não alterar o componente conectado
            if (IsConnected(pontoComElevacao) && !IsConnected(pontoTolerado))
            {
                FamilyInstance troca = pontoTolerado;
                pontoTolerado = pontoComElevacao;
                pontoComElevacao = troca;

                double? ef = ReadElevation(pontoTolerado);
                if (!ef.HasValue)
                {
                    // An unreadable reference height leaves both instances unchanged.
                    return;
                }

                elevacaoAlvo = ef.Value;
            }
            
            SetElevation(doc, pontoComElevacao, elevacaoAlvo);
        }

        private static void SetElevation(Document doc, FamilyInstance ntb, double elevacao)
        {
            // Looks up the accented name first, then the unaccented spelling; a missing or
            // read-only parameter is skipped without error.
            Parameter parame = ntb.LookupParameter("Elevação do Ponto") ?? ntb.LookupParameter("Elevacao do Ponto");
            
            if (parame == null || parame.IsReadOnly)
            {
                return;
            }

            // Exceptions, such as a Set outside an open transaction, are swallowed, so a failed
            // write looks the same to the caller as a successful one.
            try
            {
                // Integer or element-id storage matches no case, so nothing is written, but the
                // document is still regenerated.
                switch (parame.StorageType)
                {
                    case StorageType.Double:
                        // Elevação armazenada em pés (API interna do Revit)
                        parame.Set(elevacao);
                        break;
                    case StorageType.String:
                        // Caso raro, mas por segurança converte para texto com ponto decimal
                        parame.Set(elevacao.ToString(CultureInfo.InvariantCulture));
                        break;
                }

                doc.Regenerate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Double storage gives the internal value in feet. Text must parse with a dot as the
        /// decimal separator, so "1,5" returns null. Any other storage type also returns null.
        /// </summary>
        private static double? ReadElevation(FamilyInstance cnj)
        {
            Parameter ant = cnj.LookupParameter("Elevação do Ponto") ?? cnj.LookupParameter("Elevacao do Ponto");
            if (ant == null)
            {
                return null;
            }

            switch (ant.StorageType)
            {
                case StorageType.Double:
                    return ant.AsDouble();
                case StorageType.String:
                    if (double.TryParse(ant.AsString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                    {
                        return result;
                    }
                    break;
            }

            // Não consegue ler → considera inválido
            return null;
        }

        /// <summary>
        /// The array is never empty, so MaxValue is always replaced. Example: 3.8 ft is 0.191 from
        /// 3.609 and 0.137 from 3.937, and the method returns 0.137.
        /// </summary>
        private static double DistanceToStandardElevation(double invElev)
        {
            // Retorna a menor distância até qualquer uma das 6 elevações permitidas
            double minDist = double.MaxValue;
            
            for (int i = 0; i < StandardElevationsFeet.Length; i++)
            {
                double dist = Math.Abs(invElev - StandardElevationsFeet[i]);
                if (dist < minDist)
                    minDist = dist;
            }
            
            return minDist;
        }


        /// <summary>
        /// The absolute dot product accepts facings that are parallel or opposite within about 18
        /// degrees (arccos 0.95), so a pair on facing sides still qualifies. The first instance's
        /// axis is the one returned.
        /// </summary>
        private static XYZ GetAlignmentDirection(FamilyInstance cnj, FamilyInstance cnk)
        {
            // Direção lateral de cada componente
            XYZ cnl = GetLateralDirection(cnj);
            XYZ cnm = GetLateralDirection(cnk);
            
            if (cnl == null || cnm == null) return null;
            
            // Verifica se estão voltados para a mesma direção (ou opostas)
            double dotProduct = Math.Abs(cnl.DotProduct(cnm));
            if (dotProduct < 0.95) return null;

            return cnl;
        }


        /// <summary>
        /// Flattens the facing to plan and turns it a quarter turn counterclockwise by crossing the
        /// vertical with it; a facing of +Y gives a lateral axis of -X. Returns null for a missing
        /// or purely vertical facing.
        /// </summary>
        private static XYZ GetLateralDirection(FamilyInstance bb)
        {
            XYZ point = bb.FacingOrientation;
            if (point == null) return null;

            XYZ aux = new XYZ(point.X, point.Y, 0);
            if (aux.GetLength() < Tolerance) return null;

            aux = aux.Normalize();
            return XYZ.BasisZ.CrossProduct(aux).Normalize();
        }

        /// <summary>
        /// Returns true at the first connector that reports a connection; an instance without an
        /// MEP model or connector manager counts as unconnected.
        /// </summary>
        private static bool IsConnected(FamilyInstance fi)
        {
            var mgr = fi.MEPModel?.ConnectorManager;
            if (mgr == null) return false;

            foreach (Autodesk.Revit.DB.Connector conn in mgr.Connectors)
            {
                if (conn.IsConnected) return true;
            }
            return false;
        }

        // Elevações padrão em pés: 30, 40, 110, 120, 200 e 220 cm
        private static readonly double[] StandardElevationsFeet = new double[]
        {
            0.9842519685039369, 1.3123359580052494, 3.608923884514436,
            3.9370078740157477, 6.561679790026246, 7.217847769028872
        };
    }
}
