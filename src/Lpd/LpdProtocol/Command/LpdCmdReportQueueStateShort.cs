/*
 * Answers an LPD short queue-state request. It reads the rest of the command line up to the line
 * feed, splits off the queue name and the optional list, builds a reply string, and writes it back
 * to the client as raw bytes without a leading acknowledgement.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.Sockets;
using PrintServer.Lpd.LpdProtocol;
using PrintServer.Services;

namespace PrintServer.Lpd.LpdProtocol.Command
{
    internal class LpdCmdReportQueueStateShort : LpdCommandHandler
    {
        public LpdCmdReportQueueStateShort(ILogger logger, NetworkStream nws, IConfigService config, int buffersize = 4096) : base(logger, nws, config, buffersize)
        {
            Type = LpdCommandType.LPQShort;
        }

        public override void execute()
        {
            // 0x04 + QUEUE + RETURN LIST + LF = 4 variable Queue LF
            _logger.LogDebug("LPQ " + Type.ToString());
            // The list is optional, so the queue name ends at a space or at the line feed.
            string[] line = LoadStringFromNetworkStream('\n').Split(' ', 2);
            string queue = line[0];
            _logger.LogDebug("QUEUE: " + queue);
            // For example, "lp 12 root" gives queue "lp" and param "12 root". A failed read
            // returns an empty line, which gives queue "" and param "".
            string param = line.Length > 1 ? line[1] : "";

            _logger.LogDebug("PARAM: " + param);

            string response = GenerateLPQ(queue, param);
            
            // Each char is cast to its low byte, not encoded. The reply must fit in Buffer, which
            // is BufferSize bytes; otherwise the indexing throws.
            for (int i = 0; i < response.Length; i++)
            {
                Buffer[i] = (byte)response[i];
            }

            NetStream.Write(Buffer, 0, response.Length);
        }

        private string GenerateLPQ(string queue, string param)
        {
            return "";
        }
    }
}
