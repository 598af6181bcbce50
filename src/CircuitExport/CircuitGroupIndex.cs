/*
 * Keeps a board's residual-current (DR) groups on the board element itself, as extensible storage:
 * each group is the list of its circuits' UniqueIds, stored as "a;b|c" like the route preferences.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CircuitExport
{
    public static class CircuitGroupIndex
    {
        private static readonly Guid SchemaGuid = new Guid("3C8D5A21-7E46-4B19-A0F3-6D2E9B174C58");
        private const string FieldGrupos = "GruposDR";

        /// <summary>Replaces the groups stored on the board; needs an open transaction.</summary>
        public static void SaveGroups(Element quadro, List<List<string>> grupos)
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null)
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName("BrasaVoGruposDR");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetVendorId("BrasaVo");
                builder.AddSimpleField(FieldGrupos, typeof(string));
                schema = builder.Finish();
            }
            var entity = new Entity(schema);
            entity.Set(FieldGrupos, RouteStorage.EncodeGroups(grupos));
            quadro.SetEntity(entity);
        }
    }
}
