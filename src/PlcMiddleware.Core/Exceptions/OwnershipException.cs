/*
 * Reports an ownership or lease conflict with a caller-supplied error code and, optionally, the
 * holder of the current lease.
 */
using System;

namespace PlcMiddleware.Core.Exceptions
{
    public class OwnershipException : Exception
    {
        public string ErrorCode { get; init; }
        public string? LeaseHolder { get; init; }

        public OwnershipException(string message, string errorCode, string? leaseHolder = null)
            : base(message)
        {
            ErrorCode = errorCode;
            LeaseHolder = leaseHolder;
        }
    }
}
