/*
 * A text message is parsed once as a generic request to read its command name and request id, then
 * again into the command's typed request, which goes to a command class resolved from the service
 * provider; the filled response is passed to Send for the same connection. A binary message from a
 * connection holding a token becomes a new print job. The job is registered as SPOOLING, its bytes
 * are copied in chunks to its data file while each chunk is searched for PJL IDINCLIENT and
 * JOBNAME lines, and it is then marked QUEUED. ConfigureServices registers the command classes
 * that dispatch resolves.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.Socket.Commands;
using PrintServer.Socket.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using PrintJob = PrintServer.Model.PrintJob;

namespace PrintServer.Socket;

public class CommandHandler : WebSocketHandler
{
    private readonly ILogger<CommandHandler> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IPrintJobService _printJobService;
    private readonly IConfigService _configService;

    /// <summary>
    /// Registers every command class that HandleCommand dispatches to, each with transient lifetime
    /// so every request gets its own instance. A command left out here makes GetService return
    /// null, and the resulting exception is answered as fatal_error.
    /// </summary>
    public static void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        services.AddTransient<Authenticate>();
        services.AddTransient<Cancel>();
        services.AddTransient<Configure>();
        services.AddTransient<ConfigurePrintJob>();
        services.AddTransient<TransmitPrintJob>();
        services.AddTransient<ResetPrintJob>();
        services.AddTransient<UploadPrintJob>();
        services.AddTransient<Delete>();
        services.AddTransient<Cleanup>();
        services.AddTransient<Hello>();
        services.AddTransient<ListPrintJobs>();
        services.AddTransient<SyncPrintJobs>();
        services.AddTransient<Logout>();
        services.AddTransient<Commands.Retry>();
        services.AddTransient<Validate>();
    }

    public CommandHandler(ILogger<CommandHandler> logger, IConnectionManager connectionManager, IServiceProvider serviceProvider, IPrintJobService printJobService, IConfigService configService)
        : base(connectionManager)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _printJobService = printJobService;
        _configService = configService;
    }

    /// <summary>
    /// Failures inside a command come back from HandleCommand as an error response, so the client
    /// gets a reply for those too.
    /// </summary>
    public override void OnMessage(IConnection connection, string message)
    {
        var result = HandleCommand(connection, message);

        Send(connection, result.ToString());
    }

    /// <summary>
    /// Binary data from a connection without a token is dropped with no reply and no job. The job
    /// is added to the service before its data file path is requested, and it stays SPOOLING while
    /// bytes arrive.
    /// </summary>
    public override void OnBinary(IConnection connection, MemoryStream ms)
    {
        if (connection.Token == null)
        {
            return;
        }

        var printJob = new PrintJob
        {
            UserName = connection.UserName,
            MachineName = connection.MachineName,
            UserId = connection.Token.UserId,
            State = PrintJobState.SPOOLING,
        };

        _printJobService.Add(printJob, false);

        var filePath = _configService.GetDataFilePath(printJob);

        // FileMode.Create replaces any existing file at this path.
        using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
        {
            // The pooled array may be longer than requested and hold stale bytes of earlier chunks,
            // so only bytesRead bytes are written and parsed.
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);

            try
            {
                int bytesRead;
                // Copies from the stream's current position until Read returns 0; an empty stream
                // gives an empty data file and a job with neither IdInClient nor FileName.
                while ((bytesRead = ms.Read(buffer, 0, buffer.Length)) != 0)
                {
                    fs.Write(buffer, 0, bytesRead);

                    // A value is taken from the first chunk that holds a whole matching line; once
                    // it is set, later chunks are not scanned for it.
                    if (printJob.IdInClient == null)
                    {
                        ReadIdInClient(buffer, bytesRead, printJob);
                    }

                    // The update notification fires after every chunk while FileName is still
                    // null, not only when a name is found. With JOBNAME in the third chunk, chunks
                    // one to three each send one and later chunks send none.
                    if (printJob.FileName == null)
                    {
                        ReadFileName(buffer, bytesRead, printJob);
                        _printJobService.NotifyPrintJobUpdated(printJob);
                    }
                }
            }
            finally
            {
                // The buffer is returned even when reading or writing throws; such an exception
                // leaves OnBinary and the job stays SPOOLING.
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }

            fs.Flush();
        }

        // QUEUED is set only after the using block has flushed and closed the file, so the job is
        // announced as queued with its data written.
        printJob.State = PrintJobState.QUEUED;
        _printJobService.NotifyPrintJobUpdated(printJob);
    }

    private static void ReadFileName(byte[] buffer, int count, PrintJob printJob)
    {
        using (MemoryStream memoryStream = new MemoryStream(buffer, 0, count))
        using (var reader = new StreamReader(memoryStream))
        {
            string line;
            Match match = null;

            do
            {
                line = reader.ReadLine();

                if (line == null)
                {
                    break;
                }

                var jobNameRegex = new Regex(@"PJL SET JOBNAME=""([^""]*)""");

                match = jobNameRegex.Match(line);
            } while (!match.Success);

            // A non-null line means the loop ended on a match rather than at the end of the chunk.
            if (line != null)
            {
                printJob.JobName = printJob.FileName = match.Groups[1].Value;
            }
        }
    }

    private static void ReadIdInClient(byte[] buffer, int count, PrintJob printJob)
    {
        using (MemoryStream memoryStream = new MemoryStream(buffer, 0, count))
        using (var reader = new StreamReader(memoryStream))
        {
            string line;
            Match match = null;

            do
            {
                line = reader.ReadLine();

                if (line == null)
                {
                    break;
                }

                var pjlInfoRegex = new Regex(@"PJL SET IDINCLIENT=""([^""]*)""");

                match = pjlInfoRegex.Match(line);
            } while (!match.Success);

            if (line != null)
            {
                printJob.IdInClient = match.Groups[1].Value;
            }
        }
    }

    /// <summary>
    /// Parses the full message again into the command's typed request. Connection is not part of
    /// the JSON, so it is attached here for the command to use. A data field that does not fit
    /// TRequest throws a JsonException, which is not a CustomException and is answered as
    /// fatal_error.
    /// </summary>
    private static Request<TRequest> CreateRequest<TRequest>(IConnection connection, string jsonPayload)
    {
        var request = JsonConvert.DeserializeObject<Request<TRequest>>(jsonPayload);
        request.Connection = connection;
        return request;
    }

    /// <summary>
    /// A message that is not a JSON request, malformed or a JSON null, is answered like an unknown
    /// command.
    /// </summary>
    private IResponse HandleCommand(IConnection connection, string json)
    {
        // This first pass reads only the command and requestId; data stays an untyped JObject and
        // is not used here.
        Request<JObject>? request = null;
        try
        {
            request = JsonConvert.DeserializeObject<Request<JObject>>(json);
        }
        catch (JsonException)
        {
        }
        // Used when parsing failed or gave null. Its null command falls to the unknown-command
        // branch, and the Guid RequestId set by the constructor is overwritten with null, so the
        // reply carries no request id.
        request ??= new Request<JObject>(null!, new JObject()) { RequestId = null! };
        _logger.LogDebug($"{connection.Id} - {request.RequestId}: > Command {request.Command}");

        IResponse response;
        try
        {
            // Command names match exactly and case-sensitively. A null or any other name throws
            // bad_request with LPD_SERVER_UNKNOWN_COMMAND, which is caught just below like any
            // command's CustomException.
            response = request.Command switch
            {
                "auth" => HandleAuthenticate(connection, json),
                "hello" => HandleHello(connection, json),
                "printJobs" => HandlePrintJobs(connection, json),
                "syncPrintJobs" => HandleSyncPrintJobs(connection, json),
                "cancelPrintJob" => HandleCancel(connection, json),
                "deletePrintJob" => HandleDelete(connection, json),
                "cleanupPrintJob" => HandleCleanup(connection, json),
                "retryPrintJob" => HandleRetry(connection, json),
                "logout" => HandleLogout(connection, json),
                "configure" => HandleConfigure(connection, json),
                "configurePrintJob" => HandleConfigurePrintJob(connection, json),
                "transmitPrintJob" => HandleTransmitPrintJob(connection, json),
                "resetPrintJob" => HandleResetPrintJob(connection, json),
                "uploadPrintJob" => HandleUploadPrintJob(connection, json),
                "validateDevice" => HandleValidateDevice(connection, json),
                _ => throw new CustomException("bad_request", ErrorCode.LPD_SERVER_UNKNOWN_COMMAND)
            };
        }
        catch (CustomException ex)
        {
            // The CustomException itself becomes the response data; its inner exception is only
            // logged.
            _logger.LogError($"{connection.Id} - {request.RequestId}: < Command '{request.Command}' failed: '{ex.Message}' Code {ex.Code}");
            if (ex.InnerException != null)
            {
                _logger.LogError(ex.InnerException, "Inner exception");
            }

            response = new ErrorResponse(ex);
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its stack, and the client gets only a generic
            // fatal_error with LPD_SERVER_FATAL_DURING_COMMAND_EXECUTION.
            _logger.LogCritical(ex, connection.Id ?? "");
            response = new ErrorResponse(new CustomException("fatal_error", ErrorCode.LPD_SERVER_FATAL_DURING_COMMAND_EXECUTION));
        }

        // Success and error replies alike get the request and connection ids, so the client can
        // pair each reply with its request.
        response.RequestId = request.RequestId;
        response.ConnectionId = connection.Id;
        _logger.LogDebug($"{connection.Id} - {request.RequestId}: < Command {request.Command} (success: {response.Success})");

        return response;
    }

    /// <summary>
    /// Each handler below builds the typed request and a fresh response, and the command's Execute
    /// fills that response in place. Response starts with Success true, so the reply reports
    /// success unless the command changes it or throws.
    /// </summary>
    private Response<AuthenticateResponse> HandleAuthenticate(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<AuthenticateRequest>(client, jsonPayload);
        var response = new Response<AuthenticateResponse>();

        _serviceProvider.GetService<Authenticate>().Execute(request, response);

        return response;
    }

    private IResponse HandleHello(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<HelloRequest>(client, jsonPayload);
        var response = new Response<JObject>();

        _serviceProvider.GetService<Hello>().Execute(request, response);

        return response;
    }

    private IResponse HandlePrintJobs(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<JObject>(client, jsonPayload);
        var response = new Response<List<PrintJob>>();

        _serviceProvider.GetService<ListPrintJobs>().Execute(request, response);

        return response;
    }

    private IResponse HandleSyncPrintJobs(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<JObject>(client, jsonPayload);
        var response = new Response<JObject>();

        _serviceProvider.GetService<SyncPrintJobs>().Execute(request, response);

        return response;
    }

    private IResponse HandleCancel(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<PrintJobRequest>(client, jsonPayload);
        var response = new Response<JObject>();

        _serviceProvider.GetService<Cancel>().Execute(request, response);

        return response;
    }

    private IResponse HandleDelete(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<PrintJobRequest>(client, jsonPayload);
        var response = new Response<JObject>();

        _serviceProvider.GetService<Delete>().Execute(request, response);

        return response;
    }

    private IResponse HandleCleanup(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<PrintJobRequest>(client, jsonPayload);
        var response = new Response<JObject>();

        _serviceProvider.GetService<Cleanup>().Execute(request, response);

        return response;
    }

    private IResponse HandleRetry(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<PrintJobRequest>(client, jsonPayload);
        var response = new Response<JObject>();

        _serviceProvider.GetService<Commands.Retry>().Execute(request, response);

        return response;
    }

    private IResponse HandleLogout(IConnection client, string jsonPayload)
    {
        var request = CreateRequest<JObject>(client, jsonPayload);
        var response = new Response<JObject>();

        _serviceProvider.GetService<Logout>().Execute(request, response);

        return response;
    }

    private IResponse HandleConfigure(IConnection connection, string json)
    {
        var request = CreateRequest<ConfigureRequest>(connection, json);
        var response = new Response<JObject>();

        _serviceProvider.GetService<Configure>().Execute(request, response);

        return response;
    }

    private IResponse HandleConfigurePrintJob(IConnection connection, string json)
    {
        var request = CreateRequest<ConfigurePrintJobRequest>(connection, json);
        var response = new Response<JObject>();

        _serviceProvider.GetService<ConfigurePrintJob>().Execute(request, response);

        return response;
    }

    private IResponse HandleTransmitPrintJob(IConnection connection, string json)
    {
        var request = CreateRequest<PrintJobRequest>(connection, json);
        var response = new Response<JObject>();

        _serviceProvider.GetService<TransmitPrintJob>().Execute(request, response);

        return response;
    }

    private IResponse HandleResetPrintJob(IConnection connection, string json)
    {
        var request = CreateRequest<PrintJobRequest>(connection, json);
        var response = new Response<JObject>();

        _serviceProvider.GetService<ResetPrintJob>().Execute(request, response);

        return response;
    }

    private IResponse HandleUploadPrintJob(IConnection connection, string json)
    {
        var request = CreateRequest<PrintJobRequest>(connection, json);
        var response = new Response<JObject>();

        _serviceProvider.GetService<UploadPrintJob>().Execute(request, response);

        return response;
    }

    private IResponse HandleValidateDevice(IConnection connection, string json)
    {
        var request = CreateRequest<DeviceRequest>(connection, json);
        var response = new Response<JObject>();

        _serviceProvider.GetService<Validate>().Execute(request, response);

        return response;
    }
}
