/*
 * Stores a tag identifier and a placement point on a Revit element through one Extensible Storage
 * schema, and reads them back. WriteTag creates the schema on first use and saves three text
 * fields: the identifier, the element's own UniqueId and the point. TryReadTag only looks the
 * schema up and accepts an entry only when the stored UniqueId matches the element being read.
 * Points pass through XyzToString and StringToXyz as three invariant-culture numbers separated by
 * semicolons.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CircuitExport
{
    /// <summary>
    /// Grava e lê a identidade da tag e o ponto de ancoragem no Extensible Storage do elemento.
    /// </summary>
    public static class TagStorage
    {
        private static readonly Guid SchemaGuid = new Guid("D9A2F6B4-7C18-4E35-A0D1-3F62B8E47C9A");
        private const string FieldTagId = "TagIdentidade";
        private const string FieldSelfUid = "TagSelfUid";
        private const string FieldAnchorXyz = "TagAncora";

        private static Schema EnsureSchema()
        {
            // Reusing a schema already registered in the session keeps writes and reads on one
            // definition with these three string fields.
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null)
                return existing;

            SchemaBuilder sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName("BrasaVoFiacaoTag");
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.SetVendorId("BrasaVo");
            sb.AddSimpleField(FieldTagId, typeof(string));
            sb.AddSimpleField(FieldSelfUid, typeof(string));
            sb.AddSimpleField(FieldAnchorXyz, typeof(string));
            return sb.Finish();
        }

        public static void WriteTag(Element e, string tagId, XYZ placementPoint)
        {
            if (e == null || string.IsNullOrEmpty(tagId))
                return;

            // The new entity replaces any earlier entity of this schema on the element; SetEntity
            // changes the document, which the Revit API allows only inside an open transaction.
            Schema schema = EnsureSchema();
            Entity ent = new Entity(schema);
            ent.Set<string>(FieldTagId, tagId);
            ent.Set<string>(FieldSelfUid, e.UniqueId);
            ent.Set<string>(FieldAnchorXyz, XyzToString(placementPoint));
            e.SetEntity(ent);
        }

        public static bool TryReadTag(Element e, out string tagId, out XYZ placementPoint)
        {
            tagId = null;
            placementPoint = null;
            if (e == null)
                return false;

            // Lookup instead of EnsureSchema, so reading never creates the schema; with no schema
            // registered, nothing can have been written.
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema == null)
                return false;

            try
            {
                Entity ent = e.GetEntity(schema);
                if (ent == null || !ent.IsValid())
                    return false;

                // An entry whose stored UniqueId differs from this element's is treated as absent,
                // so data found on another element is not returned for it.
                string uid = ent.Get<string>(FieldSelfUid);
                if (string.IsNullOrEmpty(uid) || !uid.Equals(e.UniqueId, StringComparison.Ordinal))
                    return false;

                string id = ent.Get<string>(FieldTagId);
                if (string.IsNullOrEmpty(id))
                    return false;

                tagId = id;
                // The point can be null here, when the anchor text is empty or malformed, and the
                // method still returns true.
                placementPoint = StringToXyz(ent.Get<string>(FieldAnchorXyz));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string XyzToString(XYZ p)
        {
            if (p == null)
                return string.Empty;
            // The round-trip format with invariant culture always writes '.' as the decimal mark,
            // so ';' stays unambiguous; (1.5, -2, 0) becomes "1.5;-2;0".
            return p.X.ToString("R", CultureInfo.InvariantCulture) + ";" +
                   p.Y.ToString("R", CultureInfo.InvariantCulture) + ";" +
                   p.Z.ToString("R", CultureInfo.InvariantCulture);
        }

        private static XYZ StringToXyz(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            string[] parts = s.Split(';');
            // Anything other than exactly three parts, or any part that fails to parse, gives null
            // rather than a partial point.
            if (parts.Length != 3)
                return null;
            if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y) &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
            {
                return new XYZ(x, y, z);
            }
            return null;
        }
    }
}
