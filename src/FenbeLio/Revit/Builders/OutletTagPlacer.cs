/*
 * Places circuit annotation tags beside outlets in one view and reports counts of what was
 * created, deleted and skipped. Tags of the two tag family/type pairs are deleted from the view
 * before new ones are made, so a rerun replaces the earlier ones. FNT modules from every circuit
 * are grouped by host, circuit number and rounded apparent power, and each group gets one tag on
 * its first module. Tags on the same host are stacked along the host's facing direction, spaced by
 * a per-host counter. Revit needs an open transaction for the Activate, Delete and Create calls
 * made here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FenbeLio.Revit.Collectors;

namespace FenbeLio.Revit.Builders
{
    public static class OutletTagPlacer
    {
        public const string TagFamilia100VA = "Anotação Dispositivos Elétricos_NB_Tools";
        public const string TagTipo100VA    = "Nº do Circuito";
        public const string TagFamiliaTUG   = "Anotação Tomadas NB_Tools";
        public const string TagTipoTUG      = "Anotação Circuito + VA + Comentário";

        /// <summary>
        /// Lengths are in feet, Revit's internal unit. With DeslocNormalFt at zero the tag point
        /// moves only along the facing direction.
        /// </summary>
        private const double DeslocNormalFt = 0.0;
        private const double AlturaBaseFt   = 1.2;
        private const double PassoFt        = 0.6;
        private const double DesvioHostFt   = 0.8;
        /// <summary>
        /// Tolerance in VA for treating a module's apparent power as 100 VA.
        /// </summary>
        private const double TolVA          = 0.50;

        /// <summary>
        /// Counters filled by ColocarTags; the "Ignorados" and "Falhas" fields count groups
        /// skipped, not single modules.
        /// </summary>
        public class Resultado
        {
            public int  TagsCriadas;
            public int  TagsApagadas;
            public int  GruposIgnoradosSemHost;
            public int  GruposIgnoradosSemPos;
            public int  Falhas100VA;
            public int  FalhasTUG;
            public bool Familia100VAAusente;
            public bool FamiliaTUGAusente;
        }

        public static Resultado ColocarTags(
            Document doc,
            View view,
            List<DadosCircuito> circuitos)
        {
            var r = new Resultado();

            // A missing pair leaves its flag set, and groups needing it are counted as failures
            // instead of stopping the run.
            var tipo100VA = ObterTipoTag(doc, TagFamilia100VA, TagTipo100VA);
            var tipoTUG   = ObterTipoTag(doc, TagFamiliaTUG,   TagTipoTUG);
            r.Familia100VAAusente = (tipo100VA == null);
            r.FamiliaTUGAusente   = (tipoTUG == null);

            // A symbol must be active before IndependentTag.Create can use it.
            if (tipo100VA != null && !tipo100VA.IsActive) tipo100VA.Activate();
            if (tipoTUG   != null && !tipoTUG.IsActive)   tipoTUG.Activate();

            // Deletion runs before any creation, so tags made later in this call are never removed
            // by it.
            r.TagsApagadas = ApagarTagsExistentes(doc, view);

            var modulosFNT = circuitos
                .SelectMany(c => c.Modulos)
                .Where(m => m.Tipo == TipoFiacao.FNT)
                .ToList();

            // The key is built from the resolved host, so modules nested under the same parent
            // share a HostId. Modules with no host all fall under InvalidElementId and are skipped
            // as one group below. A null circuit number is keyed as an empty string.
            var grupos = modulosFNT.GroupBy(m => {
                Element host = ResolverHostDoModulo(m);
                return new
                {
                    HostId  = host?.Id ?? ElementId.InvalidElementId,
                    Circuito= m.NumeroCircuito ?? "",
                    FaixaVA = BucketElevacao(VA(m.Modulo))
                };
            }).ToList();

            var seqPorHost = new Dictionary<ElementId, int>();

            foreach (var grupo in grupos)
            {
                // Only the first module of each group is tagged, and it decides the tag family.
                var rep = grupo.First();

                Element host = ResolverHostDoModulo(rep);
                if (host == null) { r.GruposIgnoradosSemHost++; continue; }

                // The tag points at the module itself, which may be a nested sub-component, while
                // its position comes from the host.
                var modDoHost = rep.Modulo ?? host;   // pode ser sub-componente
                var locMod    = host     .Location as LocationPoint;
                var locRef    = modDoHost.Location as LocationPoint;
                // The host's point wins; the module's point is used only when the host has no
                // LocationPoint.
                XYZ pHost = locMod?.Point ?? locRef?.Point;
                if (pHost == null) { r.GruposIgnoradosSemPos++; continue; }

                // NaN (no readable value) fails this test and selects the TUG tag. Example: 99.7
                // VA gives |−0.3| < 0.5, so it uses the 100 VA tag.
                bool va100 = Math.Abs(VA(rep.Modulo) - 100.0) < TolVA;
                FamilySymbol tag = va100 ? tipo100VA : tipoTUG;
                if (tag == null) { if (va100) r.Falhas100VA++; else r.FalhasTUG++; continue; }

                // The first group on a host gets seq 0, the next 1, and so on. The order follows
                // the grouping order of the FNT modules.
                int seq;
                seqPorHost.TryGetValue(host.Id, out seq);
                seqPorHost[host.Id] = seq + 1;

                XYZ u, eixo;
                OrientarTag(host, out u, out eixo);

                int qtdVar = QtdVarriosDoHost(host);
                // Hosts with more than one sub-component start their stack 0.8 ft further out.
                double desvio = qtdVar > 1 ? DesvioHostFt : 0.0;

                // Example: the third group (seq 2) on a host with two sub-components sits 1.2 +
                // 0.8 + 2 × 0.6 = 3.2 ft from the host point along u.
                XYZ ponto = pHost + eixo * DeslocNormalFt
                                  + u * (AlturaBaseFt + desvio + seq * PassoFt);
                // The height is reset to the host's, so only the plan position is offset.
                ponto = new XYZ(ponto.X, ponto.Y, pHost.Z);

                IndependentTag.Create(
                    doc,
                    tag.Id,
                    view.Id,
                    new Reference(modDoHost),
                    false,
                    TagOrientation.Horizontal,
                    ponto);
                r.TagsCriadas++;
            }
            return r;
        }

        /// <summary>
        /// Sets u to the host's horizontal facing direction and eixoVarrios to the direction across
        /// it. For anything that is not a FamilyInstance, it falls back to world Y and X.
        /// </summary>
        private static void OrientarTag(Element host, out XYZ u, out XYZ eixoVarrios)
        {
            u            = XYZ.BasisY;
            eixoVarrios  = XYZ.BasisX;

            FamilyInstance fi = host as FamilyInstance;
            if (fi == null) return;

            XYZ[] candidatos;
            try
            {
                Transform tr = fi.GetTransform();
                // Candidates are tried in order: facing, then the transform's Z, then its Y. A
                // transform failure leaves only the facing direction.
                candidatos = new[] { fi.FacingOrientation,
                                     tr?.BasisZ, tr?.BasisY };
            }
            catch { candidatos = new[] { fi.FacingOrientation }; }

            XYZ uFacing = null;
            foreach (var c in candidatos)
            {
                // Vertical or null candidates are skipped, because flattening them to the XY plane
                // gives a near-zero vector that cannot be normalized.
                if (c == null || c.IsZeroLength()) continue;
                var cZ0 = new XYZ(c.X, c.Y, 0);
                if (cZ0.GetLength() < 1e-6) continue;
                uFacing = cZ0.Normalize(); break;
            }
            if (uFacing != null) u = uFacing;

            XYZ handZ0 = null;
            XYZ hand = fi.HandOrientation;
            if (hand != null && !hand.IsZeroLength())
            {
                var h0 = new XYZ(hand.X, hand.Y, 0);
                if (h0.GetLength() >= 1e-6) handZ0 = h0.Normalize();
            }
            // Without a usable hand direction, u is turned a quarter turn clockwise. For example,
            // u = (0,1,0) gives (1,0,0).
            eixoVarrios = handZ0 ?? new XYZ(u.Y, -u.X, 0);
        }

        private static int ApagarTagsExistentes(Document doc, View view)
        {
            var ids = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>()
                .Where(t => ehNossaTag(doc, t))
                .Select(t => t.Id)
                .ToList();
            if (ids.Count == 0) return 0;
            doc.Delete(ids);
            return ids.Count;
        }

        /// <summary>
        /// Matches only the two exact family/type name pairs, ignoring case. Tags whose type is
        /// missing or has no family are kept.
        /// </summary>
        private static bool ehNossaTag(Document doc, IndependentTag t)
        {
            var typ = doc.GetElement(t.GetTypeId()) as FamilySymbol;
            if (typ == null || typ.Family == null) return false;
            string fam = typ.Family.Name;
            string nom = typ.Name;
            return (string.Equals(fam, TagFamilia100VA, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(nom, TagTipo100VA,   StringComparison.OrdinalIgnoreCase))
                || (string.Equals(fam, TagFamiliaTUG, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(nom, TagTipoTUG,   StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A module nested in a parent instance resolves to the parent. Otherwise Elemento is used,
        /// then the module, and null input gives null.
        /// </summary>
        private static Element ResolverHostDoModulo(ModuloEletrico m)
        {
            if (m == null) return null;
            var mod = m.Modulo;
            if (mod != null)
            {
                if (mod.SuperComponent is FamilyInstance fiPai) return fiPai;
            }
            return m.Elemento ?? mod;
        }

        private static int QtdVarriosDoHost(Element bush)
        {
            // Counts sub-components of the host; non-instances, a null list or an exception all
            // give 0.
            var fi = bush as FamilyInstance; if (fi == null) return 0;
            try { return fi.GetSubComponentIds()?.Count ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Rounds to steps of 0.5 (the Max always yields 0.5). For example, 100.2 / 0.5 = 200.4
        /// rounds to 200. NaN maps to int.MinValue so all unreadable values share one bucket.
        /// </summary>
        private static int BucketElevacao(double z)
        {
            if (double.IsNaN(z)) return int.MinValue;
            double passo = Math.Max(0.5, 0.0001);
            return (int)Math.Round(z / passo);
        }

        /// <summary>
        /// Reads apparent power in VA from an integer value as-is, or from a double converted out
        /// of internal units. It returns NaN when the instance, parameter or value is missing, or
        /// for other storage types.
        /// </summary>
        private static double VA(FamilyInstance inst)
        {
            if (inst == null) return double.NaN;
            var p = inst.LookupParameter("Potência Aparente (VA)");
            if (p == null || !p.HasValue) return double.NaN;
            switch (p.StorageType)
            {
                case StorageType.Integer: return p.AsInteger();
                case StorageType.Double:  return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.VoltAmperes);
            }
            return double.NaN;
        }

        /// <summary>
        /// Takes the first symbol whose family and type names both match, ignoring case, or null if
        /// none does.
        /// </summary>
        private static FamilySymbol ObterTipoTag(Document doc, string familia, string tipo)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(fs =>
                    fs.Family != null
                    && string.Equals(fs.Family.Name, familia, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(fs.Name,        tipo,    StringComparison.OrdinalIgnoreCase));
        }
    }
}
