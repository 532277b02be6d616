/*
 * Turns address text such as "HR:5", "40006" or "HR:0:10" into a ModbusAddress holding an area, a
 * zero-based offset and a count. Parse first strips an optional trailing length. An all-digit core
 * is then read as a classic reference number through FromReferenceNumber; any other core is split
 * into an area token and an offset. Both routes end in ComputeQuantity, which checks the data type
 * against the area and works out how many coils or registers to read.
 */
using PlcMiddleware.Core.Enums;

namespace PlcMiddleware.Drivers.Modbus;

public static class ModbusAddressParser
{
    public static ModbusAddress Parse(string address, DataType dataType, ModbusTcpDriverSettings settings)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("Address cannot be empty", nameof(address));
        }

        address = address.Trim();
        var coreAddress = address;
        int? explicitLength = null;

        // Empty pieces are dropped, so "HR::5" splits like "HR:5". A non-digit first piece means
        // token form (token, offset, optional length); a digit first piece means reference form
        // (reference, optional length).
        var parts = address.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2)
        {
            if (!IsAllDigits(parts[0]) && parts.Length >= 2)
            {
                coreAddress = string.Join(':', parts.Take(2));
                // A third piece that is not an integer is ignored rather than rejected, and any
                // pieces after the third are ignored too.
                if (parts.Length >= 3 && int.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var len))
                {
                    explicitLength = len;
                }
            }
            else if (IsAllDigits(parts[0]) && parts.Length >= 2)
            {
                // For "40001:8" the core is "40001" and 8 is the explicit length.
                coreAddress = parts[0];
                if (int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var len))
                {
                    explicitLength = len;
                }
            }
        }

        // A digit-only core such as "40006" is a reference number and maps to HoldingRegister
        // offset 5. Text too long for an int fails TryParse and is rejected.
        if (IsAllDigits(coreAddress))
        {
            if (!int.TryParse(coreAddress, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var reference) || reference < 0)
            {
                throw new ArgumentException($"Invalid Modbus address: {address}");
            }

            var (refArea, refOffset) = FromReferenceNumber(reference);
            var refQuantity = ComputeQuantity(refArea, dataType, settings, explicitLength);
            return new ModbusAddress(refArea, refOffset, refQuantity);
        }

        // A lone token such as "HR" gives one segment and is rejected.
        var seg = coreAddress.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (seg.Length != 2)
        {
            throw new ArgumentException($"Invalid Modbus address format: {address}");
        }

        // Tokens are matched after upper-casing, so "hr" and "Hr" both select HoldingRegister.
        var token = seg[0].Trim().ToUpperInvariant();
        if (!int.TryParse(seg[1].Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedOffset) || parsedOffset < 0)
        {
            throw new ArgumentException($"Invalid offset in address: {address}");
        }

        var declaredArea = token switch
        {
            "HR" or "HOLD" or "HOLDING" or "H" => ModbusArea.HoldingRegister,
            "IR" or "INPUT" or "I" => ModbusArea.InputRegister,
            "COIL" or "C" => ModbusArea.Coil,
            "DI" or "DISC" or "D" => ModbusArea.DiscreteInput,
            _ => throw new ArgumentException($"Unsupported Modbus area token '{token}' in {address}")
        };

        ushort offset;
        // An offset of 10000 or more is read as a full reference number, and its implied area must
        // match the token. "HR:40010" gives offset 9, "IR:40010" throws, and "HR:10000" throws
        // because 10000 lies in no reference range.
        if (parsedOffset >= 10000)
        {
            var (fromRef, refOff) = FromReferenceNumber(parsedOffset);
            if (fromRef != declaredArea)
            {
                throw new ArgumentException(
                    $"Address '{address}' implies area {fromRef} but token specifies {declaredArea}");
            }

            offset = refOff;
        }
        else
        {
            // Offsets below 10000 are taken as already zero-based, so "HR:5" and "40006" name the
            // same register.
            offset = checked((ushort)parsedOffset);
        }

        var quantity = ComputeQuantity(declaredArea, dataType, settings, explicitLength);
        return new ModbusAddress(declaredArea, offset, quantity);
    }

    /// <summary>
    /// Returns 1 for Bool and the type's word count for register types. A bit type on a register
    /// area, or a register type on a bit area, throws.
    /// </summary>
    private static ushort ComputeQuantity(
        ModbusArea area,
        DataType dataType,
        ModbusTcpDriverSettings settings,
        int? explicitLengthRegisters)
    {
        if (dataType == DataType.Bool)
        {
            if (area is not (ModbusArea.Coil or ModbusArea.DiscreteInput))
            {
                throw new ArgumentException($"Bool requires Coil or DiscreteInput area, got {area}");
            }

            return 1;
        }

        if (area is not (ModbusArea.HoldingRegister or ModbusArea.InputRegister))
        {
            throw new ArgumentException($"Non-bool types require HoldingRegister or InputRegister area, got {area}");
        }

        // String length comes from the address suffix, otherwise from the driver default, and is
        // raised to at least 1, so "HR:0:0" still reads one register.
        return dataType switch
        {
            DataType.Int16 => 1,
            DataType.UInt16 => 1,
            DataType.Int32 => 2,
            DataType.UInt32 => 2,
            DataType.Real => 2,
            DataType.Double => 4,
            DataType.String => (ushort)Math.Max(1,
                explicitLengthRegisters ?? settings.DefaultStringLengthRegisters),
            _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, "Unsupported data type")
        };
    }

    /// <summary>
    /// Maps 1-based references to an area and a zero-based offset: 30001 gives InputRegister 0 and
    /// 9999 gives Coil 9998. Gaps such as 0, 10000, 20000-30000 and 40000, and any value of 50000
    /// or more, throw.
    /// </summary>
    private static (ModbusArea Area, ushort Offset) FromReferenceNumber(int reference)
    {
        if (reference is >= 40001 and <= 49999)
        {
            return (ModbusArea.HoldingRegister, checked((ushort)(reference - 40001)));
        }

        if (reference is >= 30001 and <= 39999)
        {
            return (ModbusArea.InputRegister, checked((ushort)(reference - 30001)));
        }

        if (reference is >= 10001 and <= 19999)
        {
            return (ModbusArea.DiscreteInput, checked((ushort)(reference - 10001)));
        }

        if (reference is >= 1 and <= 9999)
        {
            return (ModbusArea.Coil, checked((ushort)(reference - 1)));
        }

        throw new ArgumentException($"Unsupported Modbus reference number: {reference}");
    }

    /// <summary>
    /// Empty text returns false, so an empty piece never counts as a number.
    /// </summary>
    private static bool IsAllDigits(string s)
    {
        foreach (var ch in s)
        {
            if (!char.IsDigit(ch))
            {
                return false;
            }
        }

        return s.Length > 0;
    }
}
