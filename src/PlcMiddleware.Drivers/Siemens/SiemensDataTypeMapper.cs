/*
 * Converts between .NET values and the byte layout used for S7 memory, where the most significant
 * byte comes first. GetSizeInBytes tells a reader how many bytes a tag occupies. ConvertFromPlc
 * decodes a buffer starting at a given byte, and ConvertToPlc encodes a value into a new array.
 * Multi-byte numbers are assembled with shifts, or by reversing the bytes around BitConverter.
 * Strings carry a two-byte header (maximum length, actual length) followed by ASCII text.
 */
using PlcMiddleware.Core.Enums;

namespace PlcMiddleware.Drivers.Siemens;

/// <summary>
/// Mapeo de tipos de datos entre PLC Siemens y C#
/// </summary>
public static class SiemensDataTypeMapper
{
    /// <summary>
    /// Obtiene el tamaño en bytes de un tipo de dato
    /// </summary>
    public static int GetSizeInBytes(DataType dataType)
    {
        // Bool reports 1 so a whole byte is read and the bit is picked out later. String reports
        // -1 because its size is not fixed. Any other DataType throws ArgumentException.
        return dataType switch
        {
            DataType.Bool => 1, // 1 bit pero leemos 1 byte
            DataType.Int16 => 2,
            DataType.UInt16 => 2,
            DataType.Int32 => 4,
            DataType.UInt32 => 4,
            DataType.Real => 4,
            DataType.Double => 8,
            DataType.String => -1, // Variable
            _ => throw new ArgumentException($"Tipo de dato no soportado: {dataType}")
        };
    }

    /// <summary>
    /// Convierte bytes de PLC a tipo C# nativo
    /// </summary>
    public static object ConvertFromPlc(byte[] data, DataType dataType, int startByte = 0, int bitOffset = 0)
    {
        // startByte selects where the value begins inside data. bitOffset matters only for Bool.
        return dataType switch
        {
            DataType.Bool => GetBit(data, startByte, bitOffset),
            DataType.Int16 => GetInt16(data, startByte),
            DataType.UInt16 => GetUInt16(data, startByte),
            DataType.Int32 => GetInt32(data, startByte),
            DataType.UInt32 => GetUInt32(data, startByte),
            DataType.Real => GetReal(data, startByte),
            DataType.Double => GetDouble(data, startByte),
            DataType.String => GetString(data, startByte),
            _ => throw new ArgumentException($"Tipo de dato no soportado: {dataType}")
        };
    }

    /// <summary>
    /// Convierte tipo C# a bytes para PLC
    /// </summary>
    public static byte[] ConvertToPlc(object value, DataType dataType)
    {
        // Convert.To* throws OverflowException when the value does not fit, for example 70000 as
        // Int16, and FormatException when text cannot be parsed.
        return dataType switch
        {
            DataType.Bool => SetBit(Convert.ToBoolean(value)),
            DataType.Int16 => SetInt16(Convert.ToInt16(value)),
            DataType.UInt16 => SetUInt16(Convert.ToUInt16(value)),
            DataType.Int32 => SetInt32(Convert.ToInt32(value)),
            DataType.UInt32 => SetUInt32(Convert.ToUInt32(value)),
            DataType.Real => SetReal(Convert.ToSingle(value)),
            DataType.Double => SetDouble(Convert.ToDouble(value)),
            DataType.String => SetString(value.ToString() ?? string.Empty),
            _ => throw new ArgumentException($"Tipo de dato no soportado: {dataType}")
        };
    }

    #region Helpers de lectura
    private static bool GetBit(byte[] data, int byteIndex, int bitIndex)
    {
        // Bit 0 is the least significant bit, so byte 0x04 with bitIndex 2 gives true.
        return (data[byteIndex] & (1 << bitIndex)) != 0;
    }

