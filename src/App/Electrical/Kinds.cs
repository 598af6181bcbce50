/*
 * Kinds shared by the electrical commands: element and circuit states, drawing, export, sheet and
 * alignment modes.
 */
namespace App.Electrical
{
    public enum ElementState { Primary, Secondary, Alternate }

    public enum CircuitStatus { Primary, Secondary, Alternate }

    public enum DrawingMode { Primary, Secondary, Alternate }

    public enum ExportFormat { Primary, Alternate }

    public enum SheetKind { Primary, Alternate }

    public enum AlignmentMode { Primary, Secondary, Tertiary, Alternate }
}
