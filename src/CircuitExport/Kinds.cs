/*
 * Kinds that the circuit export classes sort routes, modes, levels and phases by.
 */
namespace CircuitExport
{
    public enum RouteKind { Primary, Secondary, Tertiary, Alternate }

    public enum ModeKind { Primary, Secondary, Tertiary, Alternate }

    public enum LevelKind { Primary, Secondary, Alternate }

    public enum PhaseKind { Primary, Secondary, Tertiary, Alternate }
}
