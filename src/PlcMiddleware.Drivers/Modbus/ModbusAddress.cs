namespace PlcMiddleware.Drivers.Modbus;

/// <summary>Offset is zero-based; Quantity counts coils or 16-bit registers.</summary>
public readonly record struct ModbusAddress(ModbusArea Area, ushort Offset, ushort Quantity);
