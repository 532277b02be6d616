/*
 * Base for driver-side failures, carrying an optional error code and PLC id; the connection, read,
 * write and acknowledgement-timeout subclasses each pass a fixed code through these constructors.
 */
using System;

namespace PlcMiddleware.Core.Exceptions
{
    public class PlcException : Exception
    {
        public string? ErrorCode { get; init; }
        public string? PlcId { get; init; }

        public PlcException(string message, string? errorCode = null, string? plcId = null)
            : base(message)
        {
            ErrorCode = errorCode;
            PlcId = plcId;
        }

        public PlcException(string message, Exception innerException, string? errorCode = null, string? plcId = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
            PlcId = plcId;
        }
    }
}
