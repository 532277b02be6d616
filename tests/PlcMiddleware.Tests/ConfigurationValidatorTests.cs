/*
 * Tests ConfigurationValidator directly on configurations built in code. ModbusConfig gives one
 * Modbus TCP PLC with one writable Int16 tag, and the failing tests bend it to break a rule. The
 * expected errors are matched as Spanish substrings of the messages.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Models.Configuration;

namespace PlcMiddleware.Tests;

public class ConfigurationValidatorTests
{
    /// <summary>
    /// A null logger is enough here because only the returned validity and errors are checked.
    /// </summary>
    private readonly ConfigurationValidator _validator = new(NullLogger<ConfigurationValidator>.Instance);

    /// <summary>
    /// Internal so other test classes can reuse it. Only the tag address can be varied, and the
    /// default HR:0 passes validation.
    /// </summary>
    internal static MiddlewareConfig ModbusConfig(string address = "HR:0") => new()
    {
        ConfigVersion = "test",
        Plcs =
        {
            new PlcConfiguration
            {
                Id = "plc-1",
                Type = PlcType.ModbusTcp,
                Connection = new PlcConnectionOptions { IpAddress = "127.0.0.1", Port = 502 },
                PollGroups = { new PollGroupConfiguration { Id = "g" } },
                Tags =
                {
                    new TagConfiguration
                    {
                        Name = "Speed",
                        Address = address,
                        DataType = DataType.Int16,
                        AccessMode = AccessMode.ReadWrite,
                        PollGroupId = "g",
                        WritePolicy = new TagWritePolicy { SelectedIngress = IngressMode.Rest, AllowedIngress = { IngressMode.Rest } }
                    }
                }
            }
        }
    };

    [Fact]
    public void Accepts_a_valid_modbus_configuration()
    {
        Assert.True(_validator.Validate(ModbusConfig()).IsValid);
    }

    [Fact]
    public void Rejects_no_plcs_and_a_bad_modbus_address()
    {
        // An empty MiddlewareConfig has no PLCs at all.
        var (emptyValid, emptyErrors) = _validator.Validate(new MiddlewareConfig());
        var (badValid, badErrors) = _validator.Validate(ModbusConfig("XX:zz"));

        Assert.False(emptyValid);
        Assert.Contains(emptyErrors, e => e.Contains("al menos un PLC"));
        Assert.False(badValid);
        // The error for the unparsable address names the tag, Speed.
        Assert.Contains(badErrors, e => e.Contains("Speed"));
    }

    [Fact]
    public void Reports_a_missing_write_policy_on_a_writable_bacnet_tag()
    {
        // Switches the PLC to BACnet with a Real analog-value address. The tag stays ReadWrite but
        // its write policy is removed.
        var config = ModbusConfig("AV:1");
        config.Plcs[0].Type = PlcType.BacnetIp;
        config.Plcs[0].Tags[0].DataType = DataType.Real;
        // null! only silences the nullable warning, so the validator really sees a null policy.
        config.Plcs[0].Tags[0].WritePolicy = null!;

        var (valid, errors) = _validator.Validate(config);

        Assert.False(valid);
        Assert.Contains(errors, e => e.Contains("WritePolicy requerida"));
    }
}
