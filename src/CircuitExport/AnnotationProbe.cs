/*
 * Tests which annotation kinds a view accepts by actually creating a generic annotation symbol, an
 * element tag, a text note and a generic model instance in it. All four attempts run in one
 * transaction that is always rolled back, so nothing is left in the document. Each probe records
 * whether creation succeeded, plus a detail text, in a ProbeResult, and Summarize turns that into
 * a four-line report. For the generic model the probe also checks that the placed instance is
 * visible in the view.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CircuitExport
{
    // Diagnóstico: para cada tipo de anotação, tenta criar uma de verdade
    // na vista (transação desfeita logo em seguida) e anota se a API ACEITOU.
    public static partial class AnnotationProbe
    {
        /// <summary>
        /// Holds one accepted flag and one detail text per probe. The flags stay false unless a
        /// probe succeeds.
        /// </summary>
        public class ProbeResult
        {
            public bool SymbolAccepted;
            public bool TagAccepted;
            public bool TextNoteAccepted;
            public bool GenericModelVisible;
            public string Summarize()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("Anotação genérica (Símbolo): " + (SymbolAccepted ? "ACEITA" : "RECUSADA") + " — " + SymbolDetail);
                builder.AppendLine("Tag de elemento:             " + (TagAccepted ? "ACEITA" : "RECUSADA") + " — " + TagDetail);
                builder.AppendLine("Nota de texto:               " + (TextNoteAccepted ? "ACEITA" : "RECUSADA") + " — " + TextNoteDetail);
                builder.AppendLine("Modelo genérico (visível):   " + (GenericModelVisible ? "ACEITO" : "RECUSADO") + " — " + GenericModelDetail);
                return builder.ToString();
            }

            /// <summary>
            /// The "não testado" defaults remain whenever a probe never ran, for example after the
            /// outer catch in RunProbes.
            /// </summary>
            public string SymbolDetail = "não testado";
            public string TagDetail = "não testado";
            public string TextNoteDetail = "não testado";
            public string GenericModelDetail = "não testado";
        }

        /// <summary>
        /// Each probe catches its own creation errors and only writes into the shared result, so
        /// one probe failing at creation does not stop the ones after it.
        /// </summary>
        public static ProbeResult RunProbes(Document document, View view)
        {
            ProbeResult result = new ProbeResult();
            // The point is computed before the transaction starts, and the symbol, tag and text
            // note probes all use it.
            XYZ origin = ViewFrame.Create(document, view).Origin();
            using (Transaction transaction = new Transaction(document, "Sonda de anotações (desfeita)"))
            {
                transaction.Start();
                try
                {
                    ProbeSymbol(document, view, origin, result);
                    ProbeTag(document, view, origin, result);
                    ProbeTextNote(document, view, origin, result);
                    // The generic model goes at FindModelPlacementPoint's point, or at the view
                    // origin when that returns null.
                    ProbeGenericModel(document, view, FindModelPlacementPoint(document, view) ?? origin, result);
                }
                catch (Exception ex)
                {
                    // Reached only by exceptions thrown outside the probes' own try blocks. The
                    // probes after the failing one are skipped, and the message is appended to
                    // SymbolDetail whichever probe failed.
                    result.SymbolDetail = result.SymbolDetail + " | sonda interrompida: " + ex.Message;
                }
                finally
                {
                    // The rollback is in finally so that every probe element is discarded, whether
                    // the probes succeed or throw.
                    transaction.RollBack();
                }
            }
            return result;
        }

        // Anotação genérica (componente de família Símbolo).
        private static void ProbeSymbol(Document document, View view, XYZ point, ProbeResult result)
        {
            string familyName;
            string typeName;
            // The family and type names come from WiringRouter. Both the family name and the type
            // name must match, ignoring case, among generic annotation symbols.
            global::App.Electrical.WiringRouter.GetFamilyNames(out familyName, out typeName, false);
            FamilySymbol symbol = new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                .Cast<FamilySymbol>()
                .FirstOrDefault(candidate => candidate.Family != null && candidate.Family.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase) && candidate.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
            if (symbol == null)
            {
                result.SymbolDetail = $"família \"{familyName}\" / tipo \"{typeName}\" não está no projeto";
                return;
            }
            try
            {
                // An inactive symbol cannot be placed, so it is activated and the document
                // regenerated first. The same step appears in the tag and generic model probes.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    document.Regenerate();
                }
                // This is the overload that places the instance in the given view, which is what
                // tests whether the view accepts annotation symbols.
                Autodesk.Revit.DB.FamilyInstance instance = document.Create.NewFamilyInstance(point, symbol, view);
                result.SymbolAccepted = instance != null;
                result.SymbolDetail = ((instance != null) ? "ok" : "NewFamilyInstance retornou null");
            }
            catch (Exception ex)
            {
                result.SymbolDetail = ex.GetType().Name + ": " + ex.Message;
            }
        }

        // Tag de elemento: IndependentTag sobre o primeiro dispositivo
        // elétrico visível na vista.
        private static void ProbeTag(Document document, View view, XYZ point, ProbeResult result)
        {
            // Because the collector is scoped to the view, only electrical fixtures visible there
            // are candidates, and the first one becomes the tag's target.
            Element target = new FilteredElementCollector(document, view.Id).OfCategory(BuiltInCategory.OST_ElectricalFixtures).WhereElementIsNotElementType().FirstElement();
            if (target == null)
            {
                result.TagDetail = "nenhum dispositivo elétrico visível na vista para servir de alvo";
                return;
            }
            // The tag family and type names are resolved from the current TagFamilyStore entry,
            // with two literal names passed in.
            global::App.Electrical.TagFamilyStore.ResolveTags(global::App.Electrical.TagFamilyStore.Current().A, "Anotação Dispositivos Elétricos_NB_Tools", "Nº do Circuito", out var tagFamilyName, out var tagTypeName);
            FamilySymbol tagSymbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault(candidate => candidate.Family != null && string.Equals(candidate.Family.Name, tagFamilyName, StringComparison.OrdinalIgnoreCase) && string.Equals(candidate.Name, tagTypeName, StringComparison.OrdinalIgnoreCase));
            if (tagSymbol == null)
            {
                result.TagDetail = $"família de tag \"{tagFamilyName}\" / tipo \"{tagTypeName}\" não está no projeto";
                return;
            }
            try
            {
                if (!tagSymbol.IsActive)
                {
                    tagSymbol.Activate();
                    document.Regenerate();
                }
                // Creates the tag with a leader and horizontal orientation, referencing the target
                // fixture, at the shared probe point.
                IndependentTag tag = IndependentTag.Create(document, tagSymbol.Id, view.Id, new Reference(target), true, TagOrientation.Horizontal, point);
                result.TagAccepted = tag != null;
                result.TagDetail = ((tag != null) ? ("ok (alvo: " + target.Name + ")") : "IndependentTag.Create retornou null");
            }
            catch (Exception ex)
            {
                result.TagDetail = ex.GetType().Name + ": " + ex.Message;
            }
        }

        // Nota de texto.
        private static void ProbeTextNote(Document document, View view, XYZ point, ProbeResult result)
        {
            // Takes the first text note type in the project; any type is enough to test placement.
            TextNoteType textType = new FilteredElementCollector(document)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault();
            if (textType == null)
            {
                result.TextNoteDetail = "nenhum tipo de texto no projeto";
                return;
            }
            try
            {
                TextNote note = TextNote.Create(document, view.Id, point, "sonda", textType.Id);
                result.TextNoteAccepted = note != null;
                result.TextNoteDetail = ((note != null) ? "ok" : "TextNote.Create retornou null");
            }
            catch (Exception ex)
            {
                result.TextNoteDetail = ex.GetType().Name + ": " + ex.Message;
            }
        }

        // Modelo genérico + checagem: a API aceita, mas a categoria
        // "Modelos genéricos" está ligada nesta vista?
        private static void ProbeGenericModel(Document document, View view, XYZ point, ProbeResult result)
        {
            // Because && binds tighter than ||, a symbol qualifies if its family is either
            // one-level-based or work-plane-based, and each branch checks for a null family.
            FamilySymbol symbol = new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .Cast<FamilySymbol>()
                .FirstOrDefault(candidate => candidate.Family != null && candidate.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased || candidate.Family != null && candidate.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased);
            string categoryState;
            try
            {
                // The category state is read before the symbol check, so it appears in the detail
                // even when no symbol is found. A failure to read it is recorded as text rather
                // than ending the probe.
                categoryState = ((!view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_GenericModel))) ? "categoria \"Modelos genéricos\" visível" : "categoria \"Modelos genéricos\" OCULTA nesta vista");
            }
            catch (Exception ex)
            {
                categoryState = "estado da categoria indisponível (" + ex.GetType().Name + ")";
            }
            if (symbol == null)
            {
                result.GenericModelDetail = "nenhum modelo genérico livre no projeto para testar (teste inconclusivo) — " + categoryState;
                return;
            }
            try
            {
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    document.Regenerate();
                }
                // This overload places a model element that is not tied to the view, which is why
                // visibility is checked separately afterwards.
                Autodesk.Revit.DB.FamilyInstance instance = document.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural);
                if (instance == null)
                {
                    result.GenericModelDetail = "NewFamilyInstance retornou null";
                    return;
                }
                // Regeneration is needed before the view-scoped collector can include the new
                // instance.
                document.Regenerate();
                // The instance counts as visible only if the view-scoped collector returns its id.
                // It can be placed successfully yet still be reported as not visible.
                bool visible = new FilteredElementCollector(document, view.Id).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType().Any(element => element.Id == instance.Id);
                result.GenericModelVisible = visible;
                result.GenericModelDetail = "" + (visible ? "ok (colocado e visível na vista)" : "colocado, mas NÃO visível nesta vista") + $" — família de teste: \"{symbol.Family.Name}\" / \"{symbol.Name}\"; {categoryState}";
            }
            catch (Exception ex)
            {
                result.GenericModelDetail = ex.GetType().Name + ": " + ex.Message;
            }
        }
    }
}
