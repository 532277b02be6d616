/*
 * Marks a failure to reach a PLC; both constructors pin the error code to PLC_CONNECTION_FAILED,
 * and one also keeps the underlying exception as the inner cause.
 */
using System;

namespace PlcMiddleware.Core.Exceptions
{
    public class PlcConnectionException : PlcException
    {
        public PlcConnectionException(string message, string? plcId = null)
            : base(message, "PLC_CONNECTION_FAILED", plcId)
        {
        }

        public PlcConnectionException(string message, Exception innerException, string? plcId = null)
            : base(message, innerException, "PLC_CONNECTION_FAILED", plcId)
        {
        }
    }
}
