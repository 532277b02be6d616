/*
 * Lists the value types a tag can carry, from Bool to String.
 */
using System;

namespace PlcMiddleware.Core.Enums
{
    public enum DataType
    {
        Bool,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Real,
        Double,
        String
    }
}
