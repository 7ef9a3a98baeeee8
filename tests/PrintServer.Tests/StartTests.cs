/*
 * Checks that a started host answers on the WebSocket endpoint, the IPP path and the LPD port, and
 * that start-up created the common folder and a config.json holding a PEM public key.
 */
using System.Net;
using System.Net.Sockets;

namespace PrintServer.Tests;

[Collection("service")]
public class StartTests(ServiceFixture service)
{
    [Fact]
    public async Task ServiceAnswersOnSocketIppAndLpdAndKeepsTheCloudConfig()
    {
        await using var client = await SocketClient.Connect();
        Assert.True(client.IsOpen);

        var get = await ServiceFixture.Http.GetAsync(ServiceFixture.Service + "/ipp/print");
        // A GET on the IPP path is answered with 405, so the route exists but does not accept GET.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, get.StatusCode);

        using var lpd = new TcpClient();
        await lpd.ConnectAsync(IPAddress.Loopback, 515);
        Assert.True(lpd.Connected);

        Assert.True(Directory.Exists(Path.Combine(service.DataPath, "common")));
        Assert.Contains("BEGIN PUBLIC KEY", File.ReadAllText(Path.Combine(service.DataPath, "config.json")));
    }
}
