/*
 * Holds placement data for one diagram symbol that cannot change after construction: the symbol
 * instance, a host instance, a label, a ModeKind, a position, a note, a RouteKind and two flags.
 * Values are exposed through methods instead of properties. Both constructors make sure the host
 * instance and the note are set even when the caller leaves them out or passes null.
 */
using Autodesk.Revit.DB;

namespace CircuitExport
{
    public class SymbolPlacement
    {
        private readonly FamilyInstance symbolInstance;

        private readonly FamilyInstance hostInstance;

        private readonly string label;

        private readonly ModeKind circuit;

        private readonly XYZ position;

        private readonly string note;

        private readonly RouteKind kind;

        private readonly bool isFlagged;

        private readonly bool isMirrored;

        [System.Runtime.CompilerServices.SpecialName]
        public FamilyInstance SymbolInstance()
        {
            return symbolInstance;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public FamilyInstance HostInstance()
        {
            return hostInstance;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string Label()
        {
            return label;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public ModeKind Circuit()
        {
            return circuit;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public XYZ Position()
        {
            return position;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string Note()
        {
            return note;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public RouteKind Kind()
        {
            return kind;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsFlagged()
        {
            return isFlagged;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsMirrored()
        {
            return isMirrored;
        }

        /// <summary>
        /// True when either flag is set. For example, a mirrored placement that is not flagged
        /// still needs attention.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool NeedsAttention()
        {
            return IsFlagged() || IsMirrored();
        }

        /// <summary>
        /// The symbol instance also serves as its own host, and the note defaults to an empty
        /// string.
        /// </summary>
        public SymbolPlacement(FamilyInstance symbolInstance, string label, ModeKind circuit, XYZ position, string note = "", RouteKind kind = RouteKind.Primary, bool isFlagged = false, bool isMirrored = false)
        {
            this.symbolInstance = symbolInstance;
            hostInstance = symbolInstance;
            this.label = label;
            this.circuit = circuit;
            this.position = position;
            // A null note becomes an empty string, so Note() returns a non-null value.
            this.note = note ?? "";
            this.kind = kind;
            this.isFlagged = isFlagged;
            this.isMirrored = isMirrored;
        }

        /// <summary>
        /// When hostInstance is null, the symbol instance is used as the host, so HostInstance()
        /// matches the first constructor's behaviour in that case.
        /// </summary>
        public SymbolPlacement(FamilyInstance symbolInstance, FamilyInstance hostInstance, string label, ModeKind circuit, XYZ position, string note = "", RouteKind kind = RouteKind.Primary, bool isFlagged = false, bool isMirrored = false)
        {
            this.symbolInstance = symbolInstance;
            this.hostInstance = hostInstance ?? symbolInstance;
            this.label = label;
            this.circuit = circuit;
            this.position = position;
            this.note = note ?? "";
            this.kind = kind;
            this.isFlagged = isFlagged;
            this.isMirrored = isMirrored;
        }
    }
}
