/*
 * Evaluates synchronously whether a user may issue a write command on a PLC; the tag configuration
 * passed in may be null.
 */
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Policy;
using System.Security.Claims;

namespace PlcMiddleware.Core.Interfaces.Services
{
    public interface IPolicyEngine
    {
        PolicyDecision Evaluate(
            WriteCommand cmd,
            PlcConfiguration plc,
            TagConfiguration? tag,
            ClaimsPrincipal user);
    }
}
