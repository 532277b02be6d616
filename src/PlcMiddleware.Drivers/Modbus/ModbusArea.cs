/*
 * Names the four Modbus data areas with fixed numeric values.
 */
namespace PlcMiddleware.Drivers.Modbus;

public enum ModbusArea
{
    Coil = 0,
    DiscreteInput = 1,
    HoldingRegister = 2,
    InputRegister = 3
}
