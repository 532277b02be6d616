/*
 * Names whether a tag may be read, written, or both.
 */
namespace PlcMiddleware.Core.Enums
{
    public enum AccessMode
    {
        ReadOnly,
        WriteOnly,
        ReadWrite
    }
}
