/*
 * Keeps preferred and blocked conduit routing groups, each a list of id strings, and stores them
 * on a Revit element through extensible storage. RoutePreferences is the in-memory holder;
 * RouteStorage encodes its groups into two string fields of a V2 schema, reads them back, and also
 * reads or removes an older single-field schema whose id list becomes one preferred group. Saving
 * an empty state clears storage, and loading gives null when nothing usable is stored. Writing and
 * deleting entities need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CircuitExport
{
    public class RoutePreferences
    {
        /// <summary>
        /// Getters return these lists themselves and setters keep the caller's list without
        /// copying, so outside edits change this state; Clone gives an independent copy.
        /// </summary>
        private List<List<string>> _preferredGroups = new List<List<string>>();
        private List<List<string>> _blockedGroups = new List<List<string>>();

        public List<List<string>> GetPreferredGroups()
        {
            return _preferredGroups;
        }

        public void SetPreferredGroups(List<List<string>> groups)
        {
            _preferredGroups = groups;
        }

        public List<List<string>> GetBlockedGroups()
        {
            return _blockedGroups;
        }

        public void SetBlockedGroups(List<List<string>> groups)
        {
            _blockedGroups = groups;
        }

        /// <summary>
        /// Only the outer lists are checked, so [[]] counts as having groups; saving it writes
        /// blank fields that load back as null.
        /// </summary>
        public bool HasNoGroups()
        {
            return (GetPreferredGroups() == null || GetPreferredGroups().Count == 0) &&
                (GetBlockedGroups() == null || GetBlockedGroups().Count == 0);
        }

        public RoutePreferences Clone()
        {
            var copy = new RoutePreferences();
            // Each inner list is copied, so editing the copy's groups leaves this instance
            // unchanged; a null outer list becomes an empty one.
            copy.SetPreferredGroups(GetPreferredGroups()?.Select(x => new List<string>(x)).ToList() ?? new List<List<string>>());
            copy.SetBlockedGroups(GetBlockedGroups()?.Select(x => new List<string>(x)).ToList() ?? new List<List<string>>());
            return copy;
        }
    }

    public static class RouteStorage
    {
        private static readonly Guid OldSchemaGuid = new Guid("A3E7C1D2-5B94-4F68-9C20-8D41F7A6B3E5");
        private const string OldFieldName = "ConduitUniqueIds";

        private static readonly Guid SchemaGuid = new Guid("6F2B9E84-1C57-4A3D-B8E6-92D04C7F5A31");
        private const string FieldPreferidos = "PreferidosGrupos";
        private const string FieldBloqueados = "BloqueadosGrupos";

        private static Schema BuildSchema()
        {
            // Returns the schema already in memory and builds it only when it is absent.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("BrasaVoRotaPreferencialV2");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("BrasaVo");

            builder.AddSimpleField(FieldPreferidos, typeof(string));
            builder.AddSimpleField(FieldBloqueados, typeof(string));

            return builder.Finish();
        }

        internal static string EncodeGroups(List<List<string>> groups)
        {
            if (groups == null) return string.Empty;
            // Null groups, empty ids and groups left empty are dropped, e.g.
            // [["a","","b"],[],["c"]] becomes "a;b|c". Ids containing ';' or '|' would be split
            // apart on decode.
            var parts = groups.Where(g => g != null).Select(g => string.Join(";", g.Where(id => !string.IsNullOrEmpty(id)))).Where(s => s.Length > 0);
            return string.Join("|", parts);
        }

        private static List<List<string>> DecodeGroups(string encoded)
        {
            var result = new List<List<string>>();
            if (string.IsNullOrEmpty(encoded)) return result;
            // Inverse of EncodeGroups: "a;b||c" becomes [["a","b"],["c"]], with empty pieces
            // skipped at both levels.
            foreach (var part in encoded.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ids = part.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (ids.Count > 0)
                    result.Add(ids);
            }
            return result;
        }

        public static void SavePreferences(Element element, RoutePreferences state)
        {
            if (element == null) return;
            // A null or empty state removes both the V2 and legacy entities instead of writing
            // blank fields.
            if (state == null || state.HasNoGroups())
            {
                ClearPreferences(element);
                return;
            }

            var schema = BuildSchema();
            var entity = new Entity(schema);
            entity.Set(FieldPreferidos, EncodeGroups(state.GetPreferredGroups()));
            entity.Set(FieldBloqueados, EncodeGroups(state.GetBlockedGroups()));
            // SetEntity replaces any V2 entity already on the element.
            element.SetEntity(entity);

            // Remove legacy V1 entity if present
            TryClearByGuid(element, OldSchemaGuid);
        }

        public static RoutePreferences LoadPreferences(Element element)
        {
            if (element == null) return null;

            // Lookup returns null when the schema is not in memory, which goes straight to the
            // legacy read.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                try
                {
                    var entity = element.GetEntity(schema);
                    // An element without this entity yields an invalid one and falls through to
                    // the legacy read; a valid entity whose fields decode to nothing returns null
                    // without trying the legacy data.
                    if (entity != null && entity.IsValid())
                    {
                        var state = new RoutePreferences();
                        state.SetPreferredGroups(DecodeGroups(entity.Get<string>(FieldPreferidos)));
                        state.SetBlockedGroups(DecodeGroups(entity.Get<string>(FieldBloqueados)));
                        return state.HasNoGroups() ? null : state;
                    }
                }
                catch { }
            }

            // Fallback: read V1 entity as single preferidos group
            var oldSchema = Schema.Lookup(OldSchemaGuid);
            if (oldSchema == null) return null;
            try
            {
                var entity = element.GetEntity(oldSchema);
                if (entity == null || !entity.IsValid()) return null;
                var value = entity.Get<string>(OldFieldName);
                if (string.IsNullOrEmpty(value)) return null;
                // The legacy field is one ';'-separated id list, e.g. "a;b" gives one preferred
                // group [a, b] and no blocked groups.
                var ids = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (ids.Count == 0) return null;
                var legacy = new RoutePreferences();
                legacy.SetPreferredGroups(new List<List<string>> { ids });
                return legacy;
            }
            catch
            {
                return null;
            }
        }

        public static void ClearPreferences(Element element)
        {
            if (element == null) return;
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                try { element.DeleteEntity(schema); } catch { }
            }
            TryClearByGuid(element, OldSchemaGuid);
        }

        private static void TryClearByGuid(Element element, Guid guid)
        {
            // Does nothing when the schema is not in memory; delete errors are ignored.
            var schema = Schema.Lookup(guid);
            if (schema == null) return;
            try { element.DeleteEntity(schema); } catch { }
        }
    }
}
