/*
 * Checks a loaded middleware configuration and gathers human-readable error messages, in Spanish,
 * instead of stopping at the first problem. Validate walks each PLC. ValidatePlc checks the
 * connection fields and dispatches on PlcType to a driver-specific settings check. It then runs
 * ValidateTag for every tag, which dispatches again to a per-driver address parser. Driver
 * settings arrive as loosely typed objects, usually JsonElement values, and are read through the
 * tolerant TryGet helpers. Address parsers return small private record structs so that access-mode
 * rules can be checked against the parsed area.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Configuration;
using PlcMiddleware.Core.Models.Configuration;

namespace PlcMiddleware.Configuration.Services;

public class ConfigurationValidator : IConfigurationValidator
{
    /// <summary>
    /// Only these five types pass ValidatePlc, and they are the same five that get driver-specific
    /// connection and tag-address checks. Any other PlcType gets a "not implemented" error.
    /// </summary>
    private static readonly HashSet<PlcType> ImplementedDrivers =
    [
        PlcType.SiemensS7,
        PlcType.ModbusTcp,
        PlcType.AllenBradley,
        PlcType.BeckhoffAds,
        PlcType.BacnetIp
    ];
    private readonly ILogger<ConfigurationValidator> _logger;

    public ConfigurationValidator(ILogger<ConfigurationValidator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns IsValid true only when the error list is empty. Every PLC is validated in full, so
    /// one call reports all problems at once rather than the first.
    /// </summary>
    public (bool IsValid, List<string> Errors) Validate(MiddlewareConfig config)
    {
        var errors = new List<string>();

        // Minimo debe haber un PLC
        if (config.Plcs == null || !config.Plcs.Any())
        {
            errors.Add("Debe haber al menos un PLC configurado");
            // With no PLCs there is nothing to iterate, so the single error is returned right
            // away.
            return (false, errors);
        }

        // Valida cada PLC
        foreach (var plc in config.Plcs)
        {
            ValidatePlc(plc, errors);
        }

        return (errors.Count == 0, errors);
    }

    /// <summary>
    /// Appends to the shared errors list and never throws on bad values. A blank Id does not stop
    /// the other checks, so later messages still print the blank Id.
    /// </summary>
    private void ValidatePlc(PlcConfiguration plc, List<string> errors)
    {
        // Bordes obvios del config.
        if (string.IsNullOrWhiteSpace(plc.Id))
        {
            errors.Add("PLC debe tener un ID valido");
        }

        if (string.IsNullOrWhiteSpace(plc.Connection.IpAddress))
        {
            errors.Add($"PLC {plc.Id}: IP address requerida");
        }

        // The valid TCP port range: 0 is rejected and so is anything above 65535.
        if (plc.Connection.Port is < 1 or > 65535)
        {
            errors.Add($"PLC {plc.Id}: Puerto debe estar entre 1 y 65535");
        }

        if (plc.Connection.TimeoutMs <= 0)
        {
            errors.Add($"PLC {plc.Id}: TimeoutMs debe ser mayor que 0");
        }

        // Tipo valido pero driver todavia no implementado.
        if (plc.Type is PlcType.Unknown)
        {
            errors.Add($"PLC {plc.Id}: Tipo de PLC no puede ser Unknown");
        }

        // Unknown is not in ImplementedDrivers, so an Unknown PLC collects both this error and the
        // one above.
        if (!ImplementedDrivers.Contains(plc.Type))
        {
            errors.Add($"PLC {plc.Id}: Driver para tipo {plc.Type} no esta implementado todavia");
        }

        // Each branch returns early when DriverSettings is null, so a PLC with no settings passes
        // with driver defaults. Only keys that are present are checked.
        if (plc.Type is PlcType.ModbusTcp)
        {
            ValidateModbusConnection(plc, errors);
        }
        else if (plc.Type is PlcType.SiemensS7)
        {
            ValidateSiemensConnection(plc, errors);
        }
        else if (plc.Type is PlcType.AllenBradley)
        {
            ValidateAllenBradleyConnection(plc, errors);
        }
        else if (plc.Type is PlcType.BeckhoffAds)
        {
            ValidateBeckhoffConnection(plc, errors);
        }
        else if (plc.Type is PlcType.BacnetIp)
        {
            ValidateBacnetConnection(plc, errors);
        }

        // Cada PLC debe tener al menos un grupo de polling y los tags deben ser consistentes.
        if (!plc.PollGroups.Any())
        {
            errors.Add($"PLC {plc.Id}: Debe tener al menos un poll group");
        }

        // Tags are checked only against this PLC's own poll groups, so a group declared on another
        // PLC does not satisfy PollGroupId.
        foreach (var tag in plc.Tags)
        {
            ValidateTag(plc, tag, plc.PollGroups, errors);
        }
    }

    /// <summary>
    /// Tag rules are independent of each other. Apart from a missing name, every failing rule adds
    /// its own message, so one tag can produce several errors.
    /// </summary>
    private void ValidateTag(
        PlcConfiguration plc,
        TagConfiguration tag,
        IReadOnlyList<PollGroupConfiguration> pollGroups,
        List<string> errors)
    {
        // Aca corta. Sin nombre del tag no se puede referenciar nada.
        if (string.IsNullOrWhiteSpace(tag.Name))
        {
            errors.Add($"PLC {plc.Id}: Tag sin nombre");
            return;
        }

        var plcId = plc.Id;

        // Sin direccion la proyeccion/polling queda vacia.
        if (string.IsNullOrWhiteSpace(tag.Address))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Direccion requerida");
        }
        else if (plc.Type == PlcType.ModbusTcp)
        {
            // Per-driver address parsing runs only when Address is non-blank. This keeps the
            // parsers from seeing an empty string.
            ValidateModbusTagAddress(plcId, tag, errors);
        }
        else if (plc.Type == PlcType.SiemensS7)
        {
            ValidateSiemensTagAddress(plcId, tag, errors);
        }
        else if (plc.Type == PlcType.AllenBradley)
        {
            ValidateAllenBradleyTagAddress(plcId, tag, errors);
        }
        else if (plc.Type == PlcType.BeckhoffAds)
        {
            ValidateBeckhoffTagAddress(plcId, tag, errors);
        }
        else if (plc.Type == PlcType.BacnetIp)
        {
            ValidateBacnetTagAddress(plcId, tag, errors);
        }

        // Cada tag define como se lee (PollGroup), que comportamiento tiene al escribir (ControlProfile) y como se publica el resultado/confirmación (AckMode).
        if (!pollGroups.Any(pg => pg.Id == tag.PollGroupId))
        {
            // Compares with string equality, so the match is exact and case-sensitive. "fast" does
            // not match a group with Id "Fast".
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Poll group '{tag.PollGroupId}' no existe");
        }

        // StatusOnly es un guard de negocio, no una pista cosmetica.
        if (tag.ControlProfile == ControlProfile.StatusOnly && tag.AccessMode != AccessMode.ReadOnly)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: StatusOnly debe ser ReadOnly");
        }

        // Un setpoint continuo necesita una política suficientemente definida para fallar de forma segura ante dominancia o pérdida de productor.
        if (tag.ControlProfile == ControlProfile.ContinuousSetpoint)
        {
            // If WritePolicy is null, both null-conditional checks fail. A ContinuousSetpoint tag
            // without a policy therefore yields three errors: MaxUpdateRateHz, TtlMs and the
            // WritePolicy check below.
            if (tag.WritePolicy?.MaxUpdateRateHz == null)
            {
                errors.Add($"PLC {plcId}, Tag {tag.Name}: ContinuousSetpoint requiere MaxUpdateRateHz");
            }

            if (tag.WritePolicy?.TtlMs == null)
            {
                errors.Add($"PLC {plcId}, Tag {tag.Name}: ContinuousSetpoint requiere TtlMs");
            }
        }

        // La policy es el contrato effectivo único de ingreso al engine.
        if (tag.WritePolicy == null)
        {
            // The else-if chain means the ingress checks run only when a policy exists, and only
            // the first ingress problem is reported.
            errors.Add($"PLC {plcId}, Tag {tag.Name}: WritePolicy requerida");
        }
        else if (tag.WritePolicy.AllowedIngress.Count == 0)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: AllowedIngress debe tener al menos un valor");
        }
        else if (!tag.WritePolicy.AllowedIngress.Contains(tag.WritePolicy.SelectedIngress))
        {
            // SelectedIngress must be one of the allowed values. For example, with AllowedIngress
            // holding two values, a third value is rejected here.
            errors.Add($"PLC {plcId}, Tag {tag.Name}: SelectedIngress debe estar en AllowedIngress");
        }

        // El handshake no se puede declarar si no existe la definición de la Request y la definición de la Respond.
        if (tag.Ack.Mode == AckMode.ProcessHandshake && tag.Ack.Handshake == null)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: ProcessHandshake requiere HandshakeDefinition");
        }
    }

    /// <summary>
    /// Checks optional Modbus keys. Lookup ignores case, so "unitid" is read as UnitId.
    /// </summary>
    private static void ValidateModbusConnection(PlcConfiguration plc, List<string> errors)
    {
        var settings = plc.Connection.DriverSettings;
        if (settings == null)
        {
            return;
        }

        if (TryGetSetting(settings, "UnitId", out var unitId))
        {
            // A value that is present but not an integer fails the same way as an out-of-range
            // one. For example, "abc" and 300 both give the 0–255 message.
            if (!TryGetInt(unitId, out var value) || value is < 0 or > 255)
            {
                errors.Add($"PLC {plc.Id}: Modbus UnitId debe estar entre 0 y 255");
            }
        }

        if (TryGetSetting(settings, "DefaultStringLengthRegisters", out var stringLength))
        {
            if (!TryGetInt(stringLength, out var value) || value <= 0)
            {
                errors.Add($"PLC {plc.Id}: Modbus DefaultStringLengthRegisters debe ser mayor que 0");
            }
        }

        // Both swap flags only need to parse as booleans, and absent flags are fine.
        ValidateOptionalBoolSetting(plc, settings, "SwapBytes", errors);
        ValidateOptionalBoolSetting(plc, settings, "SwapWords", errors);
    }

    /// <summary>
    /// Rack must be 0–7 and Slot 0–31, each checked only when present.
    /// </summary>
    private static void ValidateSiemensConnection(PlcConfiguration plc, List<string> errors)
    {
        var settings = plc.Connection.DriverSettings;
        if (settings == null)
        {
            return;
        }

        if (TryGetSetting(settings, "Rack", out var rack))
        {
            if (!TryGetInt(rack, out var value) || value is < 0 or > 7)
            {
                errors.Add($"PLC {plc.Id}: Siemens Rack debe estar entre 0 y 7");
            }
        }

        if (TryGetSetting(settings, "Slot", out var slot))
        {
            if (!TryGetInt(slot, out var value) || value is < 0 or > 31)
            {
                errors.Add($"PLC {plc.Id}: Siemens Slot debe estar entre 0 y 31");
            }
        }

        if (TryGetSetting(settings, "CpuType", out var cpuType))
        {
            // Only the five codes listed in the message are accepted. 15, for example, fails even
            // though it lies inside the range.
            if (!TryGetInt(cpuType, out var value) ||
                value is not (0 or 10 or 20 or 30 or 40))
            {
                errors.Add($"PLC {plc.Id}: Siemens CpuType debe ser S7200(0), S7300(10), S7400(20), S71200(30) o S71500(40)");
            }
        }
    }

    /// <summary>
    /// AmsPort is bounded by ushort.MaxValue, which gives the same 1–65535 range as the TCP port.
    /// </summary>
    private static void ValidateBeckhoffConnection(PlcConfiguration plc, List<string> errors)
    {
        var settings = plc.Connection.DriverSettings;
        if (settings == null)
        {
            return;
        }

        if (TryGetSetting(settings, "AmsPort", out var amsPort))
        {
            if (!TryGetInt(amsPort, out var value) || value is < 1 or > ushort.MaxValue)
            {
                errors.Add($"PLC {plc.Id}: Beckhoff ADS AmsPort debe estar entre 1 y 65535; TwinCAT 3 PLC runtime 1 normalmente usa 851");
            }
        }

        if (TryGetSetting(settings, "TargetAmsNetId", out var amsNetId))
        {
            // A JSON number or other non-string is rejected here before the format check.
            if (!TryGetString(amsNetId, out var value))
            {
                errors.Add($"PLC {plc.Id}: Beckhoff ADS TargetAmsNetId debe ser texto, por ejemplo 192.168.1.10.1.1");
            }
            else if (!string.IsNullOrWhiteSpace(value) &&
                     !Regex.IsMatch(value.Trim(), @"^\d{1,3}(\.\d{1,3}){5}$"))
            {
                errors.Add($"PLC {plc.Id}: Beckhoff ADS TargetAmsNetId debe tener 6 octetos, por ejemplo 192.168.1.10.1.1");
            }
        }
    }

    /// <summary>
    /// DeviceInstance must be between 0 and 4194303 inclusive when present.
    /// </summary>
    private static void ValidateBacnetConnection(PlcConfiguration plc, List<string> errors)
    {
        var settings = plc.Connection.DriverSettings;
        if (settings == null)
        {
            return;
        }

        if (TryGetSetting(settings, "DeviceInstance", out var deviceInstance))
        {
            if (!TryGetInt(deviceInstance, out var value) || value is < 0 or > 4194303)
            {
                errors.Add($"PLC {plc.Id}: BACnet/IP DeviceInstance debe estar entre 0 y 4194303");
            }
        }
    }

    /// <summary>
    /// PlcKind is compared after removing hyphens and spaces, ignoring case. "Control-Logix" and
    /// "micro 800" are both accepted.
    /// </summary>
    private static void ValidateAllenBradleyConnection(PlcConfiguration plc, List<string> errors)
    {
        var settings = plc.Connection.DriverSettings;
        if (settings == null)
        {
            return;
        }

        if (TryGetSetting(settings, "PlcKind", out var plcKind))
        {
            if (!TryGetString(plcKind, out var value) || !IsSupportedAllenBradleyPlcKind(value))
            {
                errors.Add($"PLC {plc.Id}: Allen-Bradley PlcKind debe ser ControlLogix, Plc5, Slc500, LogixPccc, Micro800 o MicroLogix");
            }
        }

        // Applies the same normalization again, so Path rules can relax for Micro800. For example,
        // "Micro-800" counts as Micro800.
        var isMicro800 = TryGetSetting(settings, "PlcKind", out var plcKindForRoute) &&
                         TryGetString(plcKindForRoute, out var plcKindValue) &&
                         string.Equals(plcKindValue.Replace("-", string.Empty).Replace(" ", string.Empty), "Micro800", StringComparison.OrdinalIgnoreCase);

        // A missing Path key is not an error. A present but blank Path is an error unless the kind
        // is Micro800, and a non-blank Path must be comma-separated digits. "1,0" passes, while
        // "1, 0" fails because only outer whitespace is trimmed.
        if (TryGetSetting(settings, "Path", out var path))
        {
            if (!TryGetString(path, out var value))
            {
                errors.Add($"PLC {plc.Id}: Allen-Bradley Path debe ser texto, por ejemplo 1,0");
            }
            else if (!isMicro800 && string.IsNullOrWhiteSpace(value))
            {
                errors.Add($"PLC {plc.Id}: Allen-Bradley Path es requerido para ControlLogix/CompactLogix; normalmente 1,0");
            }
            else if (!string.IsNullOrWhiteSpace(value) &&
                     !Regex.IsMatch(value.Trim(), @"^\d+(,\d+)*$"))
            {
                errors.Add($"PLC {plc.Id}: Allen-Bradley Path debe usar numeros separados por coma, por ejemplo 1,0");
            }
        }

        ValidateOptionalBoolSetting(plc, settings, "UseConnectedMessaging", errors, "Allen-Bradley");
        ValidateOptionalBoolSetting(plc, settings, "AllowPacking", errors, "Allen-Bradley");
    }

    /// <summary>
    /// An absent key is accepted. A present key must parse through TryGetBool, so JSON true/false
    /// or the strings "true"/"false" pass, while 0 or 1 fail. driverName only labels the message.
    /// </summary>
    private static void ValidateOptionalBoolSetting(
        PlcConfiguration plc,
        IReadOnlyDictionary<string, object> settings,
        string key,
        List<string> errors,
        string driverName = "Modbus")
    {
        if (!TryGetSetting(settings, key, out var rawValue))
        {
            return;
        }

        if (!TryGetBool(rawValue, out _))
        {
            errors.Add($"PLC {plc.Id}: {driverName} {key} debe ser true o false");
        }
    }

    /// <summary>
    /// The parser already forces Bool onto C or DI and other types onto HR or IR. This method then
    /// narrows writable tags to the writable area of each pair.
    /// </summary>
    private static void ValidateModbusTagAddress(
        string plcId,
        TagConfiguration tag,
        List<string> errors)
    {
        if (!TryParseModbusAddress(tag.Address, tag.DataType, out var parsedAddress, out var parseError))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: {parseError}");
            return;
        }

        // ReadOnly tags stop after a successful parse, so a read-only Bool on DI or a number on IR
        // is valid.
        if (tag.AccessMode is not (AccessMode.ReadWrite or AccessMode.WriteOnly))
        {
            return;
        }

        // Example: a ReadWrite Bool at "DI:3" parses fine but fails here, because discrete inputs
        // cannot be written.
        if (tag.DataType == DataType.Bool && parsedAddress.Area != ModbusArea.Coil)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Tags Bool escribibles deben usar Coil (C:), no {parsedAddress.Area}");
        }

        if (tag.DataType != DataType.Bool && parsedAddress.Area != ModbusArea.HoldingRegister)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Tags numericos/string escribibles deben usar Holding Register (HR:), no {parsedAddress.Area}");
        }
    }

    /// <summary>
    /// String tags are rejected before the address is looked at, so they get a single message.
    /// </summary>
    private static void ValidateBeckhoffTagAddress(string plcId, TagConfiguration tag, List<string> errors)
    {
        if (tag.DataType == DataType.String)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Beckhoff ADS String no esta soportado todavia; usa Bool, Int16, UInt16, Int32, UInt32, Real o Double");
            return;
        }

        // Dotted identifiers, each with at most one numeric index. "MAIN.ArrayValue[0]" passes,
        // while "A[0][1]", "A[i]" and "1Tag" fail.
        var pattern = @"^[A-Za-z_][A-Za-z0-9_]*(\[[0-9]+\])?(\.[A-Za-z_][A-Za-z0-9_]*(\[[0-9]+\])?)*$";
        if (!Regex.IsMatch(tag.Address.Trim(), pattern))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Direccion Beckhoff ADS invalida. Usa simbolos como MAIN.MotorStart, GVL.TankLevel o MAIN.ArrayValue[0]");
        }
    }

    /// <summary>
    /// Read-only objects need only a valid address. Writable tags must also match object kind,
    /// priority and data type.
    /// </summary>
    private static void ValidateBacnetTagAddress(string plcId, TagConfiguration tag, List<string> errors)
    {
        // Upper-casing before the match lets "av:1" pass, and also gives objectKind a fixed case
        // for the comparisons below.
        var address = tag.Address.Trim().ToUpperInvariant();
        var pattern = @"^(AI|AO|AV|BI|BO|BV|MI|MO|MV|CSV):\d+$";
        if (!Regex.IsMatch(address, pattern))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Direccion BACnet/IP invalida. Usa AI:0, AV:1, BI:0, BV:1, CSV:1 u otro objeto soportado");
            return;
        }

        // The regex guarantees exactly one colon here, so index 0 is always the object kind.
        var objectKind = address.Split(':', 2)[0];
        if (tag.AccessMode is not (AccessMode.ReadWrite or AccessMode.WriteOnly))
        {
            return;
        }

        // Input and CSV objects can be read but not written, so a writable "AI:0" stops here with
        // a single error.
        if (objectKind is not ("AO" or "AV" or "BO" or "BV" or "MO" or "MV"))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: BACnet/IP beta solo permite escritura en AO/AV, BO/BV o MO/MV; {objectKind} debe ser ReadOnly");
            return;
        }

        // The priority is checked only when the policy sets one. A null policy or null priority
        // passes.
        if (tag.WritePolicy?.BacnetPriority is not null and (< 1 or > 16))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: BACnet priority debe estar entre 1 y 16");
        }

        // The "or" belongs to the "is" pattern, so this reads as (kind is AO or AV) and a
        // non-Real/Double type. Each of the three kind checks returns or ends the method, so at
        // most one type error is reported.
        if (objectKind is "AO" or "AV" && tag.DataType is not (DataType.Real or DataType.Double))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: BACnet {objectKind} writable debe usar DataType Real o Double");
            return;
        }

        if (objectKind is "BO" or "BV" && tag.DataType != DataType.Bool)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: BACnet {objectKind} writable debe usar DataType Bool");
            return;
        }

        if (objectKind is "MO" or "MV" &&
            tag.DataType is not (DataType.Int16 or DataType.UInt16 or DataType.Int32 or DataType.UInt32))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: BACnet {objectKind} writable debe usar un DataType entero");
        }
    }

    /// <summary>
    /// Uses the same identifier pattern as Beckhoff, with String rejected up front.
    /// </summary>
    private static void ValidateAllenBradleyTagAddress(string plcId, TagConfiguration tag, List<string> errors)
    {
        if (tag.DataType == DataType.String)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Allen-Bradley String no esta soportado todavia; usa Bool, Int16, UInt16, Int32, UInt32, Real o Double");
            return;
        }

        var pattern = @"^[A-Za-z_][A-Za-z0-9_]*(\[[0-9]+\])?(\.[A-Za-z_][A-Za-z0-9_]*(\[[0-9]+\])?)*$";
        if (!Regex.IsMatch(tag.Address.Trim(), pattern))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Direccion Allen-Bradley invalida. Usa nombres CIP como MotorStart, Pump.CmdStart o ArrayTag[0]");
        }
    }

    /// <summary>
    /// String is refused before parsing, so TryParseSiemensAddress never sees a String tag from
    /// here.
    /// </summary>
    private static void ValidateSiemensTagAddress(string plcId, TagConfiguration tag, List<string> errors)
    {
        if (tag.DataType == DataType.String)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: Siemens String no esta soportado todavia; usa Bool, Int16, UInt16, Int32, UInt32, Real o Double");
            return;
        }

        if (!TryParseSiemensAddress(tag.Address, tag.DataType, out var parsedAddress, out var parseError))
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: {parseError}");
            return;
        }

        // Inputs are read-only, so a writable "I0.0" is rejected even though it parses.
        if (tag.AccessMode is AccessMode.ReadWrite or AccessMode.WriteOnly &&
            parsedAddress.Area == SiemensArea.Input)
        {
            errors.Add($"PLC {plcId}, Tag {tag.Name}: I/Input es solo lectura; usa Q, M o DB para tags escribibles");
        }
    }

    /// <summary>
    /// Returns the parsed area, byte offset and optional bit, or false with a message. The bit is
    /// required for Bool and forbidden otherwise.
    /// </summary>
    private static bool TryParseSiemensAddress(
        string rawAddress,
        DataType dataType,
        out ParsedSiemensAddress address,
        out string error)
    {
        address = default;
        error = string.Empty;

        var input = rawAddress.Trim().ToUpperInvariant();
        if (input.Length == 0)
        {
            error = "Direccion Siemens vacia";
            return false;
        }

        // The DB check comes before the first-letter switch because 'D' is not a plain area
        // letter.
        if (input.StartsWith("DB", StringComparison.Ordinal))
        {
            return TryParseSiemensDbAddress(input, dataType, out address, out error);
        }

        var area = input[0] switch
        {
            'M' => SiemensArea.Memory,
            'I' => SiemensArea.Input,
            'Q' => SiemensArea.Output,
            _ => SiemensArea.Unknown
        };
        if (area == SiemensArea.Unknown)
        {
            error = $"Formato Siemens no soportado: {rawAddress}. Usa DB1.DBX0.0, DB1.DBW2, M0.0, I0.0 o Q0.0";
            return false;
        }

        // After the area letter, "M10.3" splits into ["10","3"]. Width letters are not accepted,
        // so "MW2" fails because "W2" is not an integer.
        var parts = input[1..].Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length is < 1 or > 2 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset) ||
            offset < 0)
        {
            error = $"Offset Siemens invalido: {rawAddress}";
            return false;
        }

        var hasBit = parts.Length == 2;
        if (dataType == DataType.Bool)
        {
            // Bool needs offset.bit with bit 0–7. "Q4.7" gives Output, offset 4, bit 7, and "Q4.8"
            // or "Q4" fail.
            if (!hasBit || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bit) || bit is < 0 or > 7)
            {

                error = $"Bool Siemens requiere bit 0-7. Ejemplo: {input[0]}{offset}.0";
                return false;
            }

            address = new ParsedSiemensAddress(area, offset, bit);
            return true;
        }

        // Non-Bool types take only a byte offset. "M10" passes and "M10.0" fails.
        if (hasBit)
        {
            error = $"{dataType} Siemens no debe incluir bit. Usa {input[0]}{offset}";
            return false;
        }

        address = new ParsedSiemensAddress(area, offset, null);
        return true;
    }

    /// <summary>
    /// Handles DB&lt;n&gt;.DB&lt;X|B|W|D&gt;&lt;offset&gt;[.bit]. "DB1.DBX0.0" splits into
    /// ["DB1","DBX0","0"], giving block 1, access 'X', offset 0, bit 0.
    /// </summary>
    private static bool TryParseSiemensDbAddress(
        string input,
        DataType dataType,
        out ParsedSiemensAddress address,
        out string error)
    {
        address = default;
        error = string.Empty;

        // Blocks start at 1, so "DB0.DBW2" is rejected, as is any form with fewer than two or more
        // than three dot parts.
        var parts = input.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length is < 2 or > 3 ||
            !int.TryParse(parts[0][2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var db) ||
            db <= 0)
        {
            error = $"Formato DB Siemens invalido: {input}";
            return false;
        }

        var operand = parts[1];
        // Requiring at least four characters means operand[2] and operand[3..] exist, so "DBW"
        // without an offset fails here rather than throwing.
        if (operand.Length < 4 || !operand.StartsWith("DB", StringComparison.Ordinal))
        {
            error = $"Formato DB Siemens invalido: {input}. Usa DB1.DBX0.0, DB1.DBW2, DB1.DBD4";
            return false;
        }

        var access = operand[2];
        if (access is not ('X' or 'B' or 'W' or 'D'))
        {
            error = $"Area DB Siemens invalida en {input}; usa DBX, DBB, DBW o DBD";
            return false;
        }

        if (!int.TryParse(operand[3..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset) || offset < 0)
        {
            error = $"Offset DB Siemens invalido: {input}";
            return false;
        }

        // Bool requires DBX plus a bit. "DB1.DBW2.0" fails because the access is not X.
        if (dataType == DataType.Bool)
        {
            if (access != 'X' || parts.Length != 3 ||
                !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bit) ||
                bit is < 0 or > 7)
            {
                error = $"Bool Siemens en DB requiere formato DB1.DBX0.0 con bit 0-7";
                return false;
            }

            address = new ParsedSiemensAddress(SiemensArea.DataBlock, offset, bit);
            return true;
        }

        // Non-Bool types must use B, W or D with no bit. "DB1.DBW2" passes, and "DB1.DBX2" fails.
        if (parts.Length == 3 || access == 'X')
        {
            error = $"{dataType} Siemens en DB no debe usar DBX ni bit. Usa DBB/DBW/DBD, por ejemplo DB1.DBW2";
            return false;
        }

        address = new ParsedSiemensAddress(SiemensArea.DataBlock, offset, null);
        return true;
    }

    /// <summary>
    /// Accepts two forms, an area prefix ("HR:10") or an absolute reference number ("40011"). Each
    /// can take an optional ":length" suffix, and both end in TryBuildModbusAddress with a
    /// zero-based offset.
    /// </summary>
    private static bool TryParseModbusAddress(
        string rawAddress,
        DataType dataType,
        out ParsedModbusAddress address,
        out string error)
    {
        address = default;
        error = string.Empty;

        var trimmedInput = rawAddress.Trim();
        var normalizedInput = trimmedInput;
        int? explicitLengthRegisters = null;

        // Sufijo opcional de longitud:
        // "HR:0:16" o "40001:16" => sobrescribe longitud (registros) del mapeo de tipos.
        var colonParts = trimmedInput.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // For "HR:0:16", the prefix form keeps "HR:0" with length 16. For "40001:16", the numeric
        // form keeps "40001" with length 16. A suffix that does not parse as an int is ignored,
        // and the length is only used for String tags.
        if (colonParts.Length >= 2)
        {
            if (!IsAllDigits(colonParts[0]))
            {
                normalizedInput = string.Join(':', colonParts.Take(2));
                if (colonParts.Length >= 3 && int.TryParse(colonParts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lengthHint))
                {
                    explicitLengthRegisters = lengthHint;
                }
            }
            else
            {
                normalizedInput = colonParts[0];
                if (int.TryParse(colonParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lengthHint))
                {
                    explicitLengthRegisters = lengthHint;
                }
            }
        }

        // Numeros de referencia absolutos (00001..49999).
        if (IsAllDigits(normalizedInput))
        {
            // Numeric-only input goes through the reference table. "40001" gives HR offset 0 and
            // "00005" gives Coil offset 4. "0" or "20000" fall outside every range and fail there,
            // and digit strings too long for int fail here.
            if (!int.TryParse(normalizedInput, NumberStyles.Integer, CultureInfo.InvariantCulture, out var referenceNumber) || referenceNumber < 0)
            {
                error = $"Direccion Modbus invalida: {rawAddress}";
                return false;
            }

            if (!TryFromModbusReferenceNumber(referenceNumber, out var referenceArea, out var referenceOffset, out error))
            {
                return false;
            }

            return TryBuildModbusAddress(
                rawAddress,
                dataType,
                referenceArea,
                referenceOffset,
                explicitLengthRegisters,
                out address,
                out error);
        }

        // Formato con prefijo de area (HR:, IR:, DI:, C:).
        var directParts = normalizedInput.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Prefix form needs exactly area and offset once any suffix has been removed.
        if (directParts.Length != 2)
        {
            error = $"Formato de direccion Modbus invalido: {rawAddress}. Usa C:0, DI:0, HR:0, IR:0 o 40001";
            return false;
        }

        if (!TryParseModbusArea(directParts[0], out var area))
        {
            error = $"Area Modbus no soportada '{directParts[0]}' en {rawAddress}";
            return false;
        }

        if (!int.TryParse(directParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawOffset) || rawOffset < 0)
        {
            error = $"Offset invalido en direccion Modbus: {rawAddress}";
            return false;
        }

        // Si el offset luce como numero de referencia absoluto, se normaliza a offset relativo + area.
        if (rawOffset >= 10000)
        {
            // Offsets of 10000 or more are read as reference numbers and must agree with the
            // prefix. "HR:40010" becomes HR offset 9, while "HR:30001" fails because it implies
            // InputRegister.
            if (!TryFromModbusReferenceNumber(rawOffset, out var impliedArea, out var impliedOffset, out error))
            {
                return false;
            }

            if (impliedArea != area)
            {
                error = $"Direccion {rawAddress} implica area {impliedArea}, pero el prefijo indica {area}";
                return false;
            }

            return TryBuildModbusAddress(
                rawAddress,
                dataType,
                area,
                impliedOffset,
                explicitLengthRegisters,
                out address,
                out error);
        }

        // Offsets up to 9999 are used as is, so "HR:5000" means offset 5000. This bound applies to
        // the non-reference path only.
        if (rawOffset > ushort.MaxValue)
        {
            error = $"Offset Modbus fuera de rango en {rawAddress}";
            return false;
        }

        return TryBuildModbusAddress(
            rawAddress,
            dataType,
            area,
            (ushort)rawOffset,
            explicitLengthRegisters,
            out address,
            out error);
    }

    /// <summary>
    /// Sets Quantity, which is the number of coils or registers the data type occupies, and checks
    /// that Bool and numeric types sit in bit or register areas.
    /// </summary>
    private static bool TryBuildModbusAddress(
        string rawAddress,
        DataType dataType,
        ModbusArea area,
        ushort offset,
        int? explicitLengthRegisters,
        out ParsedModbusAddress address,
        out string error)
    {
        address = default;
        error = string.Empty;

        // Bool accepts C or DI and always takes one coil.
        if (dataType == DataType.Bool)
        {
            if (area is not (ModbusArea.Coil or ModbusArea.DiscreteInput))
            {
                error = $"Bool requiere C: o DI:, no {area} ({rawAddress})";
                return false;
            }

            address = new ParsedModbusAddress(area, offset, 1);
            return true;
        }

        if (area is not (ModbusArea.HoldingRegister or ModbusArea.InputRegister))
        {
            error = $"{dataType} requiere HR: o IR:, no {area} ({rawAddress})";
            return false;
        }

        // Register counts: 16-bit types use 1 register, 32-bit and Real use 2, and Double uses 4.
        // String uses the ":length" suffix or 16. Any other data type gets 0 and is rejected
        // below.
        var length = dataType switch
        {
            DataType.Int16 or DataType.UInt16 => 1,
            DataType.Int32 or DataType.UInt32 or DataType.Real => 2,
            DataType.Double => 4,
            DataType.String => explicitLengthRegisters ?? 16,
            _ => 0
        };

        // This catches unmapped types, and String lengths of zero, negative or above 65535 from
        // the suffix.
        if (length <= 0 || length > ushort.MaxValue)
        {
            error = $"Longitud Modbus invalida para {rawAddress}";
            return false;
        }

        address = new ParsedModbusAddress(area, offset, (ushort)length);
        return true;
    }

    /// <summary>
    /// Maps aliases to areas ignoring case. Unknown tokens still set area to Coil, so callers must
    /// rely on the return value, not the area.
    /// </summary>
    private static bool TryParseModbusArea(string token, out ModbusArea area)
    {
        var normalized = token.Trim().ToUpperInvariant();
        area = normalized switch
        {
            "HR" or "HOLD" or "HOLDING" or "H" => ModbusArea.HoldingRegister,
            "IR" or "INPUT" or "I" => ModbusArea.InputRegister,
            "COIL" or "C" => ModbusArea.Coil,
            "DI" or "DISC" or "D" => ModbusArea.DiscreteInput,
            _ => ModbusArea.Coil
        };

        // The accepted list holds exactly the aliases mapped above, so the fallback Coil is
        // returned only together with false.
        return normalized is "HR" or "IR" or "DI" or "HOLD" or "COIL" or "DISC" or "HOLDING" or "INPUT" or "C" or "D" or "H" or "I";
    }

    /// <summary>
    /// Converts 1-based reference numbers to a zero-based offset. For example, 40001–49999 maps to
    /// HR 0–9998, and 1–9999 maps to Coil 0–9998. The checked casts cannot overflow because every
    /// result is at most 9998.
    /// </summary>
    private static bool TryFromModbusReferenceNumber(int reference, out ModbusArea area, out ushort offset, out string error)
    {
        error = string.Empty;

        if (reference is >= 40001 and <= 49999)
        {
            area = ModbusArea.HoldingRegister;
            // 40123 - 40001 = 122, so 40123 is holding register offset 122.
            offset = checked((ushort)(reference - 40001));
            return true;
        }

        if (reference is >= 30001 and <= 39999)
        {
            area = ModbusArea.InputRegister;
            offset = checked((ushort)(reference - 30001));
            return true;
        }

        if (reference is >= 10001 and <= 19999)
        {
            area = ModbusArea.DiscreteInput;
            offset = checked((ushort)(reference - 10001));
            return true;
        }

        if (reference is >= 1 and <= 9999)
        {
            area = ModbusArea.Coil;
            offset = checked((ushort)(reference - 1));
            return true;
        }

        // Out values still need assignment on failure, so Coil and 0 are filled in and the error
        // message carries the meaning.
        area = ModbusArea.Coil;
        offset = 0;
        error = $"Numero de referencia Modbus no soportado: {reference}";
        return false;
    }

    /// <summary>
    /// Linear scan with case-insensitive keys, returning the first match. A key present with a null
    /// value still returns true, so the Try* readers then decide it is invalid.
    /// </summary>
    private static bool TryGetSetting(IReadOnlyDictionary<string, object> settings, string key, out object? value)
    {
        foreach (var pair in settings)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Accepts a JSON string or a CLR string. JSON null, numbers and other objects fail, so a
    /// numeric Path is reported as "must be text".
    /// </summary>
    private static bool TryGetString(object? value, out string result)
    {
        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.String)
            {
                result = element.GetString() ?? string.Empty;
                return true;
            }

            result = string.Empty;
            return false;
        }

        if (value is string stringValue)
        {
            result = stringValue;
            return true;
        }

        result = string.Empty;
        return false;
    }

    /// <summary>
    /// The same normalization as the Micro800 test, so spacing and hyphen variants of the six kinds
    /// are accepted.
    /// </summary>
    private static bool IsSupportedAllenBradleyPlcKind(string plcKind)
    {
        var normalized = plcKind.Replace("-", string.Empty).Replace(" ", string.Empty);
        return normalized.Equals("ControlLogix", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Plc5", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Slc500", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("LogixPccc", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Micro800", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("MicroLogix", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// JSON numbers must fit Int32 exactly, so 2.5 or 3000000000 fail. JSON strings are parsed with
    /// invariant culture, so "8" counts as 8.
    /// </summary>
    private static bool TryGetInt(object? value, out int result)
    {
        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out result))
            {
                return true;
            }

            if (element.ValueKind == JsonValueKind.String &&
                int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            result = 0;
            return false;
        }

        // Other boxed primitives go through IConvertible, and any conversion exception becomes
        // false. Null is not IConvertible and also yields false.
        if (value is IConvertible convertible)
        {
            try
            {
                result = convertible.ToInt32(CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                result = 0;
                return false;
            }
        }

        result = 0;
        return false;
    }

    /// <summary>
    /// JSON booleans, JSON strings, boxed bools and CLR strings are accepted. Strings use
    /// bool.TryParse, so "True" passes and "yes" fails.
    /// </summary>
    private static bool TryGetBool(object? value, out bool result)
    {
        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.True)
            {
                result = true;
                return true;
            }

            if (element.ValueKind == JsonValueKind.False)
            {
                result = false;
                return true;
            }

            if (element.ValueKind == JsonValueKind.String &&
                bool.TryParse(element.GetString(), out result))
            {
                return true;
            }

            result = false;
            return false;
        }

        if (value is bool boolValue)
        {
            result = boolValue;
            return true;
        }

        // Numbers such as 1 are never treated as true here.
        if (value is string stringValue &&
            bool.TryParse(stringValue, out result))
        {
            return true;
        }

        result = false;
        return false;
    }

    /// <summary>
    /// An empty string returns false. This keeps "" out of the reference-number path in
    /// TryParseModbusAddress.
    /// </summary>
    private static bool IsAllDigits(string s)
    {
        if (s.Length == 0)
        {
            return false;
        }

        foreach (var c in s)
        {
            if (!char.IsDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Areas used only by this validator. Coil and HoldingRegister are the two writable areas.
    /// </summary>
    private enum ModbusArea
    {
        Coil,
        DiscreteInput,
        HoldingRegister,
        InputRegister
    }

    /// <summary>
    /// Unknown marks a first letter that maps to no area.
    /// </summary>
    private enum SiemensArea
    {
        Unknown,
        DataBlock,
        Memory,
        Input,
        Output
    }

    /// <summary>
    /// Quantity is the number of coils or registers to read, as computed by TryBuildModbusAddress.
    /// </summary>
    private readonly record struct ParsedModbusAddress(ModbusArea Area, ushort Offset, ushort Quantity);
    /// <summary>
    /// Bit is set only for Bool addresses (0–7) and is null for byte, word and dword access.
    /// </summary>
    private readonly record struct ParsedSiemensAddress(SiemensArea Area, int Offset, int? Bit);
}
