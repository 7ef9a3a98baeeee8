/*
 * Handles an LPD remove-jobs request: it reads the queue name, the requesting agent and the job
 * list from the stream, logs them, and replies with a zero-byte acknowledgement. The parsed values
 * are only logged.
 */
using PrintServer.Lpd.LpdProtocol;
using PrintServer.Services;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace PrintServer.Lpd.LpdProtocol.Command
{
    public class LpdCmdRemovePrintJob : LpdCommandHandler
    {
        public LpdCmdRemovePrintJob(ILogger logger, NetworkStream nws, IConfigService config, int buffersize = 4096) : base(logger, nws, config, buffersize)
        {
            Type = LpdCommandType.LPRM;
        }

        public override void execute()
        {
            byte[] b = new byte[1];

            _logger.LogDebug("LPRM");
            // \x05 + PRINTER + AGENT LIST\n

            string Queue = "";
            // The command byte has already been consumed before execute runs, so the first byte
            // read here belongs to the queue name. Bytes become chars directly, without Encoding.
            // If the stream ends mid-field, execute returns with no acknowledgement and Success
            // stays false.
            if (NetStream.Read(b, 0, 1) == 0) return;
            while (b[0] != 0x20)
            {
                Queue += (char)b[0];
                if (NetStream.Read(b, 0, 1) == 0) return;
            }
            _logger.LogDebug("QUEUE: " + Queue);

            string UserName = "";
            if (NetStream.Read(b, 0, 1) == 0) return;
            while (b[0] != 0x20)
            {
                UserName += (char)b[0];
                if (NetStream.Read(b, 0, 1) == 0) return;
            }
            _logger.LogDebug("AGENT: " + UserName);

            string Listing = "";
            if (NetStream.Read(b, 0, 1) == 0) return;
            // The list runs to the line feed and keeps its spaces. For example, "lp root 12 13\n"
            // gives Queue "lp", UserName "root" and Listing "12 13".
            while (b[0] != 0x0a)
            {
                Listing += (char)b[0];
                if (NetStream.Read(b, 0, 1) == 0) return;
            }
            _logger.LogDebug("LIST: " + Listing);

            SendAck();

            // Set only after all three fields were read and the acknowledgement was sent.
            Success = true;
        }
    }
}
