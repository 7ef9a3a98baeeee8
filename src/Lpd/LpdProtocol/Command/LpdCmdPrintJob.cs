/*
 * Serves one LPD command by reading the queue name up to a newline, acknowledging it and logging
 * it, with no further handling.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using PrintServer.Lpd.LpdProtocol.Model;
using PrintServer.Services;

namespace PrintServer.Lpd.LpdProtocol.Command;

/// <summary>
/// Receive control file
/// </summary>
public class LpdCmdPrintJob : LpdCommandHandler
{
    public LpdCmdPrintJob(ILogger logger, NetworkStream nws, IConfigService config, int buffer = 4096) : base(logger, nws, config, buffer)
    {
        Type = LpdCommandType.LPR;
    }

    public override void execute()
    {
        _logger.LogDebug("RESTART");

        var queue = LoadStringFromNetworkStream('\n');
        // The acknowledgement goes out only once the whole queue line has been read from the
        // stream.
        SendAck();

        _logger.LogDebug("QUEUE: " + queue);
        _logger.LogWarning("Restart not implemented");
    }
}
