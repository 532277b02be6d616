/*
 * Reports rejected input with a required error code and an optional map from each field name to
 * its messages, so several problems can be returned at once.
 */
using System;
using System.Collections.Generic;

namespace PlcMiddleware.Core.Exceptions
{
    public class ValidationException : Exception
    {
        public string ErrorCode { get; init; }
        public IDictionary<string, string[]>? Errors { get; init; }

        public ValidationException(string message, string errorCode, IDictionary<string, string[]>? errors = null)
            : base(message)
        {
            ErrorCode = errorCode;
            Errors = errors;
        }
    }
}
