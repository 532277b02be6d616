/*
 * Declares governance enums for ingress source, access, client type and policy status; only
 * PolicyStatus is marked to serialize as its name in JSON.
 */
using System.Text.Json.Serialization;

namespace PlcMiddleware.Core.Models.Governance;

public enum IngressSource
{
    LocalUi,
    RestApi,
    SignalR,
    RemotePortal
}

public enum GovernanceAccessMode
{
    ReadOnly,
    WriteOnly,
    ReadWrite
}

public enum ClientType
{
    HumanUi,
    Scada,
    Service
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PolicyStatus
{
    Draft,
    Published
}
