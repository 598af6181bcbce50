/*
 * Places a splice fitting from one named family on a straight cable tray and splits the tray
 * around it, all inside a transaction the caller opens. SplitTray picks a left or right splice
 * type from the clicked side. It places and turns the instance so its axis connectors face along
 * the tray and its outlet faces that side, then hands off to SplitAtSplice, which shortens the
 * original tray, makes or reuses a second run and connects both runs to the splice. Links to the
 * tray's former end neighbours are not made there; they come back as pairs that the caller replays
 * with TryReconnect in a later transaction. Connector roles come from each connector's plan
 * direction: within the 0.7 dot cone around the tray axis it is an axis connector, and a
 * non-vertical one outside that cone is an outlet candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using CircuitExport;

namespace App.Electrical
{
    public static class CableTraySplitter
    {
        public const string JointFamilyName = "Eletrocalha_Emenda Interna Saida Eletrocalha_Eletroduto";
        /// <summary>
        /// Names tried in this order by CopyTrayWidth; the first one that exists, is writable and
        /// stores a double receives the width, and the rest are not touched.
        /// </summary>
        private static readonly string[] WidthParameterNames = new string[3]
        {
            "Largura",
            "Largura da Bandeja",
            "Width"
        };

        public const string RightSpliceLabel = "Com Emenda na Direita";
        public const string LeftSpliceLabel = "Com Emenda na Esquerda";
        private const double LateralTolerance = 0.1;
        private const double SideSign = 1.0;
        private const double AxialTolerance = 0.001;
        private const double AxisDotLimit = 0.7;
        private const double Epsilon = 1E-06;
        private const double MinEndDistance = 0.2;
        private const double ReservedOffset = 0.066;

        /// <summary>
        /// Quando ligado, o resultado inclui o diagnostico dos conectores da emenda e da divisao.
        /// </summary>
        public static bool DebugEnabled = false;

        /// <summary>
        /// Three decimals per coordinate and an em dash for null, so debug lines stay readable when
        /// a location or connector is missing.
        /// </summary>
        internal static string FormatPoint(XYZ point)
        {
            if (point != null)
            {
                return $"({point.X:F3}, {point.Y:F3}, {point.Z:F3})";
            }
            return "—";
        }

        internal static string FormatPointText(XYZ point)
        {
            if (point != null)
            {
                return $"({point.X:F3}, {point.Y:F3}, {point.Z:F3})";
            }
            return "—";
        }

        /// <summary>
        /// The result comes straight from FamilyLoader.EnsureFamilyLoaded for the splice family
        /// name, so it means whatever that call returns.
        /// </summary>
        public static bool HasJointFamilyLoaded(Document doc)
        {
            return FamilyLoader.EnsureFamilyLoaded(doc, "Eletrocalha_Emenda Interna Saida Eletrocalha_Eletroduto");
        }

        /// <summary>
        /// Copies the tray's built-in width onto the splice so its connectors match the tray. A
        /// null tray, a missing parameter or a width of zero or less leaves the splice as it is.
        /// Instance parameters are tried first, and only if none of the names can be set is the
        /// type tried. A type of another width is first copied under a name carrying the tray's
        /// width and the splice moved to that copy, so splices already placed keep their width.
        /// </summary>
        private static void CopyTrayWidth(FamilyInstance instance, CableTray tray)
        {
            Parameter parameter = tray?.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            double width = parameter?.AsDouble() ?? 0.0;
            if (width <= 0.0)
            {
                return;
            }
            string[] names = WidthParameterNames;
            foreach (string name in names)
            {
                if (TrySetDouble(instance.LookupParameter(name), width))
                {
                    return;
                }
            }
            FamilySymbol symbol = instance.Symbol;
            if (symbol != null)
            {
                string[] symbolNames = WidthParameterNames;
                foreach (string symbolName in symbolNames)
                {
                    Parameter typeWidth = symbol.LookupParameter(symbolName);
                    if (typeWidth != null && !typeWidth.IsReadOnly && typeWidth.StorageType == StorageType.Double && Math.Abs(typeWidth.AsDouble() - width) > Epsilon)
                    {
                        string widthTypeName = symbol.Name + " " + Math.Round(UnitUtils.ConvertFromInternalUnits(width, UnitTypeId.Millimeters)) + " mm";
                        instance.Symbol = symbol = FindSpliceSymbol(instance.Document, widthTypeName) ?? (FamilySymbol)symbol.Duplicate(widthTypeName);
                    }
                    if (TrySetDouble(symbol.LookupParameter(symbolName), width))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without writing for null, read-only or non-double parameters, which lets
        /// the caller move on to the next name.
        /// </summary>
        private static bool TrySetDouble(Parameter parameter, double value)
        {
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double)
            {
                return false;
            }
            parameter.Set(value);
            return true;
        }

		/// <summary>
		/// Posiciona a emenda no ponto, orienta a saida para o lado indicado e divide a
		/// eletrocalha, tudo dentro da transacao aberta pelo chamador.
		/// </summary>
		public static SplitResult SplitTray(Document doc, CableTray tray, XYZ trayDirection, XYZ placePoint, XYZ sidePoint, ElementId levelId,
			bool flipSide = false, Reference pickedReference = null)
		{
			// Only the plan offset from the pick to the side point matters; removing its component
			// along the tray leaves the lateral part. With trayDirection (1,0,0) and an offset of
			// (0.3,1,0), lateral becomes (0,1,0). This projection assumes trayDirection has unit
			// length.
			XYZ offset = FlattenXY(sidePoint - placePoint);
			XYZ lateral = offset - offset.DotProduct(trayDirection) * trayDirection;
			// A side point less than 0.1 ft off the tray axis gives no usable side, and the
			// right-hand type is used as the default below.
			bool sideKnown = lateral.GetLength() > 0.1;
			if (sideKnown)
			{
				lateral = lateral.Normalize();
			}
			FamilySymbol rightSymbol = FindSpliceSymbol(doc, "Com Emenda na Direita");
			FamilySymbol leftSymbol = FindSpliceSymbol(doc, "Com Emenda na Esquerda");
			FamilySymbol symbol;
			if (sideKnown)
			{
				// The cross product of the tray direction with BasisZ points to the right of
				// travel, and the result is then inverted. With trayDirection (1,0,0) the cross
				// product is (0,-1,0). A lateral of (0,-1,0) gives dot 1, onRight becomes false
				// and the left-labelled type is chosen. A lateral of (0,1,0) chooses the
				// right-labelled type.
				bool onRight = trayDirection.CrossProduct(XYZ.BasisZ).DotProduct(lateral) * 1.0 >= 0.0;
				onRight = !onRight;
				symbol = ((!onRight) ? leftSymbol : rightSymbol);
			}
			else
			{
				symbol = rightSymbol;
			}
			// If the chosen type is missing, falls back to the other side's type and then to any
			// type of the family, so placement still happens with one type loaded.
			symbol = symbol ?? rightSymbol ?? leftSymbol ?? FindSpliceSymbol(doc, null);
			if (symbol == null)
			{
				return new SplitResult
				{
					Success = false,
					Message = "Tipo da emenda não encontrado na família 'Eletrocalha_Emenda Interna Saida Eletrocalha_Eletroduto'."
				};
			}
			// Revit refuses to place an inactive symbol, so it is activated first.
			EnsureActive(doc, symbol);
			FamilyInstance instance;
			try
			{
				instance = doc.Create.NewFamilyInstance(placePoint, symbol, doc.GetElement(levelId) as Level, StructuralType.NonStructural);
			}
			catch (Exception ex)
			{
				return new SplitResult
				{
					Success = false,
					Message = "Falha ao posicionar a emenda: " + ex.Message
				};
			}
			if (instance == null)
			{
				return new SplitResult
				{
					Success = false,
					Message = "Falha ao posicionar a emenda."
				};
			}
			// Width is set and the document regenerated before any connector is read, so connector
			// positions reflect the tray width.
			CopyTrayWidth(instance, tray);
			doc.Regenerate();
			AlignToAxis(doc, instance, trayDirection, placePoint);
			// The axis connectors gathered here are the ones later cut against and connected to
			// the two tray halves; they are gathered again after every move, rotation or type
			// change below.
			ClassifyConnectors(instance, trayDirection, out List<Connector> axisConnectors, out _);
			Connector outlet = FindOutletConnector(instance, trayDirection, lateral, sideKnown);
			if (outlet == null)
			{
				return new SplitResult
				{
					Success = false,
					Message = "Emenda posicionada sem conector de saída para eletroduto."
				};
			}
			// An outlet found within 0.1 ft of the pick height is treated as not yet turned. The
			// instance is turned a quarter turn and kept that way only if the new outlet sits
			// farther from the pick height; otherwise the turn is undone and the outlet is
			// searched again.
			if (Math.Abs(outlet.Origin.Z - placePoint.Z) < 0.1)
			{
				XYZ pivot = (instance.Location as LocationPoint)?.Point ?? placePoint;
				PlanGeometry.RotateElementAround(doc, instance, pivot, 1.5707963267948966);
				ClassifyConnectors(instance, trayDirection, out axisConnectors, out _);
				Connector rotatedOutlet = FindOutletConnector(instance, trayDirection, lateral, sideKnown);
				if (rotatedOutlet != null && Math.Abs(rotatedOutlet.Origin.Z - placePoint.Z) > Math.Abs(outlet.Origin.Z - placePoint.Z))
				{
					outlet = rotatedOutlet;
				}
				else
				{
					PlanGeometry.RotateElementAround(doc, instance, pivot, -1.5707963267948966);
					ClassifyConnectors(instance, trayDirection, out axisConnectors, out _);
					outlet = FindOutletConnector(instance, trayDirection, lateral, sideKnown) ?? outlet;
				}
			}
			// Shifts the splice along the tray so the outlet lies at the picked axial position. If
			// the outlet sits 0.25 ft ahead of the pick along trayDirection, the instance moves
			// 0.25 ft back. Offsets of 0.001 ft or less are ignored.
			double axialOffset = (outlet.Origin - placePoint).DotProduct(trayDirection);
			if (Math.Abs(axialOffset) > 0.001)
			{
				ElementTransformUtils.MoveElement(doc, instance.Id, -axialOffset * trayDirection);
				doc.Regenerate();
				ClassifyConnectors(instance, trayDirection, out axisConnectors, out _);
				outlet = FindOutletConnector(instance, trayDirection, lateral, sideKnown) ?? outlet;
			}
			// After placement, the side the instance's local Y axis faces decides the final type.
			// If that differs from the current type, the type is swapped, the tray's width is set
			// on it again, and the connectors and outlet are read again.
			if (sideKnown)
			{
				FamilySymbol sideSymbol = ((!(instance.GetTransform().BasisY.DotProduct(lateral) > 0.0)) ? leftSymbol : rightSymbol);
				if (sideSymbol != null && instance.Symbol.Id != sideSymbol.Id)
				{
					EnsureActive(doc, sideSymbol);
					instance.Symbol = sideSymbol;
					CopyTrayWidth(instance, tray);
					doc.Regenerate();
					ClassifyConnectors(instance, trayDirection, out axisConnectors, out _);
					outlet = FindOutletConnector(instance, trayDirection, lateral, sideKnown) ?? outlet;
				}
			}
			// The split uses the instance's real location after all moves, not the requested
			// point.
			XYZ splicePoint = (instance.Location as LocationPoint)?.Point ?? placePoint;
			string splitDebug = null;
			DeferredReconnect deferred = null;
			bool split;
			string warning;
			// Any exception from the split becomes a failure result. The splice instance and any
			// edits made before the throw stay in the document, so undoing them is left to the
			// caller's transaction.
			try
			{
				split = SplitAtSplice(doc, tray, instance, axisConnectors, trayDirection, splicePoint, levelId, out warning, out splitDebug, out deferred);
			}
			catch (Exception ex2)
			{
				return new SplitResult
				{
					Success = false,
					Message = "Falha ao dividir a eletrocalha (revertido): " + ex2.Message
				};
			}
			// Success only means the splice was placed. IsSplit and Warning tell whether the tray
			// was actually divided.
			return new SplitResult
			{
				Success = true,
				Instance = instance,
				OutletConnector = outlet,
				IsSplit = split,
				Warning = warning,
				Debug = (DebugEnabled ? (DescribePlacement(instance, trayDirection, placePoint, lateral, sideKnown, outlet) + Environment.NewLine + "── Split ──" + Environment.NewLine + (splitDebug ?? "(sem debug de split)")) : null),
				DeferredReconnect = deferred
			};
		}

		/// <summary>
		/// Builds the placement diagnostic. For every connector it prints the dot of its plan
		/// direction with the tray axis and with the target side, and it marks the chosen outlet by
		/// matching origins.
		/// </summary>
		private static string DescribePlacement(FamilyInstance instance, XYZ trayDirection, XYZ placePoint, XYZ lateral, bool sideKnown, Connector outlet)
		{
			StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Tipo: {instance.Symbol?.Name}");
			sb.AppendLine($"trayDir: {FormatPoint(trayDirection)}");
			sb.AppendLine($"placePt (pedido): {FormatPoint(placePoint)}");
			sb.AppendLine($"inst.Location (real): {FormatPoint((instance.Location as LocationPoint)?.Point)}");
			sb.AppendLine($"lateral(alvo): {FormatPoint(sideKnown ? lateral : null)} (sideKnown={sideKnown})");
			sb.AppendLine($"saída escolhida: origem {FormatPoint(outlet?.Origin)} dir {FormatPoint(outlet?.CoordinateSystem.BasisZ)}");
			sb.AppendLine("── Conectores ──");
			ConnectorManager connectorManager = instance.MEPModel?.ConnectorManager;
			if (connectorManager != null)
			{
				int index = 0;
				foreach (Connector item in connectorManager.Connectors)
				{
					XYZ basisZ = item.CoordinateSystem.BasisZ;
					XYZ flat = FlattenXY(basisZ);
					double axisDot = ((flat.GetLength() > 1E-06) ? (flat.Normalize().DotProduct(trayDirection)) : 0.0);
					double lateralDot = ((sideKnown && flat.GetLength() > 1E-06) ? (flat.Normalize().DotProduct(lateral)) : 0.0);
					bool isOutlet = outlet != null && item.Origin.IsAlmostEqualTo(outlet.Origin);
					sb.AppendLine($"#{index++} {item.Domain} {item.ConnectorType} conn={item.IsConnected} orig={FormatPoint(item.Origin)} dir={FormatPoint(basisZ)} axis·={axisDot:F2} lat·={lateralDot:F2}{(isOutlet ? "  <== SAÍDA" : "")}");
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Matches the family name case-insensitively and optionally a type name. Null as typeName
		/// returns whichever type of the family the collector yields first, and no match returns
		/// null.
		/// </summary>
		private static FamilySymbol FindSpliceSymbol(Document doc, string typeName)
		{
			IEnumerable<FamilySymbol> source = from FamilySymbol q in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
				where string.Equals(q.FamilyName, "Eletrocalha_Emenda Interna Saida Eletrocalha_Eletroduto", StringComparison.OrdinalIgnoreCase)
				select q;
			if (typeName != null)
			{
				source = source.Where((FamilySymbol q) => string.Equals(q.Name, typeName, StringComparison.OrdinalIgnoreCase));
			}
			return source.FirstOrDefault();
        }

        /// <summary>
        /// Regenerates only when an activation actually happened.
        /// </summary>
        private static void EnsureActive(Document doc, FamilySymbol symbol)
        {
            if (symbol != null && !symbol.IsActive)
            {
                symbol.Activate();
                doc.Regenerate();
            }
        }

        /// <summary>
        /// Turns the splice in plan so its axis connectors line up with the tray. The reference
        /// connector is the axis connector lying farthest back along the axis, with coordinates
        /// breaking ties. It is rotated toward axis or -axis, whichever is nearer, so the turn
        /// never exceeds 90 degrees. When no connector lies inside the 0.7 cone, connectors inside
        /// the cone around the plan perpendicular are used instead. Exceptions are swallowed, and placement
        /// then continues unaligned.
        /// </summary>
        private static void AlignToAxis(Document doc, FamilyInstance instance, XYZ axis, XYZ pivot)
        {
            try
            {
                ClassifyConnectors(instance, axis, out List<Connector> axisConnectors, out _);
                if (axisConnectors.Count == 0)
                {
                    ClassifyConnectors(instance, axis.CrossProduct(XYZ.BasisZ), out axisConnectors, out _);
                }
                Connector first = axisConnectors
                    .OrderBy((Connector c) => c.Origin.DotProduct(axis))
                    .ThenBy((Connector c) => c.Origin.X)
                    .ThenBy((Connector c) => c.Origin.Y)
                    .ThenBy((Connector c) => c.Origin.Z)
                    .FirstOrDefault();
                XYZ direction = (first != null) ? FlattenXY(first.CoordinateSystem.BasisZ) : null;
                if (direction != null && direction.GetLength() > 1E-06)
                {
                    direction = direction.Normalize();
                    XYZ target = (direction.DotProduct(axis) >= 0.0) ? axis : -axis;
                    double angle = PlanGeometry.SignedAngleBetween(direction, target);
                    if (Math.Abs(angle) > 0.0001)
                    {
                        PlanGeometry.RotateElementAround(doc, instance, pivot, angle);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Outlet candidates are cable tray or conduit connectors whose plan direction is
        /// non-vertical and at most 0.7 in dot with the axis. Free connectors come before connected
        /// ones. With a known side, the one facing the lateral most closely wins. Coordinates break
        /// the remaining ties so the choice is repeatable. Returns null if no candidate exists.
        /// </summary>
        private static Connector FindOutletConnector(FamilyInstance instance, XYZ axis, XYZ lateral, bool sideKnown)
        {
            ConnectorManager connectorManager = instance.MEPModel?.ConnectorManager;
            if (connectorManager == null)
            {
                return null;
            }
            List<Connector> list = (from c in connectorManager.Connectors.Cast<Connector>()
                where c.ConnectorType != ConnectorType.Reference && c.Domain == Domain.DomainCableTrayConduit
                where FlattenXY(c.CoordinateSystem.BasisZ).GetLength() > 1E-06 && Math.Abs(FlattenXY(c.CoordinateSystem.BasisZ).Normalize().DotProduct(axis)) <= 0.7
                select c).ToList();
            if (list.Count == 0)
            {
                return null;
            }
            if (sideKnown)
            {
                return (from c in list
                    orderby c.IsConnected ? 1 : 0, FlattenXY(c.CoordinateSystem.BasisZ).Normalize().DotProduct(lateral) descending, c.Origin.X, c.Origin.Y, c.Origin.Z
                    select c).First();
            }
            return (from c in list
                orderby c.IsConnected ? 1 : 0, c.Origin.X, c.Origin.Y, c.Origin.Z
                select c).First();
        }

        /// <summary>
        /// Splits the non-reference cable tray or conduit connectors into those facing along the
        /// axis, with plan dot above 0.7 in absolute value, and all others, including vertical
        /// ones. The other connector is the first free one in coordinate order. Every caller here
        /// discards it.
        /// </summary>
        private static void ClassifyConnectors(FamilyInstance instance, XYZ axis, out List<Connector> axisConnectors, out Connector otherConnector)
        {
            axisConnectors = new List<Connector>();
            otherConnector = null;
            ConnectorManager connectorManager = instance.MEPModel?.ConnectorManager;
            if (connectorManager == null)
            {
                return;
            }
            List<Connector> source = (from c in connectorManager.Connectors.Cast<Connector>()
                where c.ConnectorType != ConnectorType.Reference && c.Domain == Domain.DomainCableTrayConduit
                select c).ToList();
            List<Connector> others = new List<Connector>();
            foreach (Connector item in source)
            {
                XYZ flat = FlattenXY(item.CoordinateSystem.BasisZ);
                if (flat.GetLength() > 1E-06 && Math.Abs(flat.Normalize().DotProduct(axis)) > 0.7)
                {
                    axisConnectors.Add(item);
                }
                else
                {
                    others.Add(item);
                }
            }
            otherConnector = (from c in others
                orderby c.IsConnected ? 1 : 0, c.Origin.X, c.Origin.Y, c.Origin.Z
                select c).FirstOrDefault();
        }

        /// <summary>
        /// Divides the tray at the splice and connects both halves to it. It returns true when the
        /// splice ends up between two runs and false, with a warning, when the tray is left whole.
        /// Distances are measured from the tray's start point along axis, so they match positions
        /// on the line only when axis runs from start to end.
        /// </summary>
        private static bool SplitAtSplice(Document doc, CableTray tray, FamilyInstance instance, List<Connector> axisConnectors, XYZ axis, XYZ splicePoint, ElementId levelId, out string warning, out string debug, out DeferredReconnect deferred)
        {
            warning = null;
            deferred = null;
            StringBuilder stringBuilder = new StringBuilder();
            // If the splice already has connected axis connectors on both sides, it is treated as
            // already between two runs and nothing is changed.
            bool negativeConnected = axisConnectors.Any((Connector c) => FacesSide(c, axis, -1.0) && c.IsConnected);
            bool positiveConnected = axisConnectors.Any((Connector c) => FacesSide(c, axis, 1.0) && c.IsConnected);
            stringBuilder.AppendLine($"emenda conns de eixo: total={axisConnectors.Count} ladoNeg.lig={negativeConnected} ladoPos.lig={positiveConnected}");
		    foreach (Connector connector in axisConnectors)
            {
                stringBuilder.AppendLine($"  dir={FormatPointText(connector.CoordinateSystem.BasisZ)} lig={connector.IsConnected} -> {DescribeNeighbor(connector)}");
            }
            if (negativeConnected && positiveConnected)
            {
                stringBuilder.AppendLine("=> já dividida e ligada nos dois lados (break-into auto). Sem ação.");
                debug = stringBuilder.ToString();
                return true;
            }
            LocationCurve locationCurve = tray.Location as LocationCurve;
            Line line = locationCurve?.Curve as Line;
            // Only straight trays are split; arcs or other curves leave the splice placed but the
            // tray intact.
            if (line == null)
            {
                warning = "Emenda posicionada, mas o trecho não é uma reta — bandeja não dividida.";
                stringBuilder.AppendLine("=> trecho não é reta. Abortado.");
                debug = stringBuilder.ToString();
                return false;
            }
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            double length = line.Length;
            double placeParam = (splicePoint - start).DotProduct(axis);
            // On each side, the facing connector nearest the splice centre along the axis marks
            // the cut. A side without one falls back to the splice position itself.
            Connector negativeConnector = axisConnectors.Where((Connector q) => FacesSide(q, axis, -1.0))
                .OrderBy((Connector q) => Math.Abs((q.Origin - splicePoint).DotProduct(axis)))
                .FirstOrDefault();
            Connector positiveConnector = axisConnectors.Where((Connector q) => FacesSide(q, axis, 1.0))
                .OrderBy((Connector q) => Math.Abs((q.Origin - splicePoint).DotProduct(axis)))
                .FirstOrDefault();
            double negativeAxial = ((negativeConnector != null) ? (negativeConnector.Origin - start).DotProduct(axis) : placeParam);
            double positiveAxial = ((positiveConnector != null) ? (positiveConnector.Origin - start).DotProduct(axis) : placeParam);
            stringBuilder.AppendLine($"tray={tray.Id} p0={FormatPointText(start)} p1={FormatPointText(end)} len={length:F3} tPlace={placeParam:F3} negAxial={negativeAxial:F4} posAxial={positiveAxial:F4} (corte nos conectores CENTRAIS)");
            // Both cuts must be at least 0.2 ft from the tray ends. For a 10 ft tray, cuts at 4.9
            // and 5.1 pass, while a cut at 0.15 or at 9.85 stops the split.
            if (Math.Min(negativeAxial, positiveAxial) < 0.2 || length - Math.Max(negativeAxial, positiveAxial) < 0.2)
            {
                warning = "Ponto muito próximo da extremidade da eletrocalha para dividir com segurança. Clique mais ao centro do trecho.";
                stringBuilder.AppendLine("=> ponto perto da extremidade. Bandeja intacta.");
                debug = stringBuilder.ToString();
                return false;
            }
            XYZ firstCut = start + axis * negativeAxial;
            XYZ secondCut = start + axis * positiveAxial;
            int cleared = 0;
            // Drops any connections the splice axis connectors already have, so the halves can be
            // attached to them cleanly below.
            foreach (Connector item in axisConnectors)
            {
                if (item.IsConnected)
                {
                    cleared += DisconnectFromOthers(item);
                }
            }
            if (cleared > 0)
            {
                doc.Regenerate();
                stringBuilder.AppendLine($"limpou {cleared} conexão(ões) parcial(is) da emenda.");
            }
            // Other trays lying on the same line through the splice are taken as runs that already
            // exist on the far side, so no second run is created.
            List<CableTray> collinear = FindCollinearTrays(doc, splicePoint, axis, tray.Id);
            stringBuilder.AppendLine($"colineares sobre o ponto (além do original): {collinear.Count}");
            foreach (CableTray segment in collinear)
            {
                stringBuilder.AppendLine($"  seg {segment.Id} len={((segment.Location as LocationCurve)?.Curve as Line)?.Length:F3}");
            }
            // Neighbours at both original ends are captured now, before the tray is changed,
            // because they are needed for the deferred reconnection.
            Connector startNeighbor = FindNeighbor(NearestConnector(tray, start), tray.Id);
            Connector endConnector = NearestConnector(tray, end);
            Connector endNeighbor = FindNeighbor(endConnector, tray.Id);
            ElementId startNeighborId = startNeighbor?.Owner?.Id;
            ElementId endNeighborId = endNeighbor?.Owner?.Id;
            stringBuilder.AppendLine($"vizinho p0 = {DescribeOwner(startNeighbor)}; vizinho p1 = {DescribeOwner(endNeighbor)}");
            CableTray firstHalf = tray;
            CableTray secondHalf;
            if (collinear.Count == 0)
            {
                // The original tray's end moves to the second half, so it is detached from its end
                // neighbour here. That link is restored later through the deferred list.
                if (endConnector != null && endNeighbor != null)
                {
                    try
                    {
                        endConnector.DisconnectFrom(endNeighbor);
                    }
                    catch {
                    }
                }
                // Width and height are read before the copy so the fallback creation below can
                // still carry them over.
                Parameter largura = tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                Parameter altura = tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                double largura2 = largura?.AsDouble() ?? 0.0;
                double altura2 = altura?.AsDouble() ?? 0.0;
                ElementId typeId = tray.GetTypeId();
                CableTray copy = null;
                try
                {
                    // The copy keeps the original's type and parameters. The 1 ft shift has no
                    // effect on the result, because its curve is replaced by the second cut to the
                    // original end right after.
                    copy = ElementTransformUtils.CopyElement(doc, tray.Id, axis * 1.0).Select((ElementId id) => doc.GetElement(id)).OfType<CableTray>()
                        .FirstOrDefault();
                }
                catch
                {
                    copy = null;
                }
                if (copy != null)
                {
                    ((LocationCurve)copy.Location).Curve = Line.CreateBound(secondCut, end);
                    secondHalf = copy;
                    stringBuilder.AppendLine($"split: 2º trecho {secondHalf.Id} COPIADO da original e re-curvado towardP1..p1.");
                }
                else
                {
                    // Runs only when copying failed or produced no cable tray. The new run gets
                    // the same type and level, plus width and height when they are positive.
                    secondHalf = CableTray.Create(doc, typeId, secondCut, end, levelId);
                    if (largura2 > 0.0)
                    {
                        secondHalf.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM)?.Set(largura2);
                    }
                    if (altura2 > 0.0)
                    {
                        secondHalf.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM)?.Set(altura2);
                    }
                    stringBuilder.AppendLine($"split: 2º trecho {secondHalf.Id} criado (fresco, fallback).");
                }
                // The original is cut back to run from its start to the first cut, and regenerated
                // so its connectors sit at the new end before they are connected.
                locationCurve.Curve = Line.CreateBound(start, firstCut);
                doc.Regenerate();
            }
            else
            {
                // In this branch the original keeps its length. The existing run whose closest
                // connector is nearest the second cut becomes the second half.
                secondHalf = collinear
                    .OrderBy((CableTray c) => NearestConnector(c, secondCut)?.Origin.DistanceTo(secondCut) ?? double.MaxValue)
                    .FirstOrDefault();
                stringBuilder.AppendLine($"auto-split detectado: reaproveitando {secondHalf?.Id} como 2º trecho (sem criar).");
            }
            ConnectSpliceToHalves(instance, axisConnectors, axis, firstHalf, firstCut, secondHalf, secondCut, stringBuilder);
            // The deferred links pair the second half with the old end neighbour and the first
            // half with the old start neighbour, each at the original end point. This gives at
            // most two pairs, and none at all yields null.
            deferred = new DeferredReconnect();
            if (endNeighborId != null && secondHalf != null)
            {
                deferred.PendingLinks.Add(new DeferredReconnect.ReconnectPair
                {
                    TrayId = secondHalf.Id,
                    NeighborId = endNeighborId,
                    Point = end
                });
            }
            if (startNeighborId != null)
            {
                deferred.PendingLinks.Add(new DeferredReconnect.ReconnectPair
                {
                    TrayId = firstHalf.Id,
                    NeighborId = startNeighborId,
                    Point = start
                });
            }
            if (deferred.PendingLinks.Count == 0)
            {
                deferred = null;
            }
            else
            {
                stringBuilder.AppendLine($"religação da série adiada p/ 2ª transação: {deferred.PendingLinks.Count} ligação(ões).");
            }
            stringBuilder.AppendLine("estado final emenda:");
            foreach (Connector finalConnector in axisConnectors)
            {
                stringBuilder.AppendLine($"  dir={FormatPointText(finalConnector.CoordinateSystem.BasisZ)} lig={finalConnector.IsConnected} -> {DescribeNeighbor(finalConnector)}");
            }
            debug = stringBuilder.ToString();
            return true;
        }

        /// <summary>
        /// A connector faces a side only when its plan direction lies within the 0.7 cone around
        /// axis and its dot has the sign of side. Vertical connectors never qualify, and a side of
        /// 0 never matches.
        /// </summary>
        private static bool FacesSide(Connector connector, XYZ axis, double side)
        {
            XYZ flat = FlattenXY(connector.CoordinateSystem.BasisZ);
            if (flat.GetLength() <= 1E-06)
            {
                return false;
            }
            double dot = flat.Normalize().DotProduct(axis);
            if (Math.Abs(dot) > 0.7)
            {
                return Math.Sign(dot) == Math.Sign(side);
            }
            return false;
        }

        /// <summary>
        /// Detaches the connector from every non-reference connector owned by another element. Each
        /// failed disconnect is skipped and left out of the returned count.
        /// </summary>
        private static int DisconnectFromOthers(Connector connector)
        {
            List<Connector> list = connector.AllRefs.Cast<Connector>().Where((Connector r) => r.ConnectorType != ConnectorType.Reference && r.Owner != null && connector.Owner != null && r.Owner.Id != connector.Owner.Id).ToList();
            int count = 0;
            foreach (Connector item in list)
            {
                try
                {
                    connector.DisconnectFrom(item);
                    count++;
                }
                catch { }
            }
            return count;
        }

        private static string DescribeOwner(Connector connector)
        {
            if (connector?.Owner == null)
            {
                return "—";
            }
            return $"{connector.Owner.GetType().Name}:{connector.Owner.Id}";
        }

        /// <summary>
        /// Reports "(livre)" for a free connector, otherwise the type and id of the first element
        /// connected to it other than its owner.
        /// </summary>
        private static string DescribeNeighbor(Connector connector)
        {
            if (!connector.IsConnected)
            {
                return "(livre)";
            }
            return DescribeOwner(FindNeighbor(connector, connector.Owner?.Id));
        }

        /// <summary>
        /// Collects straight trays, other than the excluded one, running within about 8 degrees of
        /// the axis in either direction and whose line passes within 0.1 ft of the point. Such a
        /// tray is kept if the point projects onto it with 0.05 ft of slack, or lies less than 0.5
        /// ft past one of its ends. For a tray from x=0 to x=3 and a point at x=3.3, the end
        /// distance is 0.3 and the tray is kept; at x=4 it is 1.0 and the tray is skipped.
        /// </summary>
        private static List<CableTray> FindCollinearTrays(Document doc, XYZ point, XYZ axis, ElementId excludedId)
        {
            List<CableTray> list = new List<CableTray>();
            IEnumerable<CableTray> enumerable = from CableTray q in new FilteredElementCollector(doc).OfClass(typeof(CableTray)).Cast<CableTray>()
                where q.Id != excludedId
                select q;
            foreach (CableTray item in enumerable)
            {
                Line line = (item.Location as LocationCurve)?.Curve as Line;
                if (line == null)
                {
                    continue;
                }
                XYZ direction = line.GetEndPoint(1) - line.GetEndPoint(0);
                if (direction.GetLength() < 1E-06)
                {
                    continue;
                }
                direction = direction.Normalize();
                if (Math.Abs(direction.DotProduct(axis)) < 0.99)
                {
                    continue;
                }
                XYZ startPoint = line.GetEndPoint(0);
                XYZ toPoint = point - startPoint;
                double along = toPoint.DotProduct(direction);
                if (!((toPoint - direction * along).GetLength() > 0.1))
                {
                    bool within = along >= -0.05 && along <= line.Length + 0.05;
                    double endDistance = Math.Min(Math.Abs((startPoint - point).DotProduct(direction)), Math.Abs((line.GetEndPoint(1) - point).DotProduct(direction)));
                    if (within || !(endDistance >= 0.5))
                    {
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Attaches the first half on the splice's -axis side and the second half on its +axis
        /// side. Axis connectors still free and not attempted then go through a nearest-connector
        /// pass against both halves.
        /// </summary>
        private static void ConnectSpliceToHalves(FamilyInstance instance, List<Connector> axisConnectors, XYZ axis, CableTray firstHalf, XYZ firstCut, CableTray secondHalf, XYZ secondCut, StringBuilder log)
        {
            HashSet<Connector> used = new HashSet<Connector>();
            ConnectSide(axisConnectors, used, firstHalf, firstCut, axis, -1.0, log, "p0");
            if (secondHalf != null)
            {
                ConnectSide(axisConnectors, used, secondHalf, secondCut, axis, 1.0, log, "p1");
            }
            List<Connector> remaining = axisConnectors.Where((Connector q) => !q.IsConnected && !used.Contains(q)).ToList();
            if (remaining.Count > 0)
            {
                List<CableTray> halves = new List<CableTray> { firstHalf };
                if (secondHalf != null)
                {
                    halves.Add(secondHalf);
                }
                ConnectRemainingGreedy(instance, remaining, halves);
                if (log != null)
                {
                    log.AppendLine($"fallback ganancioso em {remaining.Count} conector(es) restante(s).");
                }
            }
        }

		/// <summary>
		/// The free, unused splice connector facing the given side nearest the cut is joined to the
		/// half's connector nearest the cut. The join is skipped if the half's connector is already
		/// connected or more than 0.5 ft away. The splice connector is marked used before the
		/// connect attempt, so one that throws is also left out of the greedy pass.
		/// </summary>
		private static void ConnectSide(List<Connector> axisConnectors, HashSet<Connector> used, CableTray half, XYZ cutPoint, XYZ axis,
			double side, StringBuilder log, string label)
		{
			Connector spliceConnector = axisConnectors.Where((Connector q) => !q.IsConnected && !used.Contains(q) && FacesSide(q, axis, side)).OrderBy((Connector q) => q.Origin.DistanceTo(cutPoint)).FirstOrDefault();
			if (spliceConnector == null)
			{
				log?.AppendLine($"lado {label}: sem conector de emenda livre.");
				return;
			}
			Connector trayConnector = NearestConnector(half, cutPoint);
			if (trayConnector == null || trayConnector.IsConnected)
			{
				log?.AppendLine($"lado {label}: metade sem conector livre.");
				return;
			}
			double distance = spliceConnector.Origin.DistanceTo(trayConnector.Origin);
			if (distance > 0.5)
			{
				log?.AppendLine($"lado {label}: distância {distance:F3} > 0,5 ft. Não ligado.");
				return;
			}
			used.Add(spliceConnector);
			try
			{
				spliceConnector.ConnectTo(trayConnector);
				log?.AppendLine($"lado {label}: ligado (d={distance:F3}).");
			}
			catch (Exception ex)
			{
				log?.AppendLine($"lado {label}: falha ConnectTo: {ex.Message}");
			}
		}

        /// <summary>
        /// For each still-free connector, connects it to the nearest free non-reference connector
        /// across all given trays, without checking direction, and only when it is under 0.5 ft
        /// away. Connection errors are ignored.
        /// </summary>
        private static void ConnectRemainingGreedy(FamilyInstance instance, List<Connector> connectors, IEnumerable<CableTray> trays)
        {
            List<CableTray> list = trays.Where((CableTray t) => t != null).ToList();
            foreach (Connector item in connectors)
            {
                if (item.IsConnected)
                {
                    continue;
                }
                Connector best = null;
                double bestDistance = double.MaxValue;
                foreach (CableTray candidateTray in list)
                {
                    ConnectorManager connectorManager = candidateTray.ConnectorManager;
                    if (connectorManager == null)
                    {
                        continue;
                    }
                    foreach (Connector candidate in connectorManager.Connectors)
                    {
                        if (!candidate.IsConnected && candidate.ConnectorType != ConnectorType.Reference)
                        {
                            double distance = candidate.Origin.DistanceTo(item.Origin);
							if (distance < bestDistance)
							{
								bestDistance = distance;
								best = candidate;
							}
						}
					}
				}
				if (best != null && bestDistance < 0.5)
				{
					try
					{
						item.ConnectTo(best);
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Returns the nearest non-reference connector whether connected or not. It returns null if
		/// there is no connector manager or no such connector.
		/// </summary>
		private static Connector NearestConnector(MEPCurve curve, XYZ point)
		{
			ConnectorManager connectorManager = curve?.ConnectorManager;
			if (connectorManager == null)
			{
				return null;
			}
			Connector result = null;
			double bestDistance = double.MaxValue;
			foreach (Connector connector in connectorManager.Connectors)
			{
				if (connector.ConnectorType != ConnectorType.Reference)
				{
					double distance = connector.Origin.DistanceTo(point);
					if (distance < bestDistance)
					{
						bestDistance = distance;
						result = connector;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the first non-reference connector linked to this one whose owner differs from
		/// ownerId. A free or null connector gives null.
		/// </summary>
		private static Connector FindNeighbor(Connector connector, ElementId ownerId)
		{
			if (connector == null || !connector.IsConnected)
			{
				return null;
			}
			foreach (Connector allRef in connector.AllRefs)
			{
				if (allRef.ConnectorType != ConnectorType.Reference && allRef.Owner != null && !(allRef.Owner.Id == ownerId))
				{
					return allRef;
				}
			}
			return null;
		}

		/// <summary>
		/// Inspeciona o modelo: lista cada elemento de emenda encontrado e a situacao
		/// dos seus conectores para bandeja e para eletroduto.
		/// </summary>
		public static string ReportSplices(Document doc)
		{
			// Each splice instance of the family is listed by id and position.
			StringBuilder stringBuilder = new StringBuilder();
			List<FamilyInstance> list = (from FamilyInstance e in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
				where string.Equals(e.Symbol?.FamilyName, "Eletrocalha_Emenda Interna Saida Eletrocalha_Eletroduto", StringComparison.OrdinalIgnoreCase)
				select e).ToList();
			stringBuilder.AppendLine($"emendas no modelo: {list.Count}");
			foreach (FamilyInstance item in list)
			{
				ConnectorManager connectorManager = item.MEPModel?.ConnectorManager;
				if (connectorManager == null)
				{
					continue;
				}
				XYZ point = (item.Location as LocationPoint)?.Point ?? XYZ.Zero;
				int trayTotal = 0;
				int trayConnected = 0;
				int outletTotal = 0;
				int outletConnected = 0;
				foreach (Connector connector in connectorManager.Connectors)
				{
					if (connector.ConnectorType == ConnectorType.Reference)
					{
						continue;
					}
					// A connector more than 0.1 ft above the insertion point counts as an outlet,
					// and every other one as a tray connector.
					if (connector.Origin.Z - point.Z > 0.1)
					{
						outletTotal++;
						if (connector.IsConnected)
						{
							outletConnected++;
						}
                    }
                    else
                    {
                        trayTotal++;
                        if (connector.IsConnected)
                        {
                            trayConnected++;
                        }
                    }
                }
                // Flags a splice with fewer than two connected tray connectors or no connected
                // outlet. For example, trays=1/2 with bicos=1/1 is flagged.
                string str = ((trayConnected < 2 || outletConnected < 1) ? "  <== SUSPEITA" : "");
                stringBuilder.AppendLine($"  emenda {item.Id} @ ({point.X:F2}, {point.Y:F2}, {point.Z:F2}) trays={trayConnected}/{trayTotal} bicos={outletConnected}/{outletTotal}{str}");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Replays one deferred link in the caller's own transaction. It returns false for a null
        /// pair, a missing element, or a tray id that is not a cable tray. A pair that is already
        /// linked near its point returns true, so replaying is harmless. Otherwise the nearest free
        /// connectors on both elements must lie within 0.5 ft of each other to be joined, and a
        /// failed connect returns false.
        /// </summary>
        public static bool TryReconnect(Document doc, DeferredReconnect.ReconnectPair pair)
        {
            if (pair == null)
            {
                return false;
            }
            if (!(doc.GetElement(pair.TrayId) is CableTray cableTray) || !(doc.GetElement(pair.NeighborId) is Element element))
            {
                return false;
            }
            if (IsConnectedNear(cableTray, element, pair.Point))
            {
                return true;
            }
            Connector trayConnector = NearestFreeConnector(cableTray, pair.Point);
            Connector neighborConnector = NearestFreeConnector(element, pair.Point);
            if (trayConnector == null || neighborConnector == null)
            {
                return false;
            }
            if (trayConnector.Origin.DistanceTo(neighborConnector.Origin) > 0.5)
            {
                return false;
            }
            try
            {
                trayConnector.ConnectTo(neighborConnector);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads connectors from either a curve element or a family instance. It returns the
        /// nearest free non-reference one, or null.
        /// </summary>
        private static Connector NearestFreeConnector(Element element, XYZ point)
        {
            ConnectorManager connectorManager = (element as MEPCurve)?.ConnectorManager ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (connectorManager == null)
            {
                return null;
            }
            Connector result = null;
            double bestDistance = double.MaxValue;
            foreach (Connector connector in connectorManager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.Reference && !connector.IsConnected)
                {
                    double distance = connector.Origin.DistanceTo(point);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        result = connector;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// True when any connected connector of element within 0.5 ft of point has a non-reference
        /// link owned by other.
        /// </summary>
        private static bool IsConnectedNear(Element element, Element other, XYZ point)
        {
            ConnectorManager connectorManager = (element as MEPCurve)?.ConnectorManager ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (connectorManager == null || other == null)
            {
                return false;
            }
            foreach (Connector connector in connectorManager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.Reference && connector.IsConnected && !(connector.Origin.DistanceTo(point) > 0.5))
                {
                    foreach (Connector allRef in connector.AllRefs)
                    {
                        if (allRef.ConnectorType != ConnectorType.Reference && allRef.Owner != null && allRef.Owner.Id == other.Id)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Drops Z without normalizing, so callers check the length before calling Normalize.
        /// </summary>
        private static XYZ FlattenXY(XYZ vector)
        {
            return new XYZ(vector.X, vector.Y, 0.0);
        }

		/// <summary>
		/// Resultado de emendar+dividir. <c>Success</c> = sucesso, <c>Instance</c>/<c>OutletConnector</c> = emenda
		/// e conector de saida, <c>IsSplit</c> = divisao aplicada, <c>DeferredReconnect</c> = religacao da serie
		/// adiada para a 2a transacao (null se nao houver).
		/// </summary>
		public class SplitResult
		{
			/// <summary>
			/// True once the splice is placed, even if the tray was not divided.
			/// </summary>
			public bool Success;
			/// <summary>
			/// Set only on failure results.
			/// </summary>
			public string Message;
			public FamilyInstance Instance;
			public Connector OutletConnector;
			public bool IsSplit;
			/// <summary>
			/// Set when the splice was placed but the tray stayed whole, such as a curved tray or a
			/// cut too near an end.
			/// </summary>
			public string Warning;
			/// <summary>
			/// Filled only while DebugEnabled is on.
			/// </summary>
			public string Debug;
			public DeferredReconnect DeferredReconnect;
		}

        /// <summary>
        /// Religacao adiada da serie, feita pelo chamador em transacao propria.
        /// </summary>
		public class DeferredReconnect
		{
			/// <summary>
			/// SplitAtSplice adds at most two pairs, one per original tray end. The list reference
			/// is fixed but its contents can change.
			/// </summary>
			public readonly List<ReconnectPair> PendingLinks = new List<ReconnectPair>();

			public class ReconnectPair
			{
				public ElementId TrayId;

				public ElementId NeighborId;

				/// <summary>
				/// Original tray end where the link existed. TryReconnect searches around it within
				/// 0.5 ft.
				/// </summary>
				public XYZ Point;
			}
		}
	}
}
