using PrintServer.Lpd.LpdProtocol;
using PrintServer.Services;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using System;

namespace PrintServer.Lpd.LpdProtocol.Command
{
    public class LpdCmdReportQueueStateLong : LpdCommandHandler
    {
        public LpdCmdReportQueueStateLong(ILogger logger, NetworkStream nws, IConfigService config, int buffersize = 4096) : base(logger, nws, config, buffersize)
        {
            Type = LpdCommandType.LPQLong;
        }

        public override void execute()
        {
            // 0x04 + QUEUE + RETURN LIST + LF = 4 variable Queue LF
            _logger.LogDebug("LPQ " + Type);
            string queue = LoadStringFromNetworkStream(' ');
            _logger.LogDebug("QUEUE: " + queue);
            string param = LoadStringFromNetworkStream('\n');

            _logger.LogDebug("PARAM: " + param);

            string Response = "";

            Response = GenerateLPQ(queue, param);

            for(int i = 0; i< Response.Length; i++)
            {
                Buffer[i] = (byte)Response[i];
            }

            NetStream.Write(Buffer, 0, Response.Length);
        }

        private string GenerateLPQ(string queue, string param)
        {
            return "";
        }
    }
}