    private static short GetInt16(byte[] data, int start)
    {
        // The first byte is the high byte, so 0x01,0x02 gives 258. The short cast makes 0xFF,0xFE
        // read as -2.
        return (short)((data[start] << 8) | data[start + 1]);
    }

    private static ushort GetUInt16(byte[] data, int start)
    {
        return (ushort)((data[start] << 8) | data[start + 1]);
    }

    private static int GetInt32(byte[] data, int start)
    {
        // Shifting a byte of 0x80 or more left by 24 sets the sign bit, so FF FF FF FE reads as -2
        // with no extra cast.
        return (data[start] << 24) | (data[start + 1] << 16) | (data[start + 2] << 8) | data[start + 3];
    }

    private static uint GetUInt32(byte[] data, int start)
    {
        // The cast keeps the bit pattern, so FF FF FF FF gives 4294967295 rather than -1.
        return (uint)((data[start] << 24) | (data[start + 1] << 16) | (data[start + 2] << 8) | data[start + 3]);
    }

    private static float GetReal(byte[] data, int start)
    {
        // The bytes are reversed because BitConverter reads least significant byte first on a
        // little-endian machine. For example, 3F 80 00 00 becomes 1.0f.
        var bytes = new byte[] { data[start + 3], data[start + 2], data[start + 1], data[start] };
        return BitConverter.ToSingle(bytes, 0);
    }

    private static double GetDouble(byte[] data, int start)
    {
        var bytes = new byte[8];
        // Applies the same reversal to all eight bytes of a double.
        for (int i = 0; i < 8; i++)
            bytes[7 - i] = data[start + i];
        return BitConverter.ToDouble(bytes, 0);
    }

    private static string GetString(byte[] data, int start)
    {
        var maxLen = data[start];
        // The second header byte is the number of characters actually copied, taken from just
        // after the header. For example, 05 02 'O' 'K' gives "OK".
        var actualLen = (int)data[start + 1];
        var bytes = new byte[actualLen];
        Array.Copy(data, start + 2, bytes, 0, actualLen);
        return System.Text.Encoding.ASCII.GetString(bytes);
    }
    #endregion

    #region Helpers de escritura
    private static byte[] SetBit(bool value)
    {
        return new byte[] { value ? (byte)1 : (byte)0 };
    }

    private static byte[] SetInt16(short value)
    {
        // The high byte comes first, so -2 (0xFFFE) becomes FF, FE.
        return new byte[] { (byte)(value >> 8), (byte)value };
    }

    private static byte[] SetUInt16(ushort value)
    {
        return new byte[] { (byte)(value >> 8), (byte)value };
    }

    private static byte[] SetInt32(int value)
    {
        // 0x01020304 is emitted as 01 02 03 04.
        return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }

    private static byte[] SetUInt32(uint value)
    {
        return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }

    private static byte[] SetReal(float value)
    {
        // GetBytes follows the machine's order, so reversing it on a little-endian machine yields
        // 3F 80 00 00 for 1.0f.
        var bytes = BitConverter.GetBytes(value);
        return new byte[] { bytes[3], bytes[2], bytes[1], bytes[0] };
    }

    private static byte[] SetDouble(double value)
    {
        var bytes = BitConverter.GetBytes(value);
        var result = new byte[8];
        for (int i = 0; i < 8; i++)
            result[i] = bytes[7 - i];
        return result;
    }

    private static byte[] SetString(string value)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(value);
        // The header values are clamped to 254 so each fits in one byte. For "AB" the result is
        // 02,02,'A','B', four bytes in total.
        var maxLen = Math.Min(254, value.Length);
        // The two extra bytes hold the length header in front of the characters.
        var result = new byte[maxLen + 2];
        result[0] = (byte)maxLen;
        result[1] = (byte)Math.Min(bytes.Length, maxLen);
        Array.Copy(bytes, 0, result, 2, Math.Min(bytes.Length, maxLen));
        return result;
    }
    #endregion
}
