/*
 * Base class for LPD command handlers. It holds the client stream, a reusable receive buffer, the
 * configured text encoding, and the Success and Exceptions state that a command leaves behind.
 * Subclasses set Type, read their arguments with the two string loaders, and reply with
 * single-byte acknowledgements through Send.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using PrintServer.Lpd.LpdProtocol;
using PrintServer.Services;

namespace PrintServer.Lpd.LpdProtocol.Command
{
    public abstract class LpdCommandHandler
    {
        protected readonly ILogger _logger;
        public abstract void execute();
        protected NetworkStream NetStream { get; }
        /// <summary>
        /// Shared by the sized loader and by subclasses that build replies in it, so each sized
        /// read overwrites whatever a subclass left there.
        /// </summary>
        public byte[] Buffer { get; }
        public int BufferSize { get; }
        /// <summary>
        /// Starts false, and only subclasses set it to true.
        /// </summary>
        public bool Success { get; set; }
        public LpdCommandType Type { get; set; }
        /// <summary>
        /// Taken from configuration once at construction. It is used only by the sized loader; the
        /// character loader widens bytes to chars directly.
        /// </summary>
        public Encoding Encoding { get; set; }
        /// <summary>
        /// Collects the failures caught by the character loader, because that loader returns an
        /// empty string instead of throwing.
        /// </summary>
        public List<Exception> Exceptions { get; set; }

        public LpdCommandHandler(ILogger logger, NetworkStream nws, IConfigService config, int buffersize = 4096)
        {
            _logger = logger;

            NetStream = nws;
            BufferSize = buffersize;
            Buffer = new byte[BufferSize];
            Success = false;
            Exceptions = new List<Exception>();
            Type = LpdCommandType.NONE;
            Encoding = config.Encoding;
        }

        protected void SendAck()
        {
            _logger.LogDebug("Send ACK");
            Send();
        }

        protected void SendNak()
        {
            _logger.LogDebug("Send NACK");
            Send(1);
        }

        /// <summary>
        /// Writes one byte and flushes right away, so the client sees the reply before the handler
        /// reads further. SendAck sends 0 and SendNak sends 1.
        /// </summary>
        protected void Send(byte value = 0)
        {
            NetStream.WriteByte(value);
            NetStream.Flush();
        }

        /// <summary>
        /// Reads one byte at a time until the byte equal to StopAt; that stop byte is consumed and
        /// not included. On end of stream or any other exception, any partial text is discarded:
        /// the failure is logged, added to Exceptions, and an empty string is returned. Callers can
        /// tell that apart from a genuinely empty field only through Exceptions.
        /// </summary>
        protected string LoadStringFromNetworkStream(char StopAt)
        {
            byte[] buffer = new byte[1];
            string str = "";
            try
            {
                if (NetStream.Read(buffer, 0, 1) == 0)
                {
                    throw new EndOfStreamException();
                }
                while (buffer[0] != (byte)StopAt)
                {
                    str += (char)buffer[0];
                    if (NetStream.Read(buffer, 0, 1) == 0)
                    {
                        throw new EndOfStreamException();
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Loading string failed. StopAt: " + StopAt);
                Exceptions.Add(exception);
                return string.Empty;
            }
            return str;
        }

        /// <summary>
        /// Reads up to Size bytes in chunks of at most BufferSize and decodes each chunk with
        /// Encoding. If the stream ends before Size bytes arrive, the loop stops early and returns
        /// what was read.
        /// </summary>
        protected string LoadStringFromNetworkStream(int Size)
        {
            int length = Size;
            StringBuilder builder = new StringBuilder();
            while (length > 0)
            {
                int count = NetStream.Read(Buffer, 0, BufferSize);
                if (count == 0)
                {
                    break;
                }
                // length counts the bytes still expected, so the loop ends once the reads have
                // covered Size bytes.
                length -= count;
                if (length < 0)
                {
                    count--;
                }
                builder.Append(Encoding.GetString(Buffer, 0, count));
            }
            return builder.ToString();
        }
    }
}
