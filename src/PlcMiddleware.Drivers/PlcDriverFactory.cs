/*
 * Builds one instance of each of five native drivers when the factory is constructed and stores
 * them in a concurrent map keyed by PlcType. Each driver gets its own typed logger from the
 * injected logger factory. Callers then fetch the shared instance with GetDriver, and
 * RegisterDriver can replace an entry later, so the last registration for a type wins.
 */
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Drivers.Siemens;
using PlcMiddleware.Drivers.Modbus;
using PlcMiddleware.Drivers.AllenBradley;
using PlcMiddleware.Drivers.Beckhoff;
using PlcMiddleware.Drivers.Bacnet;
using System.Collections.Concurrent;

namespace PlcMiddleware.Drivers;

/// <summary>
/// Factory para crear y gestionar drivers de PLCs nativos
/// </summary>
public class PlcDriverFactory : IPlcDriverFactory
{
    private readonly ILogger<PlcDriverFactory> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// One driver per PlcType, shared by every caller and every PLC of that type, so per-PLC state
    /// has to live inside the driver itself, as the Siemens driver's maps keyed by PLC id do.
    /// </summary>
    private readonly ConcurrentDictionary<PlcType, IPlcDriver> _drivers;

    public PlcDriverFactory(ILogger<PlcDriverFactory> logger, ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        // The map must exist before RegisterNativeDrivers runs, because each registration writes
        // into it.
        _drivers = new ConcurrentDictionary<PlcType, IPlcDriver>();
        
        // Registrar drivers nativos
        RegisterNativeDrivers();
    }

    public IPlcDriver GetDriver(PlcType plcType)
    {
        if (_drivers.TryGetValue(plcType, out var driver))
        {
            return driver;
        }

        // An unregistered type throws NotSupportedException instead of returning null, so callers
        // never get an empty driver.
        throw new NotSupportedException($"Driver para PLC tipo {plcType} no está registrado");
    }

    public void RegisterDriver(PlcType plcType, IPlcDriver driver)
    {
        // Registering a type that already has a driver replaces it, and the replaced instance is
        // simply dropped from the map.
        _drivers.AddOrUpdate(plcType, driver, (_, _) => driver);
        _logger.LogInformation("Driver registrado para tipo de PLC: {PlcType}", plcType);
    }

    private void RegisterNativeDrivers()
    {
        // 1. Siemens S7
        var siemensLogger = _loggerFactory.CreateLogger<SiemensS7Driver>();
        RegisterDriver(PlcType.SiemensS7, new SiemensS7Driver(siemensLogger));

        // 2. Modbus TCP
        var modbusLogger = _loggerFactory.CreateLogger<ModbusTcpDriver>();
        RegisterDriver(PlcType.ModbusTcp, new ModbusTcpDriver(modbusLogger));

        // 3. Allen-Bradley EtherNet/IP
        var allenBradleyLogger = _loggerFactory.CreateLogger<AllenBradleyEtherNetIpDriver>();
        RegisterDriver(PlcType.AllenBradley, new AllenBradleyEtherNetIpDriver(allenBradleyLogger));

        // 4. Beckhoff ADS
        var beckhoffLogger = _loggerFactory.CreateLogger<BeckhoffAdsDriver>();
        RegisterDriver(PlcType.BeckhoffAds, new BeckhoffAdsDriver(beckhoffLogger));

        // 5. BACnet/IP - BMS de edificios
        var bacnetLogger = _loggerFactory.CreateLogger<BacnetIpDriver>();
        RegisterDriver(PlcType.BacnetIp, new BacnetIpDriver(bacnetLogger));

        // After the five registrations above this logs 5, unless two of the PlcType values
        // coincide.
        _logger.LogInformation("Drivers nativos registrados: {Count}", _drivers.Count);
    }
}
