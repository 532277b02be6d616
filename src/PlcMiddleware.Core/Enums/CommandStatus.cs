/*
 * Lists the states a write command can be in, from receipt to outcome.
 */
namespace PlcMiddleware.Core.Enums
{
    public enum CommandStatus
    {
        Received,
        Rejected,
        PendingConfirmation,
        Accepted,
        Executing,
        Applied,
        TimedOut,
        Failed,
        Cancelled
    }
}
