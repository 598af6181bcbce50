/*
 * Reads an ElementId's Value as a long, either as an extension method or as a plain static call.
 */
namespace CircuitExport
{
	internal static class CategoryIds
	{
		public static long AsLong(this global::Autodesk.Revit.DB.ElementId id)
		{
			return id.Value;
		}

		public static long GetIdValue(global::Autodesk.Revit.DB.ElementId id) => id.Value;
	}
}
