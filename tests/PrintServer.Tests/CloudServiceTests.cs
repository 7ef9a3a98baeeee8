/*
 * Checks two parts of the cloud client: that a print job reply in the cloud's JSON shape
 * deserializes into CloudPrintJob, and that a request answered first with a server error is sent
 * again with the same body. The retry test points the shared configuration's API endpoint at a
 * local HttpListener and puts the old value back in finally, because every test in the "service"
 * collection uses the same fixture.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using PrintServer.Cloud;
using PrintServer.Cloud.Model;

namespace PrintServer.Tests;

[Collection("service")]
public class CloudServiceTests(ServiceFixture service)
{
    [Fact]
    public void AJobReplyAsTheCloudDocumentsItIsRead()
    {
        var job = JsonConvert.DeserializeObject<CloudPrintJob>("""
            {
                "id": 1984,
                "state": "INITIAL",
                "device": { "@type": "Device", "id": 2, "ipp_printer": { "endpoint": "ipp://127.0.0.1:8631/ipp/print" } },
                "queue": "/queues/59",
                "fileName": "test.pdf",
                "trackingId": "1c1a487f-17d4-43dc-a3c0-e9650603f188",
                "routing": "LOCAL",
                "count": 0,
                "progress": 0,
                "attributes": [],
                "settings": { "num_of_set": 1, "username": "jdoe", "confirmation_required": false }
            }
            """)!;

        // The queue arrives as the path "/queues/59" and is read as id 59, and the upper-case
        // state and routing strings map to their enum members.
        Assert.Equal((1984, CloudPrintJobState.Initial, 59, PrintJobRouting.Local), (job.Id, job.State, job.Queue.Id, job.Routing));
        Assert.Equal("ipp://127.0.0.1:8631/ipp/print", job.Device.IppPrinter!.endpoint.ToString());
    }

    [Fact]
    public async Task ARequestThatMetAServerErrorIsSentAgain()
    {
        var bodies = new List<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18511/");
        listener.Start();
        // The listener records each request body in order and answers 503 to the first request and
        // 201 to every later one, each time with a body holding id 5.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                bodies.Add(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                context.Response.StatusCode = bodies.Count == 1 ? 503 : 201;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"id\": 5}"));
                context.Response.Close();
            }
        });
        var apiEndpoint = service.Config.Config.ApiEndpoint;
        service.Config.Config.ApiEndpoint = "http://127.0.0.1:18511/api/3.0/";
        try
        {
            // The test passes only if CreateEvent retries after the 503. A single recorded body
            // would mean no retry, and two different bodies would mean the retry built a new
            // request.
            var reported = await service.Get<ICloudService>().CreateEvent("printer_offline", ErrorCode.LPD_SERVER_IPP_PRINTER_NOT_AVAILABLE);

            Assert.Equal(5, reported.Id);
            Assert.Equal(2, bodies.Count);
            Assert.Equal(bodies[0], bodies[1]);
        }
        finally
        {
            // Restored even when an assert fails, so later tests in the collection reach the real
            // endpoint.
            service.Config.Config.ApiEndpoint = apiEndpoint;
        }
    }
}
