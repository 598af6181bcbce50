namespace CircuitExport
{
	internal static class CategoryIds
	{
		public static long AsLong(this global::Autodesk.Revit.DB.ElementId id)
		{
			return id.Value;
		}

		public static long GetIdValue(global::Autodesk.Revit.DB.ElementId id) => id.Value;
		public static long GetValue(global::Autodesk.Revit.DB.ElementId id) => id.Value;
		public static long IdValue(global::Autodesk.Revit.DB.ElementId id) => id.Value;
		public static long ToLong(global::Autodesk.Revit.DB.ElementId id) => id.Value;
		public static long Valor(global::Autodesk.Revit.DB.ElementId id) => id.Value;
		public static long Value(global::Autodesk.Revit.DB.ElementId id) => id.Value;
		public static long ValueOf(global::Autodesk.Revit.DB.ElementId id) => id.Value;
	}
}
