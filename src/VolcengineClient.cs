/*
 * Sends POST requests to one configured host and either returns the whole response body or yields
 * server-sent event data lines. The scheme, host, region and service are fixed per instance. Each
 * call builds its URL from them and gets signing headers from VolcSignerV4 for the same path,
 * query, content type and bytes it sends. The streaming method can authenticate with a bearer API
 * key instead of signing.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using GarsaNex.Util.Volcengine.Internals;

namespace GarsaNex.Util.Volcengine;

public class VolcengineClient
{
    /// <summary>
    /// One HttpClient per instance, reused by every call on it.
    /// </summary>
    private readonly HttpClient Http = new();
    private string Host { get; }
    private string Scheme { get; }
    private string Region { get; }
    private string Service { get; }

    public VolcengineClient(string scheme, string host, string region, string service)
    {
        Scheme = scheme;
        Host = host;
        Region = region;
        Service = service;
    }

    /// <summary>
    /// The empty query gives a URL without '?' and an empty canonical query when signing.
    /// </summary>
    public Task<string> PostJsonAsync(string path, string json)
        => PostJsonAsync(path, "", json);

    public Task<string> PostJsonAsync(string path, string queryString, string json)
    {
        var bodyBytes = Encoding.UTF8.GetBytes(json);
        var contentType = "application/json; charset=utf-8";
        return PostAsync(path, queryString, contentType, bodyBytes);
    }

    public async Task<string> PostAsync(string path, string queryString, string contentType, byte[] bodyBytes)
    {
        var url = queryString is { Length: > 0 }
            ? $"{Scheme}://{Host}{path}?{queryString}"
            : Scheme + "://" + Host + path;
        var headers = VolcSignerV4.Sign(Region, Service, Host, HttpMethod.Post, path, queryString, contentType, bodyBytes);

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        // Content is set even for an empty body, so that the signed Content-Type is sent.
        request.Content = new ByteArrayContent(bodyBytes);
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);

        foreach (var h in headers)
        {
            // The signed Content-Type is a content header, so it is refused here. The value set on
            // the content above is what is actually sent.
            request.Headers.TryAddWithoutValidation(h.Key, h.Value);
        }

        try
        {
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The status code, reason phrase and response body are all put into the exception
            // message.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}\n{content}");
            }

            return content;
        }
        catch (HttpRequestException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new HttpRequestException("请求失败: " + ex.Message);
        }
    }

    public async IAsyncEnumerable<string> PostJsonStreamAsync(
        string path,
        string json,
        string apiKey = "",
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var bodyBytes = Encoding.UTF8.GetBytes(json);
        var contentType = "application/json; charset=utf-8";

        // No query string is appended, so the signer is also given "".
        var url = Scheme + "://" + Host + path;

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = new ByteArrayContent(bodyBytes);
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        request.Headers.Accept.ParseAdd("text/event-stream");

        // 可使用 API Key 或 SigV4 鉴权；若提供 API Key，则优先使用 Key。
        if (apiKey.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
        }
        else
        {
            var signHeaders = VolcSignerV4.Sign(Region, Service, Host, HttpMethod.Post, path, "", contentType, bodyBytes);
            foreach (var h in signHeaders)
            {
                request.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
        }

        // ResponseHeadersRead returns once headers arrive, so events can be read while the body is
        // still streaming.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}\n{content}");
        }

        var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The finally block also runs when the caller stops enumerating early, which releases the
        // stream.
        try
        {
            using var sr = new StreamReader(stream, Encoding.UTF8);
            while (true)
            {
                var line = await sr.ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null) break;
                // Blank separators and ':' comment lines are skipped, and the next check also
                // drops other fields such as "event:" or "id:".
                if (line.Length == 0 || line.StartsWith(':')) continue;
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

                // Example: "data: {\"x\":1}" yields "{\"x\":1}". Each data line is yielded
                // separately, even within one event.
                var data = line[5..].TrimStart();
                if (data.Length == 0) continue;
                // The "[DONE]" marker ends the enumeration without being yielded.
                if (data == "[DONE]")
                {
                    break;
                }
                yield return data;
            }
        }
        finally
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }
}
