// Stand-in for a Modbus TCP field device: the memory and function codes ModbusTcpDriver uses.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace PlcMiddleware.Simulator;

/// <summary>
/// Answers any unit id (echoed back). Offsets are the zero-based ones on the wire, so the driver's
/// "HR:0" / 40001 is <c>HoldingRegisters[0]</c>.
/// </summary>
public sealed class ModbusTcpServer : LoopbackTcpServer
{
    public const int TableSize = 65536;

    private const byte IllegalFunction = 1;
    private const byte IllegalDataAddress = 2;
    private const byte IllegalDataValue = 3;

    private readonly object _memory = new();

    public ModbusTcpServer(int port = 0) : base(port)
    {
    }

    /// <summary>
    /// Unlike a physical device, the four tables are public so tests can set inputs and inspect
    /// writes directly. Requests reach them only under the _memory lock, which code outside this
    /// class does not take.
    /// </summary>
    public bool[] Coils { get; } = new bool[TableSize];
    public bool[] DiscreteInputs { get; } = new bool[TableSize];
    public ushort[] HoldingRegisters { get; } = new ushort[TableSize];
    public ushort[] InputRegisters { get; } = new ushort[TableSize];

    protected override async Task HandleClientAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[7];
        while (true)
        {
            try
            {
                await stream.ReadExactlyAsync(header, ct);
            }
            catch (EndOfStreamException)
            {
                return;
            }

            var protocolId = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            // The length counts the unit id plus a PDU of at most 253 bytes; anything else means the
            // stream is not Modbus or lost its framing, so the connection is dropped.
            if (protocolId != 0 || length < 2 || length > 254)
            {
                return;
            }

            var pdu = new byte[length - 1];
            await stream.ReadExactlyAsync(pdu, ct);

            var reply = Process(pdu);

            var adu = new byte[7 + reply.Length];
            header.AsSpan(0, 4).CopyTo(adu);
            BinaryPrimitives.WriteUInt16BigEndian(adu.AsSpan(4), (ushort)(1 + reply.Length));
            adu[6] = header[6];
            reply.CopyTo(adu, 7);
            await stream.WriteAsync(adu, ct);
        }
    }

    private byte[] Process(byte[] pdu)
    {
        var fc = pdu[0];
        lock (_memory)
        {
            // Only these eight function codes are served. Any other, such as 23 (read/write
            // multiple registers), gets exception code 1.
            return fc switch
            {
                1 => ReadBits(pdu, Coils),
                2 => ReadBits(pdu, DiscreteInputs),
                3 => ReadRegisters(pdu, HoldingRegisters),
                4 => ReadRegisters(pdu, InputRegisters),
                5 => WriteSingleCoil(pdu),
                6 => WriteSingleRegister(pdu),
                15 => WriteMultipleCoils(pdu),
                16 => WriteMultipleRegisters(pdu),
                _ => ExceptionReply(fc, IllegalFunction)
            };
        }
    }

    private static byte[] ReadBits(byte[] pdu, bool[] table)
    {
        if (pdu.Length != 5)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        var (address, quantity) = AddressAndQuantity(pdu);
        if (quantity is < 1 or > 2000)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        if (address + quantity > TableSize)
        {
            return ExceptionReply(pdu[0], IllegalDataAddress);
        }

        var byteCount = (quantity + 7) / 8;
        var reply = new byte[2 + byteCount];
        reply[0] = pdu[0];
        reply[1] = (byte)byteCount;
        for (var i = 0; i < quantity; i++)
        {
            if (table[address + i])
            {
                reply[2 + i / 8] |= (byte)(1 << (i % 8));
            }
        }

        return reply;
    }

    private static byte[] ReadRegisters(byte[] pdu, ushort[] table)
    {
        if (pdu.Length != 5)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        var (address, quantity) = AddressAndQuantity(pdu);
        if (quantity is < 1 or > 125)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        if (address + quantity > TableSize)
        {
            return ExceptionReply(pdu[0], IllegalDataAddress);
        }

        var reply = new byte[2 + quantity * 2];
        reply[0] = pdu[0];
        reply[1] = (byte)(quantity * 2);
        for (var i = 0; i < quantity; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + i * 2), table[address + i]);
        }

        return reply;
    }

    // With 65536 entries per table every 16-bit address exists, so single writes cannot be out of range.
    private byte[] WriteSingleCoil(byte[] pdu)
    {
        if (pdu.Length != 5)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        var (address, value) = AddressAndQuantity(pdu);
        if (value is not (0xFF00 or 0x0000))
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        Coils[address] = value == 0xFF00;
        return pdu;
    }

    private byte[] WriteSingleRegister(byte[] pdu)
    {
        if (pdu.Length != 5)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        var (address, value) = AddressAndQuantity(pdu);
        HoldingRegisters[address] = (ushort)value;
        return pdu;
    }

    private byte[] WriteMultipleCoils(byte[] pdu)
    {
        if (pdu.Length < 6)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        var (address, quantity) = AddressAndQuantity(pdu);
        var byteCount = pdu[5];
        if (quantity is < 1 or > 1968 || byteCount != (quantity + 7) / 8 || pdu.Length != 6 + byteCount)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        if (address + quantity > TableSize)
        {
            return ExceptionReply(pdu[0], IllegalDataAddress);
        }

        for (var i = 0; i < quantity; i++)
        {
            Coils[address + i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
        }

        return pdu[..5];
    }

    private byte[] WriteMultipleRegisters(byte[] pdu)
    {
        if (pdu.Length < 6)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        var (address, quantity) = AddressAndQuantity(pdu);
        var byteCount = pdu[5];
        if (quantity is < 1 or > 123 || byteCount != quantity * 2 || pdu.Length != 6 + byteCount)
        {
            return ExceptionReply(pdu[0], IllegalDataValue);
        }

        if (address + quantity > TableSize)
        {
            return ExceptionReply(pdu[0], IllegalDataAddress);
        }

        for (var i = 0; i < quantity; i++)
        {
            HoldingRegisters[address + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + i * 2));
        }

        return pdu[..5];
    }

    private static (int Address, int Second) AddressAndQuantity(byte[] pdu) =>
        (BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1)), BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3)));

    private static byte[] ExceptionReply(byte fc, byte code) => [(byte)(fc | 0x80), code];
}
