/*
 * Runs the LPD listener on port 515 and dispatches each incoming connection to a command handler.
 * Start creates a cancellation source and launches StartListen in the background; a continuation
 * clears that source when the loop ends, so Start can run again, and raises OnError if it failed.
 * StartListen binds to all interfaces or only loopback according to configuration, then accepts
 * clients in a loop and hands each to OnConnected on its own task. OnConnected passes the stream
 * to ExecuteCommand, which reads the first byte, picks the matching handler and runs it, after
 * which the connection is closed. Stop only cancels the token, which stops the listener and so
 * ends the accept loop.
 */
using Microsoft.Extensions.Logging;
using PrintServer.Lpd.LpdProtocol;
using PrintServer.Lpd.LpdProtocol.Command;
using PrintServer.Lpd.LpdProtocol.Model;
using PrintServer.Model;
using PrintServer.Services;
using System.Net;
using System.Net.Sockets;

namespace PrintServer.Lpd;

/// <summary>
/// LPR/LPD Line Printer print server implementation
/// Port 515
/// </summary>
public class LpdServer
{
    /// <summary>
    /// Delegate for error events
    /// </summary>
    /// <param name="ex"></param>
    public delegate void Error(Exception ex);

    /// <summary>
    /// Called when the TCP connection is disposed or fails
    /// </summary>
    public event Error? OnError;

    /// <summary>
    /// The lpd port listening on. It's the default LPD port 515
    /// </summary>
    public int Port { get; }

    private readonly ILogger<LpdServer> _logger;
    private readonly IConfigService _configService;
    private readonly IPrintJobService _printJobService;
    /// <summary>
    /// Non-null exactly while a listen loop is active; Start and Stop use it as the running flag.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="configService"></param>
    /// <param name="printJobService"></param>
    public LpdServer(ILogger<LpdServer> logger,
        IConfigService configService,
        IPrintJobService printJobService)
    {
        _logger = logger;
        _configService = configService;
        this._printJobService = printJobService;

        Port = 515;
    }

    /// <summary>
    /// Starting the LPD Server
    /// </summary>
    public void Start()
    {
        if (cancellationTokenSource != null)
        {
            _logger.LogWarning("Already started");
            return;
        }

        cancellationTokenSource = new CancellationTokenSource();

        StartListen(cancellationTokenSource.Token)
            .ContinueWith(task =>
            {
                // Cleared before any logging or event, so an OnError handler may already call
                // Start again.
                cancellationTokenSource = null;

                if (task.IsFaulted)
                {
                    _logger.LogError(task.Exception.Message);
                    // GetBaseException unwraps the AggregateException of the faulted task to the
                    // underlying error.
                    OnError?.Invoke(task.Exception.GetBaseException());
                }
                else if (task.IsCompletedSuccessfully)
                {
                    _logger.LogInformation("LPD Server completed");
                }
                else if (task.IsCanceled)
                {
                    _logger.LogInformation("LPD Server canceled");
                }
            });
    }

    /// <summary>
    /// Stopping the LPD Server
    /// </summary>
    public void Stop()
    {
        if (cancellationTokenSource == null)
        {
            _logger.LogInformation("Not running");
        }
        else
        {
            _logger.LogInformation("Stop listening");
            // This fires the callback registered in StartListen that stops the listener; Stop does
            // not wait for the loop to finish.
            cancellationTokenSource.Cancel();
        }
    }

    private async Task StartListen(CancellationToken token)
    {
        var listener = _configService.PublicLpd
            ? new TcpListener(IPAddress.Any, Port)
            : new TcpListener(IPAddress.Loopback, Port);

        _logger.LogInformation($"Start listening on Port {Port} on {(_configService.PublicLpd ? "any" : "loopback")} interface");

        listener.Start();

        // Stopping the listener makes the pending accept fail, which is the only way out of the
        // endless loop below; the task therefore ends faulted or canceled, never completed.
        token.Register(() =>
        {
            listener.Stop();
        });

        try
        {
            _logger.LogInformation("Lpd Server is waiting for incoming connections");

            while (true)
            {
                var client = await Task.Run(() => listener.AcceptTcpClientAsync(), token);
                // Not awaited, so the next accept starts at once and connections are served
                // concurrently; OnConnected catches its own exceptions.
                Task.Run(() => OnConnected(client), token);
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task OnConnected(TcpClient tc)
    {
        try
        {
            _logger.LogInformation("Client connected: " + tc.Client.RemoteEndPoint);

            var nws = tc.GetStream();

            if (!nws.CanWrite)
            {
                _logger.LogWarning("-1: cannot write to network stream");
                nws.Close();
                tc.Close();
                return;
            }

            // Only one command is handled per connection; the connection is closed as soon as it
            // returns.
            await ExecuteCommand(nws);

            if (nws.DataAvailable)
            {
                _logger.LogWarning("Data is still available");
            }

            _logger.LogInformation("Close connection: " + tc.Client.RemoteEndPoint);

            nws.Flush();
            nws.Close();
            tc.Close();
        }
        catch (SocketException e)
        {
            _logger.LogError("SocketException in LPD connection: {ex}", e.Message);
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Exception in LPD connection");
        }
        finally
        {
            // Closes the client on every path, including after the exceptions above have been
            // logged.
            tc.Close();
        }
    }

    private async Task<bool> ExecuteCommand(NetworkStream nws)
    {
        var code = new byte[1];
        // If the peer closes before sending anything, no byte is read and code[0] stays 0.
        await nws.ReadAsync(code, 0, 1);

        LpdCommandHandler? cmd = null;

        _logger.LogDebug(code.ToString());

        // The first byte selects the handler; every handler then reads the rest of the command
        // from the same stream.
        switch (code[0])
        {
            case (byte)LpdCommandType.PRINTJOB:
                cmd = new LpdCmdPrintJob(_logger, nws, _configService);
                break;
            case (byte)LpdCommandType.LPR:
                cmd = new LpdCmdReceiveJob(_logger, _configService, _printJobService, nws);
                break;
            case (byte)LpdCommandType.LPQShort:
                cmd = new LpdCmdReportQueueStateShort(_logger, nws, _configService);
                break;
            case (byte)LpdCommandType.LPQLong:
                cmd = new LpdCmdReportQueueStateLong(_logger, nws, _configService);
                break;
            case (byte)LpdCommandType.LPRM:
                cmd = new LpdCmdRemovePrintJob(_logger, nws, _configService);
                break;
            default:
                // No handler runs and nothing more is read; OnConnected ignores the return value
                // and simply closes the connection.
                _logger.LogError("Invalid code: " + code[0]);
                return false;
        }

        _logger.LogDebug("Execute " + cmd.GetType().Name);

        try
        {
            // Runs synchronously on the connection task; errors are caught here, so they are
            // logged without reaching the handlers in OnConnected.
            cmd.execute();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error when executing command");
            return false;
        }
    }
}
