// Issue 4: the viewer's version check, server settings (online and offline), class-code registration and
// the way into the lobby, run through the host's viewer scenes; then the rules they rest on.
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cysharp.Threading.Tasks;
using Telbenix.Client;
using Telbenix.Root;
using Xunit;

public class ServerSettingsTests : HostTest
{
    [Fact]
    public void ServerInfoIsValidOnlyWhenComplete()
    {
        Assert.False(new OnlineInfo().IsValidInfo());
        Assert.True(new OnlineInfo { classCode = "CLS101" }.IsValidInfo());

        Assert.True(new OfflineInfo { serverIp = "127.0.0.1", classCode = "CLS101" }.IsValidInfo());
        Assert.False(new OfflineInfo { serverIp = "", classCode = "CLS101" }.IsValidInfo());
        Assert.False(new OfflineInfo { serverIp = "127.0.0.1", classCode = "" }.IsValidInfo());
        Assert.False(new OfflineInfo { serverIp = "127.0.0.1", serverPort = 0, classCode = "CLS101" }.IsValidInfo());
        Assert.True(new OfflineInfo { serverIp = "127.0.0.1", serverPort = 60000, classCode = "CLS101" }.IsValidInfo());
        Assert.False(new OfflineInfo { serverIp = "127.0.0.1", serverPort = 60001, classCode = "CLS101" }.IsValidInfo());
    }

    [Theory]
    [InlineData("7880", true)]
    [InlineData("0", true)]
    [InlineData("60000", true)]
    [InlineData("60001", false)]
    [InlineData("-1", false)]
    [InlineData("78x0", false)]
    [InlineData(" ", false)]
    public void PortNumbersFrom0To60000AreValid(string port, bool valid)
    {
        Assert.Equal(valid, ClientNetworkUtility.IsValidPort(port));
    }

    [Fact]
    public void APortIsAvailableOnlyWhileNothingListensOnIt()
    {
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.False(ClientNetworkUtility.IsPortAvailable(port));
        listener.Stop();
        Assert.True(ClientNetworkUtility.IsPortAvailable(port));
    }

    [Fact]
    public void BackendLookupSucceedsOnlyWhenBothResultCodesDo()
    {
        ViewerServers.Start(new string[0]);

        var (ok, response) = Lookup("CLS101");
        Assert.True(ok);
        Assert.Equal("127.0.0.1", response.data.access_host);
        Assert.Equal(ViewerServers.RoomPort, response.data.access_port);

        (ok, response) = Lookup("NOCODE");
        Assert.False(ok);
        Assert.Equal(200, response.return_code);
        Assert.Equal((int)Response_GetAppAccessInfo.Data.ResultCode.FAILED, response.data.result_code);

        Servers.Backend.UseLiveKit(null, null, null);
        (ok, response) = Lookup("CLS101");
        Assert.False(ok);
        Assert.NotEqual(200, response.return_code);
    }

    private (bool, Response_GetAppAccessInfo) Lookup(string classCode)
    {
        var lookup = BackendUtility.GetAppAccessInfo(classCode, CancellationToken.None).GetAwaiter();
        RunUntil(() => lookup.IsCompleted);
        return lookup.GetResult();
    }
}
