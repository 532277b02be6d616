/*
 * Identifies the controller protocol families a driver can serve, including an Unknown value.
 */
namespace PlcMiddleware.Core.Enums
{
    public enum PlcType
    {
        SiemensS7,
        ModbusTcp,
        BeckhoffAds,
        AllenBradley,
        Unknown,
        BacnetIp
    }
}
