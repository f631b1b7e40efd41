/*
 * Tests VolcengineClient against an in-process stub server on a free loopback port. They cover
 * signed JSON posts, raw posts with an irregular query string, and streamed event payloads, both
 * signed and with an API key. They also check that 401 rejections surface as HttpRequestException
 * carrying the status and the server's reason. Most tests share one client; a second stub holding
 * a different secret makes signatures fail.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using VolcengineStub;
using Xunit;

namespace GarsaNex.Util.Volcengine.Tests;

public class VolcengineClientTests
{
    private const string ApiKey = "test-api-key";

    // The stub holds the plain secret; the client reads it encrypted from appsettings.json.
    private static readonly VolcengineClient Client = StartStub("test-secret");

    private static VolcengineClient StartStub(string secretKey)
    {
        // Binding to port 0 lets the OS choose a free port, which is then released and given to
        // the stub.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        StubServer.Start(port, "AKLTtest", secretKey, ApiKey);
        return new VolcengineClient("http", $"127.0.0.1:{port}", "cn-north-1", "ark");
    }

    [Fact]
    public async Task PostJsonAsync_SignsWithTheDecryptedSecret()
    {
        var json = """{"text":"你好，火山"}""";

        Assert.Equal(json, await Client.PostJsonAsync("/chat", "Action=Chat&Version=2024-01-01", json));
    }

    [Fact]
    public async Task PostAsync_SignsTheCanonicalQuery()
    {
        var body = Encoding.UTF8.GetBytes("raw 字节");

        // The query has an empty pair, a repeated key out of order, a key with no value and a
        // space, so the stub's sorted, re-encoded canonical query must agree with what the client
        // signed.
        var reply = await Client.PostAsync("/raw", "Version=2024-01-01&&Action=Upload&Tag=b&Tag=a&Flag&Name=a b", "text/plain; charset=utf-8", body);

        Assert.Equal("raw 字节", reply);
        // A query-only call has no body, yet its signed Content-Type must still be sent.
        Assert.Equal("", await Client.PostAsync("/raw", "Action=List", "text/plain", []));
    }

    [Fact]
    public async Task PostJsonStreamAsync_YieldsTheDataPayloads_SignedOrWithApiKey()
    {
        // An empty key has to take the signed path, since a Bearer header with an empty key would
        // fail the stub's comparison against ApiKey.
        foreach (var apiKey in new[] { "", ApiKey })
        {
            var chunks = new List<string>();
            await foreach (var chunk in Client.PostJsonStreamAsync("/stream", "one 二 three", apiKey))
            {
                chunks.Add(chunk);
            }

            // The stub sends each word as an event with comment and event lines and then [DONE],
            // so only the data values may come through.
            Assert.Equal(["one", "二", "three"], chunks);
        }
    }

    [Fact]
    public async Task Rejections_ThrowWith401AndTheServersReply()
    {
        var otherSecret = StartStub("other-secret");
        var signed = await Assert.ThrowsAsync<HttpRequestException>(() => otherSecret.PostJsonAsync("/chat", "{}"));
        Assert.Contains("401", signed.Message);
        Assert.Contains("signature does not match", signed.Message);

        var keyed = await Assert.ThrowsAsync<HttpRequestException>(async () =>
        {
            await foreach (var _ in Client.PostJsonStreamAsync("/stream", "{}", "wrong-key")) { }
        });
        Assert.Contains("401", keyed.Message);
        Assert.Contains("API key does not match", keyed.Message);
    }
}
