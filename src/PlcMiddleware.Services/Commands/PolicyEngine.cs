/*
 * Decides whether a write command may proceed against a tag by running a fixed sequence of checks
 * and returning a PolicyDecision. Evaluate stops at the first failing check, in the order
 * read-only access, role membership, ingress mode, then value validation. Deny attaches a failure
 * code to each refusal. When every check passes, the tag's write policy decides whether
 * confirmation and ownership are also required.
 */
using Microsoft.Extensions.Logging;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Policy;
using PlcMiddleware.Drivers.Common;
using System.Security.Claims; 

namespace PlcMiddleware.Services.Commands;

public class PolicyEngine : IPolicyEngine
{
    private readonly ILogger<PolicyEngine> _logger;
    private readonly IPlcConfigurationManager _configManager;

    public PolicyEngine(
        ILogger<PolicyEngine> logger,
        IPlcConfigurationManager configManager)
    {
        _logger = logger;
        _configManager = configManager;
    }

    public PolicyDecision Evaluate(
        WriteCommand cmd,
        PlcConfiguration plc,
        TagConfiguration tag,
        ClaimsPrincipal user)
    {
        _logger.LogDebug("Evaluando políticas para comando {CorrelationId} en tag {TagName}",
            cmd.CorrelationId, cmd.TagName);

        // 1. Verificar AccessMode
        if (tag.AccessMode == Core.Enums.AccessMode.ReadOnly)
        {
            // Read-only is checked before everything else, so even a user with an allowed role
            // gets ACCESS_READONLY.
            return Deny("ACCESS_READONLY", $"El tag {tag.Name} es de solo lectura");
        }

        // 2. Verificar roles/permisos
        if (!HasPermission(user, tag.Permissions))
        {
            return Deny("FORBIDDEN_ROLE", $"El usuario no tiene permisos para escribir en {tag.Name}");
        }

        // 3. Verificar modo de ingreso permitido
        if (!tag.WritePolicy.AllowedIngress.Contains(cmd.IngressMode))
        {
            // An empty AllowedIngress list rejects every ingress mode, unlike an empty role list,
            // which allows everyone.
            return Deny("INVALID_INGRESS", $"El modo de ingreso {cmd.IngressMode} no está permitido para {tag.Name}");
        }

        // 4. Validar valores
        var validationResult = ValidateValue(cmd.Value, tag);
        if (!validationResult.IsValid)
        {
            // ValidateValue returns a code and a reason in every invalid case, which the
            // null-forgiving operators rely on.
            return Deny(validationResult.ErrorCode!, validationResult.ErrorReason!);
        }

        // 5. Determinar políticas adicionales
        var requireConfirmation = tag.WritePolicy.RequireConfirmation;
        var ownershipRequired = tag.WritePolicy.OwnershipRequired;

        // Si pasa todas las validaciones, permitir
        _logger.LogDebug("Comando {CorrelationId} aprobado por políticas", cmd.CorrelationId);

        // RequiresConfirmation and RequiresOwnership are passed through from the tag's write
        // policy; this method only reports them.
        return new PolicyDecision(
            Allowed: true,
            RequiresConfirmation: requireConfirmation,
            RequiresOwnership: ownershipRequired,
            FailureCode: null,
            FailureReason: null);
    }

    /// <summary>
    /// A null or empty AllowedRoles list lets any user write; otherwise one matching role is
    /// enough, checked in list order.
    /// </summary>
    private bool HasPermission(ClaimsPrincipal user, PermissionsPolicy permissions)
    {
        if (permissions.AllowedRoles is null || !permissions.AllowedRoles.Any())
        {
            return true; // No hay restricción de roles
        }

        foreach (var role in permissions.AllowedRoles)
        {
            if (user.IsInRole(role))
            {
                return true;
            }
        }

        _logger.LogWarning("Usuario {User} no tiene ninguno de los roles requeridos: {Roles}",
            user.Identity?.Name ?? "Unknown",
            string.Join(", ", permissions.AllowedRoles));

        return false;
    }

    private (bool IsValid, string? ErrorCode, string? ErrorReason) ValidateValue(
        object? value,
        TagConfiguration tag)
    {
        var rules = tag.Validation;
        // Every rule below checks the value as returned by JsonValueNormalizer.Normalize, not the
        // raw command value.
        value = JsonValueNormalizer.Normalize(value);

        // Validar rango numérico si aplica
        if (rules.MinValue.HasValue || rules.MaxValue.HasValue)
        {
            // Bounds are inclusive: with MinValue 0 and MaxValue 100, a value of 100 passes and
            // 150 fails with VALIDATION_RANGE. A range rule on a value that won't convert fails
            // with VALIDATION_TYPE.
            if (!TryConvertToDouble(value, out var numValue))
            {
                return (false, "VALIDATION_TYPE", "El valor no es numérico para validación de rango");
            }

            if (rules.MinValue.HasValue && numValue < rules.MinValue.Value)
            {
                return (false, "VALIDATION_RANGE", $"El valor {numValue} es menor que el mínimo permitido {rules.MinValue.Value}");
            }

            if (rules.MaxValue.HasValue && numValue > rules.MaxValue.Value)
            {
                return (false, "VALIDATION_RANGE", $"El valor {numValue} es mayor que el máximo permitido {rules.MaxValue.Value}");
            }
        }

        // Validar valores permitidos (whitelist)
        if (rules.AllowedValues is not null && rules.AllowedValues.Any())
        {
            // The whitelist compares the ToString form, so a boxed double 1.0 becomes "1".
            var stringValue = value?.ToString();
            // A null value always fails a non-empty whitelist.
            if (stringValue is null || !rules.AllowedValues.Contains(stringValue))
            {
                return (false, "VALIDATION_ALLOWED_VALUES",
                    $"El valor '{stringValue}' no está en la lista de valores permitidos");
            }
        }

        // Validar regex si aplica
        if (!string.IsNullOrEmpty(rules.RegexPattern))
        {
            // The regex applies only to values that are actual strings; other types skip this
            // check entirely.
            var stringValue = value as string;
            if (stringValue is not null)
            {
                // IsMatch succeeds on any matching substring unless the pattern is anchored with ^
                // and $.
                if (!System.Text.RegularExpressions.Regex.IsMatch(stringValue, rules.RegexPattern))
                {
                    return (false, "VALIDATION_REGEX",
                        $"El valor no cumple con el patrón requerido");
                }
            }
        }

        // Range, whitelist and regex rules can all apply to one value; reaching here means each
        // configured one passed.
        return (true, null, null);
    }

    private bool TryConvertToDouble(object? value, out double result)
    {
        // Convert.ToDouble turns null into zero, which is no number to check a range against.
        if (value is null)
        {
            result = 0;
            return false;
        }

        try
        {
            result = Convert.ToDouble(value);
            return true;
        }
        catch
        {
            result = 0;
            return false;
        }
    }

    /// <summary>
    /// Denials always clear the confirmation and ownership flags, so those flags carry meaning only
    /// when Allowed is true.
    /// </summary>
    private PolicyDecision Deny(string errorCode, string errorReason)
    {
        return new PolicyDecision(
            Allowed: false,
            RequiresConfirmation: false,
            RequiresOwnership: false,
            FailureCode: errorCode,
            FailureReason: errorReason);
    }
}
