/*
 * A selection filter for electrical items. It accepts cable trays, the four electrical and
 * lighting categories, and conduit fittings named as junction boxes. Any other family instance
 * passes only if it has at least one electrical-domain connector.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using CircuitExport;

namespace FenbeLio.Commands
{
    internal class ElectricalSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Cable trays are not family instances, so they must be accepted before the type check
            // below.
            if (elem is CableTray) return true;
            if (elem is not FamilyInstance fi) return false;

            var catId = fi.Category == null ? 0 : CategoryIds.GetIdValue(fi.Category.Id);
            if (catId == (long)BuiltInCategory.OST_ElectricalFixtures ||
                catId == (long)BuiltInCategory.OST_LightingDevices ||
                catId == (long)BuiltInCategory.OST_LightingFixtures ||
                catId == (long)BuiltInCategory.OST_ElectricalEquipment) return true;

            // Caixas de passagem: família da categoria Conduit Fitting.
            // Detecta pelo nome da família ou do tipo.
            if (catId == (long)BuiltInCategory.OST_ConduitFitting)
                return IsCaixaDePassagem(fi);

            // Conduit fittings have already returned above, so this connector fallback applies
            // only to other categories.
            if (fi.MEPModel?.ConnectorManager == null) return false;
            foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                if (c.Domain == Domain.DomainElectrical) return true;
            return false;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;

        /// <summary>
        /// Matches two spellings of "junction box" in the family or type name, comparing in upper
        /// case so case doesn't matter. For example, family "Caixa de Passagem 4x4" becomes "CAIXA
        /// DE PASSAGEM 4X4" and matches. Null names become empty strings and match nothing.
        /// </summary>
        internal static bool IsCaixaDePassagem(FamilyInstance fi)
        {
            var familyName = fi.Symbol?.FamilyName?.ToUpperInvariant() ?? "";
            var typeName   = fi.Name?.ToUpperInvariant() ?? "";

            // Variações de nomenclatura
            return familyName.Contains("CAIXA DE PASSAGEM") ||
                   typeName.Contains("CAIXA DE PASSAGEM")   ||
                   familyName.Contains("CX DE PASSAGEM")    ||
                   typeName.Contains("CX DE PASSAGEM");
        }
    }
}
