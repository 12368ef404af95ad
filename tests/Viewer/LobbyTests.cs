// Issue 5: the viewer's lobby in its LiveKit room - joining as a viewer, the roster, the multi, single and
// full views, sound and the top menu - run through the host's viewer scenes with stand-in participants
// (`peer ...`); then the rules they rest on.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Telbenix.Client;
using Telbenix.Root;
using Xunit;

public class LobbyTests : HostTest
{
    [Fact]
    public void GridColumnsAreTheSquareRootOfTheTileCount()
    {
        var expected = new Dictionary<SplitScreenType, int>
        {
            [SplitScreenType._1] = 1, [SplitScreenType._4] = 2, [SplitScreenType._9] = 3, [SplitScreenType._16] = 4,
            [SplitScreenType._20] = 4, [SplitScreenType._25] = 5, [SplitScreenType._30] = 4, [SplitScreenType._36] = 6,
            [SplitScreenType._64] = 8, [SplitScreenType._100] = 10,
        };
        foreach (SplitScreenType type in Enum.GetValues(typeof(SplitScreenType)))
            Assert.Equal(expected[type], SplitScreen.ConvertSplitScreenTypeToConstraintCount(type));
    }

    [Fact]
    public void TheJoinTokenCarriesTheViewersClaimsSignedWithTheSecret()
    {
        var token = new LiveKitTokenGenerator("key-1", "secret-1").GenerateToken("CLS101", "device_1", "Viewer_127.0.0.1",
            new Dictionary<string, string> { ["deviceModel"] = "windows", ["role"] = "viewer" },
            canPublish: false, canSubscribe: true, canPublishData: false, TimeSpan.FromHours(24));

        var parts = token.Split('.');
        Assert.Equal(3, parts.Length);
        Assert.Equal("HS256", (string)JObject.Parse(Decode(parts[0]))["alg"]);
        var claims = JObject.Parse(Decode(parts[1]));
        Assert.Equal("key-1", (string)claims["iss"]);
        Assert.Equal("device_1", (string)claims["sub"]);
        Assert.Equal("Viewer_127.0.0.1", (string)claims["name"]);
        Assert.Equal("viewer", (string)claims["attributes"]["role"]);
        Assert.Equal((long)claims["iat"], (long)claims["nbf"]);
        Assert.Equal(24 * 3600, (long)claims["exp"] - (long)claims["iat"]);
        var video = claims["video"];
        Assert.Equal("CLS101", (string)video["room"]);
        Assert.True((bool)video["roomJoin"]);
        Assert.False((bool)video["canPublish"]);
        Assert.True((bool)video["canSubscribe"]);
        Assert.False((bool)video["canPublishData"]);

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret-1"));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(signature, parts[2]);
    }

    private static string Decode(string part)
    {
        var s = part.Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)));
    }
}
