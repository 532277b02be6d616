/*
 * Reports invalid configuration and sits outside the PLC exception family; both constructors fall
 * back to the CONFIG_INVALID code when no error code is given, so ErrorCode is never null.
 */
using System;

namespace PlcMiddleware.Core.Exceptions
{
    public class ConfigurationException : Exception
    {
        public string ErrorCode { get; init; }

        public ConfigurationException(string message, string? errorCode = null)
            : base(message)
        {
            ErrorCode = errorCode ?? "CONFIG_INVALID";
        }

        public ConfigurationException(string message, Exception innerException, string? errorCode = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode ?? "CONFIG_INVALID";
        }
    }
}
