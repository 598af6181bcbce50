using Autodesk.Revit.DB;

namespace CircuitExport;

/// <summary>
/// Resultado da conexão de um dispositivo
/// </summary>
public readonly struct ConnectionInfo(
    XYZ location,
    Connector? electricalConnector = null,
    bool hasWarning = false,
    string? warningMessage = null)
{
    /// <summary>
    /// Localização do dispositivo (origem do conector)
    /// </summary>
    public XYZ Origin { get; } = location;
    
    /// <summary>
    /// Conector elétrico do dispositivo
    /// </summary>
    public Connector? Link { get; } = electricalConnector;
    
    /// <summary>
    /// Indica se há aviso
    /// </summary>
    public bool IsFallback { get; } = hasWarning;
    
    /// <summary>
    /// Mensagem de aviso
    /// </summary>
    public string? Message { get; } = warningMessage;
}
