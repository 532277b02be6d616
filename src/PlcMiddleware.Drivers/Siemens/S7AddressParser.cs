using PlcMiddleware.Core.Enums;

namespace PlcMiddleware.Drivers.Siemens;

/// <summary>
/// Parser de direcciones de memoria Siemens S7
/// </summary>
public static class S7AddressParser
{
    /// <summary>
    /// Parsea una dirección Siemens y retorna sus componentes
    /// </summary>
    public static (string Area, int DbNumber, int Offset, int BitOffset, int Length) Parse(string address, DataType dataType)
    {
        // Formatos soportados:
        // - DB1.DBX0.0 (Data Block 1, Byte 0, Bit 0)
        // - DB1.DBW0 (Data Block 1, Word 0)
        // - DB1.DBD0 (Data Block 1, DWord 0)
        // - M0.0 (Memoria/Merker 0, Bit 0)
        // - MW0 (Memoria Word 0)
        // - MD0 (Memoria DWord 0)
        // - I0.0, Q0.0, IW0, QW0, etc.

        address = address.Trim().ToUpper();

        // Data Block (DB)
        if (address.StartsWith("DB"))
        {
            return ParseDataBlock(address, dataType);
        }

        // Merker (M)
        if (address.StartsWith("M"))
        {
            return ParseMerker(address, dataType);
        }

        // Input (I)
        if (address.StartsWith("I"))
        {
            return ParseInput(address, dataType);
        }

        // Output (Q)
        if (address.StartsWith("Q"))
        {
            return ParseOutput(address, dataType);
        }

        throw new ArgumentException($"Formato de dirección no soportado: {address}");
    }

    private static (string Area, int DbNumber, int Offset, int BitOffset, int Length) ParseDataBlock(string address, DataType dataType)
    {
        // Formato: DB1.DBX0.0, DB1.DBW0, DB1.DBD0
        var parts = address.Split('.');
        if (parts.Length < 2)
            throw new ArgumentException($"Formato de dirección DB inválido: {address}");

        // This assumes the first part is exactly "DB" followed by digits, e.g. "DB1" gives 1. A
        // non-numeric remainder makes int.Parse throw FormatException.
        var dbNumber = int.Parse(parts[0].Substring(2));
        // Substring(3) skips the three-letter area code ("DBX", "DBW", "DBD"). "DBW20" gives
        // offset 20. The W/D letter does not set the size; the length comes from dataType.
        var offset = int.Parse(parts[1].Substring(3));
        // The bit offset is read only when there is a third dotted part. "DB1.DBX4.3" gives byte
        // 4, bit 3. Word and dword forms get bit 0.
        var bitOffset = parts.Length == 3 ? int.Parse(parts[2]) : 0;
        // For DataType.String this returns -1, and that value is passed on unchanged as the read
        // length.
        var length = SiemensDataTypeMapper.GetSizeInBytes(dataType);

        return ("DB", dbNumber, offset, bitOffset, length);
    }

    private static (string Area, int DbNumber, int Offset, int BitOffset, int Length) ParseMerker(string address, DataType dataType)
    {
        // Formato: M0.0, MW0, MD0
        var parts = address.Substring(1).TrimStart('B', 'W', 'D').Split('.');
        // Parsing starts after the area letter and any size letter (B, W, D), so "M10.2" gives
        // offset 10, bit 2, and "MW10" offset 10.
        var offset = int.Parse(parts[0]);
        var bitOffset = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        var length = SiemensDataTypeMapper.GetSizeInBytes(dataType);

        return ("M", 0, offset, bitOffset, length);
    }

    private static (string Area, int DbNumber, int Offset, int BitOffset, int Length) ParseInput(string address, DataType dataType)
    {
        // Formato: I0.0, IW0, ID0
        var parts = address.Substring(1).TrimStart('B', 'W', 'D').Split('.');
        var offset = int.Parse(parts[0]);
        var bitOffset = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        var length = SiemensDataTypeMapper.GetSizeInBytes(dataType);

        return ("I", 0, offset, bitOffset, length);
    }

    private static (string Area, int DbNumber, int Offset, int BitOffset, int Length) ParseOutput(string address, DataType dataType)
    {
        // Formato: Q0.0, QW0, QD0
        var parts = address.Substring(1).TrimStart('B', 'W', 'D').Split('.');
        var offset = int.Parse(parts[0]);
        var bitOffset = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        var length = SiemensDataTypeMapper.GetSizeInBytes(dataType);

        return ("Q", 0, offset, bitOffset, length);
    }
}
