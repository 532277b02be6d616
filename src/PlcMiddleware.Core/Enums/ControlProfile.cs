/*
 * Classifies how a target is controlled: discrete commands, continuous setpoints, or status only.
 */
namespace PlcMiddleware.Core.Enums
{
    public enum ControlProfile
    {
        DiscreteCommand,
        ContinuousSetpoint,
        StatusOnly
    }
}
