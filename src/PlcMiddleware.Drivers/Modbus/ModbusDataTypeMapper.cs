/*
 * Converts between .NET values and the raw big-endian bytes of Modbus registers for every data
 * type except Bool. ConvertFromRegisters decodes a register read, and ConvertToRegisters builds
 * the bytes for a register write. Numeric values go through ApplySwapsInPlace, which applies the
 * driver's byte-swap and word-swap settings; strings get only the byte swap. Bool is refused in
 * both directions because it travels as coils.
 */
using System.Buffers.Binary;
using System.Text;
using PlcMiddleware.Core.Enums;

namespace PlcMiddleware.Drivers.Modbus;

public static class ModbusDataTypeMapper
{
    /// <summary>
    /// Unwraps a JsonElement into a plain value the Convert calls below can handle. Numbers that
    /// fit in a long stay long and other numbers become double. Objects and arrays become their raw
    /// JSON text, and JSON null becomes null.
    /// </summary>
    private static object? NormalizeJsonValue(object? value)
    {
        if (value is not System.Text.Json.JsonElement je)
        {
            return value;
        }

        return je.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Number => je.TryGetInt64(out var l)
                ? l
                : je.TryGetDouble(out var d)
                    ? d
                    : je.GetDecimal(),
            System.Text.Json.JsonValueKind.String => je.GetString(),
            System.Text.Json.JsonValueKind.Null => null,
            System.Text.Json.JsonValueKind.Undefined => null,
            _ => je.GetRawText()
        };
    }

    public static object ConvertFromRegisters(
        ReadOnlySpan<byte> registerBytes,
        DataType dataType,
        ModbusTcpDriverSettings settings)
    {
        if (dataType == DataType.Bool)
        {
            throw new ArgumentException("Bool should be handled via coil/discrete input responses");
        }

        if (registerBytes.Length % 2 != 0)
        {
            throw new ArgumentException("Register byte count must be even (2 bytes per register)");
        }

        // The span is copied because the swaps below rewrite the buffer in place.
        var bytes = registerBytes.ToArray();

        if (dataType == DataType.String)
        {
            if (settings.SwapBytes)
            {
                SwapBytesInPlace(bytes);
            }

            // Text ends at the first zero byte or at the end of the buffer, so bytes 41 42 00 00
            // give "AB".
            var nullTerminator = Array.IndexOf(bytes, (byte)0);
            var end = nullTerminator >= 0 ? nullTerminator : bytes.Length;
            return Encoding.ASCII.GetString(bytes, 0, end).TrimEnd('\0');
        }

        // Numeric bytes are swapped first and then read big-endian from the front. Bytes past the
        // type's size are ignored, and a buffer that is too short makes AsSpan throw. With
        // SwapWords, a UInt32 65538 sent low word first arrives as 00 02 00 01, becomes 00 01 00
        // 02, and reads back as 65538.
        ApplySwapsInPlace(bytes, settings);

        return dataType switch
        {
            DataType.Int16 => BinaryPrimitives.ReadInt16BigEndian(bytes.AsSpan(0, 2)),
            DataType.UInt16 => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(0, 2)),
            DataType.Int32 => BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(0, 4)),
            DataType.UInt32 => BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(0, 4)),
            DataType.Real => BitConverter.Int32BitsToSingle(
                BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(0, 4))),
            DataType.Double => BitConverter.Int64BitsToDouble(
                BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(0, 8))),
            _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, "Unsupported data type")
        };
    }

    public static byte[] ConvertToRegisters(
        object value,
        DataType dataType,
        ModbusTcpDriverSettings settings,
        int stringLengthRegisters)
    {
        // A null value, or a JsonElement holding JSON null, is refused with InvalidCastException
        // before any conversion.
        value = NormalizeJsonValue(value) ?? throw new InvalidCastException("Value is null; cannot convert to Modbus registers.");

        if (dataType == DataType.Bool)
        {
            throw new ArgumentException("Bool should be written via FC5/FC15");
        }

        if (dataType == DataType.String)
        {
            var text = Convert.ToString(value) ?? string.Empty;
            // The output is exactly stringLengthRegisters * 2 bytes, and never fewer than 2.
            // Longer text is cut and shorter text is zero-padded, so "ABC" in 2 registers gives 41
            // 42 43 00. Encoding.ASCII turns non-ASCII characters into '?'.
            var targetLength = Math.Max(2, stringLengthRegisters * 2);
            var ascii = Encoding.ASCII.GetBytes(text);
            var output = new byte[targetLength];
            var toCopy = Math.Min(ascii.Length, targetLength);
            Array.Copy(ascii, output, toCopy);
            if (settings.SwapBytes)
            {
                SwapBytesInPlace(output);
            }

            return output;
        }

        // Convert rounds fractional input to the nearest integer with ties to even, so 2.5 becomes
        // 2 for Int16. It throws OverflowException when the value is outside the target range.
        // Real and Double store their IEEE bit patterns.
        var bytes = dataType switch
        {
            DataType.Int16 => WriteInt16(Convert.ToInt16(value)),
            DataType.UInt16 => WriteUInt16(Convert.ToUInt16(value)),
            DataType.Int32 => WriteInt32(Convert.ToInt32(value)),
            DataType.UInt32 => WriteUInt32(Convert.ToUInt32(value)),
            DataType.Real => WriteInt32(BitConverter.SingleToInt32Bits(Convert.ToSingle(value))),
            DataType.Double => WriteInt64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value))),
            _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, "Unsupported data type")
        };

        ApplySwapsInPlace(bytes, settings);
        return bytes;
    }

    private static byte[] WriteInt16(short v)
    {
        var b = new byte[2];
        BinaryPrimitives.WriteInt16BigEndian(b, v);
        return b;
    }

    private static byte[] WriteUInt16(ushort v)
    {
        var b = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(b, v);
        return b;
    }

    private static byte[] WriteInt32(int v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, v);
        return b;
    }

    private static byte[] WriteUInt32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        return b;
    }

    private static byte[] WriteInt64(long v)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(b, v);
        return b;
    }

    /// <summary>
    /// The byte swap and word swap commute, so their order here does not change the result.
    /// </summary>
    private static void ApplySwapsInPlace(byte[] bytes, ModbusTcpDriverSettings settings)
    {
        if (bytes.Length % 2 != 0)
        {
            throw new ArgumentException("Byte length must be even");
        }

        if (settings.SwapBytes)
        {
            SwapBytesInPlace(bytes);
        }

        if (settings.SwapWords)
        {
            SwapWordsInPlace(bytes);
        }
    }

    /// <summary>
    /// Swaps the two bytes inside each register, turning 12 34 into 34 12.
    /// </summary>
    private static void SwapBytesInPlace(byte[] bytes)
    {
        for (var i = 0; i < bytes.Length; i += 2)
        {
            (bytes[i], bytes[i + 1]) = (bytes[i + 1], bytes[i]);
        }
    }

    /// <summary>
    /// Reverses the order of all registers, not just adjacent pairs: a Double's words A B C D
    /// become D C B A. A single register is left untouched. A separate buffer keeps source words
    /// from being overwritten partway through the copy.
    /// </summary>
    private static void SwapWordsInPlace(byte[] bytes)
    {
        var wordCount = bytes.Length / 2;
        if (wordCount <= 1)
        {
            return;
        }

        var reversed = new byte[bytes.Length];
        for (var w = 0; w < wordCount; w++)
        {
            var sourceOffset = w * 2;
            var targetWordIndex = wordCount - 1 - w;
            var destOffset = targetWordIndex * 2;
            reversed[destOffset] = bytes[sourceOffset];
            reversed[destOffset + 1] = bytes[sourceOffset + 1];
        }

        Buffer.BlockCopy(reversed, 0, bytes, 0, bytes.Length);
    }
}
