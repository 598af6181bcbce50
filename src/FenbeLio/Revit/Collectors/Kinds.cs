/*
 * Wire roles (phase, neutral, return, earth) and switching kinds that the circuit collector reads.
 */
namespace FenbeLio.Revit.Collectors
{
    public enum TipoFiacao { FA, FN, FR, FNT }

    public enum TipoChaveamento { Nenhum, Simples, Paralelo, Intermediario }
}

namespace FenbeLio.Revit.Builders
{
    public enum ChaveamentoKind { Simples, Paralelo, Intermediario }
}
