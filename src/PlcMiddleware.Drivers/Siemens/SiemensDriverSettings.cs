namespace PlcMiddleware.Drivers.Siemens;

/// <summary>
/// Configuración específica para drivers de PLC Siemens
/// </summary>
public sealed class SiemensDriverSettings
{
    /// <summary>
    /// Rack del CPU (generalmente 0)
    /// </summary>
    public int Rack { get; set; }

    /// <summary>
    /// Slot del CPU (generalmente 1 para S7-1200/1500, 2 para S7-300, 3 para S7-400)
    /// </summary>
    public int Slot { get; set; } = 1;

    /// <summary>
    /// Tipo de CPU Siemens
    /// </summary>
    public S7CpuType CpuType { get; set; } = S7CpuType.S71500;
}
