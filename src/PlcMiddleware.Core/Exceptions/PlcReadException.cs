/*
 * Marks a failed tag read and always uses the PLC_READ_FAILED code; the optional tag name sits
 * alongside the base class's PLC id so a handler can tell which read failed.
 */
using System;

namespace PlcMiddleware.Core.Exceptions
{
    public class PlcReadException : PlcException
    {
        public string? TagName { get; init; }

        public PlcReadException(string message, string? plcId = null, string? tagName = null)
            : base(message, "PLC_READ_FAILED", plcId)
        {
            TagName = tagName;
        }

        public PlcReadException(string message, Exception innerException, string? plcId = null, string? tagName = null)
            : base(message, innerException, "PLC_READ_FAILED", plcId)
        {
            TagName = tagName;
        }
    }
}
