/*
 * Raised when an acknowledgement does not arrive in time; it always carries the ACK_TIMEOUT code
 * along with the wait in milliseconds.
 */
namespace PlcMiddleware.Core.Exceptions
{
    public class AckTimeoutException : PlcException
    {
        public int TimeoutMs { get; init; }

        public AckTimeoutException(string message, int timeoutMs, string? plcId = null)
            : base(message, "ACK_TIMEOUT", plcId)
        {
            TimeoutMs = timeoutMs;
        }
    }
}
