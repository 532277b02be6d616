/*
 * SignalR hub for authenticated connections that reports a summary of the current PLC
 * configuration. The summary gives its version, the PLC count, the total tags across all PLCs and
 * the time the configuration was last applied.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Data.Repositories;

namespace PlcMiddleware.Api.Hubs;

[Authorize]
public class ConfigHub : Hub<IConfigHubClient>
{
    private readonly IPlcConfigurationManager _configManager;
    private readonly IConfigCurrentRepository _currentRepository;

    public ConfigHub(IPlcConfigurationManager configManager, IConfigCurrentRepository currentRepository)
    {
        _configManager = configManager;
        _currentRepository = currentRepository;
    }

    /// <summary>
    /// LastModified is when the current configuration was applied through the API; default while
    /// the settings file is the source.
    /// </summary>
    public async Task<ConfigurationResponse> GetConfigurationStatus()
    {
        // Both lookups use ConnectionAborted, so a dropped connection cancels them.
        var config = await _configManager.GetConfigurationAsync(Context.ConnectionAborted);
        // TotalTags adds up the tag counts of all PLCs; PLCs with 3 and 5 tags give 8.
        return new ConfigurationResponse
        {
            ConfigVersion = config.ConfigVersion,
            PlcCount = config.Plcs.Count,
            TotalTags = config.Plcs.Sum(p => p.Tags.Count),
            LastModified = (await _currentRepository.GetAsync(Context.ConnectionAborted))?.AppliedAtUtc ?? default
        };
    }
}
