/*
 * Sets up the server. It registers the services in the container, then adds one middleware: POST
 * requests under /ipp/print go to the IPP handler, /socket becomes a WebSocket session driven by
 * the websocket handler, and everything else passes on. It also starts the LPD server, stops the
 * application if that server reports an error, stops the server when the application stops, and
 * finally initialises the configuration service.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json.Serialization;
using PrintServer.Cloud;
using PrintServer.IPP;
using PrintServer.IPP.OperationHandler;
using PrintServer.Lpd;
using PrintServer.Services;
using PrintServer.Tus;
using RestSharp;

namespace PrintServer.Socket;
public class Startup
{
    /// <summary>
    /// Kept as a property so the ApplicationStopping callback in Configure can reach the server it
    /// started.
    /// </summary>
    public PrintServer.Lpd.LpdServer LPD { get; set; } = null!;
    // This method gets called by the runtime. Use this method to add services to the container.
    // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
    public virtual void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers();
        // Singletons share one instance across all connections and requests, so the connection
        // list, configuration and print job services are common to every session.
        services.AddSingleton<IConnectionManager, ConnectionManager>();
        services.AddSingleton<IWebsocketHandler, CommandHandler>();
        services.AddSingleton<IConfigService, ConfigService>();
        services.AddSingleton<IPrintJobService, PrintJobService>();
        services.AddSingleton<ICloudPrintClient, CloudPrintClient>();
        services.AddSingleton<IIppPrintService, IppPrintService>();
        services.AddSingleton<IIppParser<IPP.Model.Transport.Request>, IppRequestParser>();
        services.AddSingleton<IIppParser<IPP.Model.Transport.Response>, IppResponseParser>();
        services.AddSingleton<ICloudService, CloudService>();
        services.AddSingleton<IRestClient>(new RestClient(new RestClientOptions()));
        services.AddSingleton<HttpClient>();
        // Transient services get a new instance each time they are resolved. A TusClient keeps its
        // own cancel source and upload location, so each upload needs its own.
        services.AddTransient<LpdServer>();
        services.AddTransient<ITusClient, TusClient>();
        services.AddTransient<IPrintSettingsService, PrintSettingsService>();
        services.AddTransient<IPjlHeaderService, PjlHeaderService>();

        services.AddSingleton<IIppService, IppService>();
        services.AddSingleton<IIppRequestHandler, IppRequestHandler>();
        // Several handlers share one interface. A consumer asking for
        // IEnumerable<IIppOperationHandler> gets all six in this order, while a single resolve
        // gets the last one.
        services.AddSingleton<IIppOperationHandler, GetPrinterAttributesOperationHandler>();
        services.AddSingleton<IIppOperationHandler, GetJobsOperationHandler>();
        services.AddSingleton<IIppOperationHandler, GetJobOperationHandler>();
        services.AddSingleton<IIppOperationHandler, PrintJobOperationHandler>();
        services.AddSingleton<IIppOperationHandler, ValidateJobOperationHandler>();
        services.AddSingleton<IIppOperationHandler, CancelJobOperationHandler>();

        // The command handler adds its own registrations to the same collection.
        CommandHandler.ConfigureServices(services);
    }
    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app,
        IHostApplicationLifetime lifetime,
        IWebHostEnvironment env,
        IWebsocketHandler handler,
        IConfigService configService,
        IPrintJobService printJobService,
        IConnectionManager connectionManager,
        ILogger<Startup> logger,
        ILoggerFactory loggerFactory,
        IIppRequestHandler ippRequestHandler
    )
    {
        // Forces TLS 1.2 for outgoing connections made through ServicePointManager, such as
        // HttpWebRequest.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        // Must come before the middleware below, which accepts sockets through context.WebSockets.
        app.UseWebSockets();

        app.Use(async (context, next) =>
        {
            // StartsWithSegments matches /ipp/print and deeper paths such as /ipp/print/x, but not
            // /ipp/printer. Other methods get 405, and the pipeline ends here.
            if (context.Request.Path.StartsWithSegments("/ipp/print"))
            {
                if (context.Request.Method == "POST")
                {
                    await ippRequestHandler.Handle(context);
                }
                else
                {
                    context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                }
            }
            else if (context.Request.Path == "/socket")
            {
                // A plain HTTP request to /socket gets 400 instead of an upgrade.
                if (context.WebSockets.IsWebSocketRequest)
                {
                    WebSocket websocket = await context.WebSockets.AcceptWebSocketAsync();

                    // The request's trace identifier becomes the connection id, which the commands
                    // log and which Send(connectionId, ...) looks up.
                    var connection = new Connection(context.TraceIdentifier, websocket, loggerFactory.CreateLogger<Connection>());
                    try
                    {
                        // The connection is registered before receiving starts, so the manager
                        // knows it while its messages are handled.
                        handler.OnConnected(connection);

                        // Receive runs until the socket leaves the Open state. The callbacks are
                        // async lambdas bound to Action parameters, so Receive does not await
                        // them. Each one catches its own errors, logs them and removes the
                        // connection from the manager, while the loop keeps reading.
                        await handler.Receive(connection, async (message) =>
                            {
                                try
                                {
                                    handler.OnMessage(connection, message);
                                }
                                catch (Exception exception) 
                                {
                                    logger.LogCritical(exception, "Cannot handle message");
                                    await connectionManager.Remove(connection);
                                }
                            },
                            async (MemoryStream stream) =>
                            {
                                try
                                {
                                    handler.OnBinary(connection, stream);
                                }
                                catch (Exception exception)
                                {
                                    logger.LogCritical(exception, "Cannot handle message");
                                    await connectionManager.Remove(connection);
                                }
                            },
                            CancellationToken.None
                        );

                        // Every way out ends in OnDisconnected, so the connection is removed from
                        // the manager: normal end, socket error, cancellation or any other
                        // exception.
                        await handler.OnDisconnected(connection);
                    }
                    catch (WebSocketException e)
                    {
                        logger.LogError(e.Message);
                        await handler.OnDisconnected(connection);
                    }
                    catch (OperationCanceledException)
                    {
                        await handler.OnDisconnected(connection);
                    }
                    catch (Exception e)
                    {
                        logger.LogCritical(e, "Fatal error during socket connection");
                        await handler.OnDisconnected(connection);
                    }
                }
                else
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                }
            }
            else
            {
                // Any other path goes on to the next middleware.
                await next.Invoke();
            }
        });

        // The LPD server is built here by hand from the logger factory and two services, not
        // resolved from the container.
        LPD = new LpdServer(
            loggerFactory.CreateLogger<LpdServer>(),
            configService,
            printJobService);
        // Any LPD error stops the whole application, which in turn runs the stopping callback
        // below.
        LPD.OnError += (ex) =>
        {
            // quit application
            lifetime.StopApplication();
        };
        LPD.Start();

        // Exiting the application and stopping the lpd
        lifetime.ApplicationStopping.Register(() =>
        {
            if (LPD != null)
            {
                logger.LogDebug("Stopping LPD");
                LPD.Stop();
            }
        });

        // The configuration is initialised last, after the middleware is in place and the LPD
        // server has started.
        configService.Init();
    }
}
