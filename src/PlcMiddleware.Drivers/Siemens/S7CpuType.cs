/*
 * Lists Siemens S7 CPU families with fixed numeric values spaced by ten.
 */
namespace PlcMiddleware.Drivers.Siemens;

public enum S7CpuType
{
    S7200 = 0,
    S7300 = 10,
    S7400 = 20,
    S71200 = 30,
    S71500 = 40
}
