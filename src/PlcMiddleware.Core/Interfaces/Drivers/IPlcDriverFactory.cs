/*
 * Maps each PlcType to a driver instance, which is registered and looked up by type.
 */
using PlcMiddleware.Core.Enums;

namespace PlcMiddleware.Core.Interfaces.Drivers
{
    public interface IPlcDriverFactory
    {
        IPlcDriver GetDriver(PlcType plcType);
        void RegisterDriver(PlcType plcType, IPlcDriver driver);
    }
}
