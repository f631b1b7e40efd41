// A stand-in for Volcengine's API server, used by the example and the tests. It checks each POST's
// API key or HMAC-SHA256 signature as received, then echoes the body, or streams its words as
// server-sent events when the client accepts text/event-stream.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace VolcengineStub;

public static class StubServer
{
    public static void Main(string[] args)
    {
        using var listener = Start(int.Parse(args[0]), args[1], args[2], args[3]);
        Console.WriteLine($"Serving http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Serves http://127.0.0.1:{port}/ in the background until the listener is closed.
    /// </summary>
    public static HttpListener Start(int port, string accessKeyId, string secretKey, string apiKey)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => ServeAsync(context, accessKeyId, secretKey, apiKey));
            }
        });
        return listener;
    }

    private static async Task ServeAsync(HttpListenerContext context, string accessKeyId, string secretKey, string apiKey)
    {
        using var buffer = new MemoryStream();
        await context.Request.InputStream.CopyToAsync(buffer);
        var body = buffer.ToArray();
        var response = context.Response;
        var failure = Check(context.Request, body, accessKeyId, secretKey, apiKey);
        if (failure != null)
        {
            response.StatusCode = 401;
            response.ContentType = "text/plain; charset=utf-8";
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(failure));
        }
        else if ((context.Request.Headers["Accept"] ?? "").Contains("text/event-stream"))
        {
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            // Sends back the body's whitespace-separated words as events, where Volcengine's
            // service would stream generated output.
            var words = Encoding.UTF8.GetString(body).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in words)
            {
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($": comment\nevent: message\ndata: {word}\n\n"));
                await response.OutputStream.FlushAsync();
            }
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("data: [DONE]\n\n"));
        }
        else
        {
            // Echoes the request body with the request's content type, where Volcengine's API
            // would carry out the query's Action and reply with its own result.
            response.ContentType = context.Request.ContentType;
            await response.OutputStream.WriteAsync(body);
        }
        response.Close();
    }

    /// <summary>
    /// Returns why the request fails its API key or signature check, or null when it passes.
    /// </summary>
    private static string? Check(HttpListenerRequest request, byte[] body, string accessKeyId, string secretKey, string apiKey)
    {
        var authorization = request.Headers["Authorization"] ?? "";
        if (authorization.StartsWith("Bearer "))
        {
            return authorization["Bearer ".Length..] == apiKey ? null : "API key does not match";
        }
        if (!authorization.StartsWith("HMAC-SHA256 "))
        {
            return "no Bearer or HMAC-SHA256 authorization";
        }

        var fields = authorization["HMAC-SHA256 ".Length..].Split(", ")
            .Select(field => field.Split('=', 2))
            .ToDictionary(field => field[0], field => field.Length > 1 ? field[1] : "");
        // Credential is <id>/<date>/<region>/<service>/request; the scope is all after the id.
        var credential = fields.GetValueOrDefault("Credential", "").Split('/');
        if (credential.Length != 5 || credential[0] != accessKeyId || credential[4] != "request")
        {
            return "unknown access key id or malformed credential scope";
        }
        var hashedPayload = Hex(SHA256.HashData(body));
        if (request.Headers["X-Content-Sha256"] != hashedPayload)
        {
            return "X-Content-Sha256 does not match the body";
        }

        var signedHeaders = fields.GetValueOrDefault("SignedHeaders", "");
        var canonicalHeaders = new StringBuilder();
        foreach (var name in signedHeaders.Split(';'))
        {
            canonicalHeaders.Append(name).Append(':').Append(request.Headers[name]).Append('\n');
        }
        var target = request.RawUrl!.Split('?', 2);
        var canonicalRequest = $"{request.HttpMethod}\n{target[0]}\n{CanonicalQuery(target.Length > 1 ? target[1] : "")}\n{canonicalHeaders}\n{signedHeaders}\n{hashedPayload}";
        var scope = string.Join('/', credential[1..]);
        var stringToSign = $"HMAC-SHA256\n{request.Headers["X-Date"]}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";

        var key = Encoding.UTF8.GetBytes(secretKey);
        foreach (var part in credential[1..])
        {
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        }
        var expected = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));
        return fields.GetValueOrDefault("Signature") == expected ? null : "signature does not match";
    }

    /// <summary>
    /// Pairs split on '&amp;', empty ones dropped, key and value decoded and encoded again, sorted by
    /// key, then value.
    /// </summary>
    private static string CanonicalQuery(string rawQuery)
    {
        var pairs = new List<(string Key, string Value)>();
        foreach (var pair in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var keyValue = pair.Split('=', 2);
            pairs.Add((Encode(keyValue[0]), Encode(keyValue.Length > 1 ? keyValue[1] : "")));
        }
        pairs.Sort((a, b) => a.Key != b.Key ? string.CompareOrdinal(a.Key, b.Key) : string.CompareOrdinal(a.Value, b.Value));
        return string.Join('&', pairs.Select(pair => pair.Key + "=" + pair.Value));
    }

    private static string Encode(string value) => Uri.EscapeDataString(Uri.UnescapeDataString(value));

    private static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
