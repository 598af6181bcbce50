/*
 * Runs the "select in the view" mode of Criar Cotas on the Revit API thread each time the
 * selection window raises its external event: the user picks electrical points in the active
 * view, the space holding most of them is found, and the picked points are dimensioned as one
 * group in a transaction that is undone when no dimension comes out. The summary goes to the
 * window's status line.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CircuitExport;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    public class CriarCotasHandler : IExternalEventHandler
    {
        public Document Doc { get; set; }
        public CriarCotasSelecaoWindow Window { get; set; }

        public string GetName() => "BrasaVo — Criar Cotas";

        public void Execute(UIApplication app)
        {
            var view = app.ActiveUIDocument?.ActiveView;
            if (view == null) return;
            if (view is View3D)
            {
                Window?.SetStatus("Cotas não podem ser criadas em vista 3D. Abra uma planta ou um corte.");
                return;
            }

            try
            {
                var pontos = app.ActiveUIDocument.Selection
                    .PickObjects(ObjectType.Element, new CotaSelectionFilter(), "Selecione os pontos elétricos a cotar e clique em Concluir.")
                    .Select(r => Doc.GetElement(r))
                    .Where(e => e != null)
                    .ToList();
                if (pontos.Count == 0)
                {
                    Window?.SetStatus("Nenhum ponto elétrico selecionado.");
                    return;
                }

                var espaco = CriarCotasCommand.EspacoDosPontos(Doc, view, pontos);
                var res = CriarCotasCommand.ExecutarEmTransacao(Doc, () =>
                    SpaceDimensioner.CreateSpaceDimensions(Doc, view, pontos, espaco));
                Window?.SetStatus(CriarCotasCommand.MontarResumo(res));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Window?.SetStatus("Cancelado.");
            }
        }
    }

    /// <summary>
    /// Electrical points that can be dimensioned: the family instances that ElectricalSelectionFilter
    /// accepts (cable trays are no points).
    /// </summary>
    internal class CotaSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => EhPontoEletrico(elem);

        public bool AllowReference(Reference reference, XYZ position) => false;

        internal static bool EhPontoEletrico(Element elem) =>
            elem is FamilyInstance && new ElectricalSelectionFilter().AllowElement(elem);
    }
}
