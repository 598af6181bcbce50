/*
 * Finds where an electrical element's tag should sit and lays out its leader. GetAnchorPoint tries
 * four sources in turn: an electrical connector origin, the bounding-box centre of the topmost
 * super-component, that component's transform origin, and finally its location point.
 * ComputeTagPoint offsets a default head from the anchor in the view frame's UV space. When a
 * placer is given, it also hands the placer ring-shaped candidates from CoucheCol. PlaceTagLeader
 * then sets the head, leader end and elbow, each in its own guarded step. A failed step adds a
 * line to a shared, deduplicated static message list, and the remaining steps still run.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using CircuitExport;

namespace App.Electrical
{
    // Calcule la position de la tête de tag et pose le leader : on cherche un
    // emplacement libre autour de l'ancre, en anneaux de plus en plus larges.
    internal static class TagLeaderLayout
    {
        private const double MargeCoteFt = 0.5;
        private const double HauteurTeteFt = 0.5;
        private const double MargeElementFt = 0.5;
        private const double LargeurTeteFt = 1.2;
        private const double PasRadialFt = 0.5;
        private const int PlagesRadiales = 4;
        private const int DivisionsAngulaires = 10;
        private const double RetraitLeaderFt = 0.13;

        // Point d'ancrage du tag sur l'élément.
        public static XYZ GetAnchorPoint(Element el, View vue)
        {
            // A null element gives null, and so does the whole fallback chain when no source
            // yields a point.
            if (el == null) return null;

            // 1) Origine d'un connecteur électrique (ou de celui d'un sous-composant).
            XYZ connecteurs = PointConnecteur(el);
            // Connectors are searched on the element itself, before climbing to its
            // super-component.
            if (connecteurs != null) return connecteurs;

            Element source = RepresentantPlacement(el);

            // 2) Centre de la boîte englobante du représentant (sans vue),
            //    passé par sa transformée si elle existe.
            try
            {
                // Passing null asks for the box with no view. Any exception here falls silently
                // through to the next strategy.
                BoundingBoxXYZ bb = source.get_BoundingBox(null);
                if (bb != null)
                {
                    XYZ milieu = (bb.Min + bb.Max) * 0.5;
                    return bb.Transform != null ? bb.Transform.OfPoint(milieu) : milieu;
                }
            }
            catch { }

            // 3) Instance : origine de la transformée.
            FamilyInstance fi = source as FamilyInstance;
            if (fi != null)
            {
                try
                {
                    Transform t = fi.GetTransform();
                    if (t?.Origin != null) return t.Origin;
                }
                catch { }
            }

            // 4) Point de localisation.
            LocationPoint lp = source.Location as LocationPoint;
            return lp?.Point;
        }

        // Origine du premier connecteur électrique, sinon celle trouvée dans
        // un sous-composant ; null si rien d'exploitable.
        private static XYZ PointConnecteur(Element el)
        {
            FamilyInstance fi = el as FamilyInstance;
            // A null element stops this branch, including a null from GetElement during recursion,
            // and so does any non-instance.
            if (fi == null) return null;
            try
            {
                ConnectorManager cm = fi.MEPModel?.ConnectorManager;
                if (cm != null)
                {
                    foreach (Connector connecteur in cm.Connectors)
                        if (connecteur.Domain == Domain.DomainElectrical && connecteur.Origin != null)
                            return connecteur.Origin;
                }
            }
            catch { }
            try
            {
                // The search is depth-first. Each sub-component and its own nested parts are
                // searched before the next one, and the first match wins.
                ICollection<ElementId> sousComposants = fi.GetSubComponentIds();
                if (sousComposants != null)
                    foreach (ElementId id in sousComposants)
                    {
                        XYZ point = PointConnecteur(fi.Document.GetElement(id));
                        if (point != null) return point;
                    }
            }
            catch { }
            return null;
        }

        // Remonte la chaîne des super-composants (8 niveaux au plus).
        private static Element RepresentantPlacement(Element el)
        {
            Element courant = el;
            // The climb is capped at 8 steps, so a longer chain stops at the eighth ancestor
            // instead of its top.
            for (int niveau = 0; niveau < 8; niveau++)
            {
                Element superieur = (courant as FamilyInstance)?.SuperComponent;
                if (superieur == null) break;
                courant = superieur;
            }
            return courant;
        }

        // Positionne la tête ; sans placeur, garde la position par défaut.
        public static XYZ ComputeTagPoint(ViewFrame carte, XYZ angleCible, int misesAuGabarit, GridPlacer placeur)
        {
            UV anchor = carte.ToUV(angleCible);
            // Each unit of misesAuGabarit raises the anchor by half a foot, so 2 adds 1.0 in V.
            // The default head then sits a further 0.5 out in both U and V.
            double ancrageV = anchor.V + misesAuGabarit * 0.5;
            UV tete = new UV(anchor.U + PasRadialFt, ancrageV + PasRadialFt);
            if (placeur == null) return carte.PointAt(tete.U, tete.V);

            // Candidates are centred on the shifted anchor, not on the default head.
            UV placee = placeur.FindSlot(tete, LargeurTeteFt, HauteurTeteFt, CoucheCol(anchor.U, ancrageV, carte.IsView3D));
            return carte.PointAt(placee.U, placee.V);
        }

        // Candidats en anneaux carrés de plus en plus larges autour de l'ancre.
        private static IEnumerable<UV> CoucheCol(double ancrageU, double ancrageV, bool vue3D)
        {
            (int, int)[] angles = vue3D
                ? new (int, int)[] { (1, 1), (-1, 1), (1, -1), (-1, -1), (1, 0), (-1, 0), (0, 1), (0, -1) }
                : new (int, int)[] { (1, 1), (-1, 1), (1, -1), (-1, -1) };
            // In 2D, 4 rings of 4 diagonal corners give 16 candidates. In 3D, 10 rings of 8
            // directions give 80. The radius grows by 0.5 per ring, from 0.5 up to 5.0, and values
            // are produced lazily, only as far as the placer reads them.
            int ancres = vue3D ? 10 : 4;
            for (int plage = 0; plage < ancres; plage++)
            {
                double rayon = 0.5 + plage * 0.5;
                foreach ((int dx, int dy) in angles)
                    yield return new UV(ancrageU + dx * rayon, ancrageV + dy * rayon);
            }
        }

        public static void PlaceTagLeader(Document doc, IndependentTag tag, Reference tagable, XYZ leaderEnd, XYZ tag0, ViewFrame carte)
        {
            // Without a tag or a reference, nothing is changed or logged.
            if (tag == null || tagable == null) return;
            TenterSansEchouer("TagHeadPosition", () => tag.TagHeadPosition = tag0);
            TenterSansEchouer("HasLeader", () => { if (!tag.HasLeader) tag.HasLeader = true; });
            TenterSansEchouer("LeaderEndCondition", () => tag.LeaderEndCondition = LeaderEndCondition.Free);

            UV uvAncre = carte.ToUV(leaderEnd);
            // The head position is read back from the tag, so if setting it failed, the existing
            // position is used.
            UV uvTete = carte.ToUV(tag.TagHeadPosition);
            double ddU = uvTete.U - uvAncre.U;
            double ddV = uvTete.V - uvAncre.V;
            double longueur = System.Math.Sqrt(ddU * ddU + ddV * ddV);
            // The leader end is pulled 0.13 from the anchor toward the head. For example, anchor
            // (0,0) and head (3,4) give length 5 and an end at (0.078, 0.104). Shorter spans use
            // carte.Snap of the anchor instead, which also avoids dividing by zero.
            XYZ pointLeader = longueur > RetraitLeaderFt
                ? carte.PointAt(uvAncre.U + ddU / longueur * RetraitLeaderFt, uvAncre.V + ddV / longueur * RetraitLeaderFt)
                : carte.Snap(leaderEnd);

            TenterSansEchouer("SetLeaderEnd", () => tag.SetLeaderEnd(tagable, pointLeader));
            TenterSansEchouer("SetLeaderElbow", () =>
            {
                // coude placé à 10 % du leader, depuis son extrémité
                UV uvPointeFin = carte.ToUV(pointLeader);
                UV uvTeteElbow = carte.ToUV(tag.TagHeadPosition);
                // Continuing the example, the elbow lands at (0.370, 0.494).
                tag.SetLeaderElbow(tagable, carte.PointAt(
                    uvPointeFin.U + (uvTeteElbow.U - uvPointeFin.U) * 0.1,
                    uvPointeFin.V + (uvTeteElbow.V - uvPointeFin.V) * 0.1));
            });
        }

        /// <summary>
        /// Shared across all calls and all tags, and reset only by ClearMessages.
        /// </summary>
        private static List<string> journalBrut = new List<string>();
        /// <summary>
        /// Logs the exception type and message under the operation name instead of letting the
        /// exception escape.
        /// </summary>
        private static void TenterSansEchouer(string operation, Action action)
        {
            try { action(); }
            catch (System.Exception err) { Consigner(operation + ": " + err.GetType().Name + ": " + err.Message); }
        }

        /// <summary>
        /// Returns the live list, not a copy. After ClearMessages, a previously returned list still
        /// holds the old messages.
        /// </summary>
        public static List<string> GetMessages() { return journalBrut; }
        public static void ClearMessages() { journalBrut = new List<string>(); }
        /// <summary>
        /// An exact duplicate message is stored only once.
        /// </summary>
        private static void Consigner(string msg) { if (!GetMessages().Contains(msg)) GetMessages().Add(msg); }
    }
}
