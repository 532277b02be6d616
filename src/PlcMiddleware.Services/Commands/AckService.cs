using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Exceptions;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Policy;
using PlcMiddleware.Core.Models.Telemetry;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PlcMiddleware.Services.Commands
{
    /// <summary>
    /// Servicio para manejar confirmaciones de escritura (ACK).
    /// Soporta Transport ACK y Process Handshake ACK.
    /// </summary>
    public class AckService : IAckService
    {
        private readonly ILogger<AckService> _logger;
        private readonly IPlcDriverFactory _driverFactory;

        public AckService(ILogger<AckService> logger, IPlcDriverFactory driverFactory)
        {
            _logger = logger;
            _driverFactory = driverFactory;
        }

        /// <summary>
        /// Unknown modes throw instead of returning a failed AckResult. Only the handshake path
        /// turns errors into a result.
        /// </summary>
        public async Task<AckResult> WaitForAckAsync(PlcConfiguration plc, TagConfiguration tag, WriteCommand cmd, CancellationToken ct)
        {
            return tag.Ack.Mode switch
            {
                AckMode.Transport => TransportAck(),
                AckMode.ProcessHandshake => await ProcessHandshakeAck(plc, tag, cmd, ct),
                AckMode.None => new AckResult(true),
                _ => throw new ArgumentException($"Modo ACK no soportado: {tag.Ack.Mode}")
            };
        }

        /// <summary>
        /// Transport ACK: Confirmación inmediata cuando el PLC acepta la información.
        /// Úsalo cuando solo necesites confirmar que el PLC recibió el comando sin crash.
        /// </summary>
        private AckResult TransportAck()
        {
            _logger.LogDebug("Transport ACK completado");
            return new AckResult(true);
        }

        /// <summary>
        /// Process Handshake ACK: Protocolo completo para operaciones "Thread-Safe".
        /// 
        /// Este patrón sincroniza el middleware y el PLC:
        /// 1. Se escribe un número de secuencia y se pone el request bit en true
        /// 2. PLC lee el bit y procesa el comando
        /// 3. PLC confirma completado escribiendo ACK bit y número de secuencia
        /// 4. Middleware detecta el ACK y desactiva el request bit
        /// </summary>
        private async Task<AckResult> ProcessHandshakeAck(PlcConfiguration plc, TagConfiguration tag, WriteCommand cmd, CancellationToken ct)
        {
            // Thrown outside the try, so a missing handshake definition reaches the caller as an
            // exception.
            if (tag.Ack.Handshake == null)
            {
                throw new InvalidOperationException("ProcessHandshake ACK requiere HandshakeDefinition configurado");
            }

            var handshake = tag.Ack.Handshake;
            _logger.LogInformation("Iniciando Process Handshake para comando {CorrelationId}", cmd.CorrelationId);

            try
            {
                var driver = _driverFactory.GetDriver(plc.Type);
                
                // 1. Escribir número de secuencia único
                var sequenceNumber = GenerateSequenceNumber();
                // The sequence number is written before the request bit. The PLC should then see
                // the new value when it reacts to the bit.
                await WriteSequenceNumber(driver, plc.Id, handshake.SequenceAddress, sequenceNumber, ct);
                
                // 2. Poner request bit en true
                await SetRequestBit(driver, plc.Id, handshake.RequestBitAddress, true, ct);
                
                // 3. Esperar a que el PLC responda con ACK y mismo número de secuencia
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout covers only the polling. The writes before it and the reads inside it
                // use the caller's token alone, so the timeout never cuts a request off with its reply
                // still unread on the connection; the request-bit reset after it uses no token, so it
                // still runs when the caller has cancelled.
                timeoutCts.CancelAfter(handshake.AckTimeoutMs);
                
                // Returns false on timeout or cancellation instead of throwing. The request bit is
                // therefore still cleared on both paths; a cancellation is then reported as such.
                var ackReceived = await WaitForAckBit(driver, plc.Id, handshake.AckSequenceAddress, 
                    handshake.AckBitAddress, sequenceNumber, timeoutCts.Token, ct);
                
                // 4. Quitar request bit
                await SetRequestBit(driver, plc.Id, handshake.RequestBitAddress, false, CancellationToken.None);
                ct.ThrowIfCancellationRequested();
                
                if (ackReceived)
                {
                    _logger.LogInformation("Process Handshake completado para comando {CorrelationId}", cmd.CorrelationId);
                    return new AckResult(true);
                }
                else
                {
                    _logger.LogWarning("Process Handshake timeout para comando {CorrelationId}", cmd.CorrelationId);
                    return new AckResult(false, "ACK_TIMEOUT", $"No se recibió ACK del PLC en {handshake.AckTimeoutMs}ms");
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Process Handshake cancelado para comando {CorrelationId}", cmd.CorrelationId);
                return new AckResult(false, "ACK_CANCELLED", "Handshake cancelado");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error en Process Handshake para comando {CorrelationId}", cmd.CorrelationId);
                return new AckResult(false, "ACK_ERROR", $"Error en handshake: {ex.Message}");
            }
        }

        private async Task WriteSequenceNumber(IPlcDriver driver, string plcId, string address, uint sequenceNumber, CancellationToken ct)
        {
            var writeRequest = new TagWriteRequest(
                TagName: "HandshakeSequence",
                Address: address,
                DataType: DataType.UInt32,
                Value: sequenceNumber
            );
            
            var result = await driver.WriteAsync(plcId, writeRequest, ct);
            if (!result.Success)
            {
                throw new PlcWriteException($"Error escribiendo número de secuencia: {result.FailureReason}", plcId, "HandshakeSequence");
            }
        }

        private async Task SetRequestBit(IPlcDriver driver, string plcId, string address, bool value, CancellationToken ct)
        {
            var writeRequest = new TagWriteRequest(
                TagName: "HandshakeRequestBit",
                Address: address,
                DataType: DataType.Bool,
                Value: value
            );
            
            var result = await driver.WriteAsync(plcId, writeRequest, ct);
            if (!result.Success)
            {
                throw new PlcWriteException($"Error escribiendo request bit: {result.FailureCode}", plcId, "HandshakeRequestBit");
            }
        }

        /// <summary>
        /// Polls both values in one read every 50 ms until they match or the token cancels. Read
        /// failures are logged and retried, not surfaced.
        /// </summary>
        private async Task<bool> WaitForAckBit(IPlcDriver driver, string plcId, string ackSequenceAddress, 
            string ackBitAddress, uint expectedSequence, CancellationToken timeoutToken, CancellationToken readCt)
        {
            while (!timeoutToken.IsCancellationRequested)
            {
                try
                {
                    // Leer ACK bit
                    var readRequests = new List<TagReadRequest>
                    {
                        new(TagName: "HandshakeAckBit", Address: ackBitAddress, DataType: DataType.Bool),
                        new(TagName: "HandshakeAckSequence", Address: ackSequenceAddress, DataType: DataType.UInt32)
                    };
                    
                    var results = await driver.ReadAsync(plcId, readRequests, readCt);
                    
                    // Values are used by position: index 0 is the ack bit and index 1 is the
                    // sequence, matching the request order.
                    if (results.Success && results.Values.Count == 2)
                    {
                        var ackBit = Convert.ToBoolean(results.Values[0].Value);
                        var ackSequence = Convert.ToUInt32(results.Values[1].Value);
                        
                        // The sequence must match as well. This way a stale ack bit left from an
                        // earlier command is not taken as confirmation.
                        if (ackBit && ackSequence == expectedSequence)
                        {
                            _logger.LogDebug("ACK recibido con secuencia correcta: {Sequence}", expectedSequence);
                            return true;
                        }
                    }
                    
                    await Task.Delay(50, timeoutToken); // Polling cada 50ms
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error leyendo ACK bit, reintentando...");
                    try
                    {
                        await Task.Delay(50, timeoutToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return false;
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// The low 24 bits of the tick count are shifted up, with a random byte of 0–254 in the low
        /// 8 bits. Next's upper bound is exclusive, so 255 never occurs. Values are not guaranteed
        /// unique across commands.
        /// </summary>
        private uint GenerateSequenceNumber()
        {
            // Generar número de secuencia combinando tiempo + random
            var timestamp = (uint)(DateTime.UtcNow.Ticks & 0xFFFFFF);
            var random = (uint)Random.Shared.Next(0, 255);
            return (timestamp << 8) | random;
        }
    }
}
