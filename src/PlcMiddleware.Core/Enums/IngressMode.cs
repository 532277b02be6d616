/*
 * Lists the channels through which a write request can arrive.
 */
namespace PlcMiddleware.Core.Enums
{
    public enum IngressMode
    {
        Rest,
        SignalR,
        RemotePortal
    }
}
