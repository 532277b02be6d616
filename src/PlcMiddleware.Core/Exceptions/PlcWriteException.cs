/*
 * Marks a failed tag write; both constructors fix the code to DRIVER_WRITE_FAILED rather than a
 * PLC_-prefixed one, and an optional tag name travels with the base class's PLC id.
 */
using System;

namespace PlcMiddleware.Core.Exceptions
{
    public class PlcWriteException : PlcException
    {
        public string? TagName { get; init; }

        public PlcWriteException(string message, string? plcId = null, string? tagName = null)
            : base(message, "DRIVER_WRITE_FAILED", plcId)
        {
            TagName = tagName;
        }

        public PlcWriteException(string message, Exception innerException, string? plcId = null, string? tagName = null)
            : base(message, innerException, "DRIVER_WRITE_FAILED", plcId)
        {
            TagName = tagName;
        }
    }
}
