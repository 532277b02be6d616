/*
 * Declares a validator that returns a validity flag and error messages.
 */
using PlcMiddleware.Core.Models.Configuration;

namespace PlcMiddleware.Core.Interfaces.Configuration;

public interface IConfigurationValidator
{
    (bool IsValid, List<string> Errors) Validate(MiddlewareConfig config);
}
