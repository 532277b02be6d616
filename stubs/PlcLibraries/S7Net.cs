// Stand-in for the S7.Net (S7netplus) Siemens S7 library, written from the callers: it simulates the PLC in-process.
// Memory is one byte area per (ip, area, DB number), shared by every Plc instance in the process, 65536 bytes each;
// bytes never written read as zero. Open() connects only to a loopback address (127.x.x.x, ::1 or "localhost"),
// the only place a simulated PLC lives; any other ip (empty, unparseable or remote) throws.
using System.Net;

namespace S7.Net;

public enum CpuType { S7200, S7300, S7400, S71200, S71500 }

public enum DataType { Input, Output, Memory, DataBlock }

public class Plc
{
    private const int AreaSize = 65536;
    private static readonly Dictionary<(string Ip, DataType Area, int Db), byte[]> Areas = new();
    private static readonly object Sync = new();

    private readonly string _ip;

    public Plc(CpuType cpu, string ip, short rack, short slot)
    {
        _ip = ip?.Trim() ?? string.Empty;
    }

    public int ReadTimeout { get; set; }
    public int WriteTimeout { get; set; }
    public bool IsConnected { get; private set; }

    public void Open()
    {
        var loopback = string.Equals(_ip, "localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(_ip, out var address) && IPAddress.IsLoopback(address));
        if (!loopback)
        {
            throw new IOException($"No simulated S7 PLC is reachable at '{_ip}' (only loopback addresses connect).");
        }

        IsConnected = true;
    }

    public void Close() => IsConnected = false;

    public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
    {
        CheckAccess(startByteAdr, count);
        lock (Sync)
        {
            var result = new byte[count];
            if (Areas.TryGetValue(Key(dataType, db), out var area))
            {
                Array.Copy(area, startByteAdr, result, 0, count);
            }

            return result;
        }
    }

    public void WriteBytes(DataType dataType, int db, int startByteAdr, byte[] value)
    {
        CheckAccess(startByteAdr, value.Length);
        lock (Sync)
        {
            value.CopyTo(Area(dataType, db), startByteAdr);
        }
    }

    public void WriteBit(DataType dataType, int db, int startByteAdr, int bitAdr, bool value)
    {
        if (bitAdr is < 0 or > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(bitAdr));
        }

        CheckAccess(startByteAdr, 1);
        lock (Sync)
        {
            var area = Area(dataType, db);
            area[startByteAdr] = value
                ? (byte)(area[startByteAdr] | (1 << bitAdr))
                : (byte)(area[startByteAdr] & ~(1 << bitAdr));
        }
    }

    private void CheckAccess(int start, int count)
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("The PLC is not connected.");
        }

        if (start < 0 || count < 0 || start + count > AreaSize)
        {
            throw new ArgumentOutOfRangeException(nameof(start), $"Address range {start}+{count} is outside the PLC area.");
        }
    }

    // Only data blocks are numbered; the driver passes 0 for the M, I and Q areas.
    private (string, DataType, int) Key(DataType dataType, int db) => (_ip, dataType, dataType == DataType.DataBlock ? db : 0);

    private byte[] Area(DataType dataType, int db)
    {
        var key = Key(dataType, db);
        if (!Areas.TryGetValue(key, out var area))
        {
            Areas[key] = area = new byte[AreaSize];
        }

        return area;
    }
}
