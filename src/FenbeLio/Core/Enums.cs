/*
 * NBR 5410 installation methods (reference methods of its current-capacity tables) and the feed
 * kinds of a board's diagram.
 */
namespace FenbeLio.Core
{
    public enum MetodoInstalacaoNBR { A1, A2, B1, B2, C, D, E, F }

    public enum AlimentacaoKind { Nenhuma, OutroQD }
}

namespace FenbeLio.Core.Routing
{
    public enum CeilingRoutingMode { Livre, FortyFiveDegrees }

    public enum EndpointType { Wall, Ceiling }
}
