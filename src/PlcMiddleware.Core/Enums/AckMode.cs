/*
 * Lists acknowledgement levels: none, transport-level, or a process handshake.
 */
namespace PlcMiddleware.Core.Enums
{
    public enum AckMode
    {
        None,
        Transport,
        ProcessHandshake
    }
}
