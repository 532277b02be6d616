/*
 * Request body holding a ConfirmationToken, empty when none is sent.
 */
namespace PlcMiddleware.Api.DTOs.Requests;

public class ConfirmCommandRequest
{
    public string ConfirmationToken { get; set; } = string.Empty;
}
