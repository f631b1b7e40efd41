/*
 * Produces the authentication headers for one HMAC-SHA256 signed request. It hashes the body,
 * builds a canonical request from the method, the path, the sorted query and four fixed headers,
 * then signs a string made of the timestamp, the scope and the canonical-request hash. The signing
 * key is derived by chaining HMACs over the date, region, service and a constant. Credentials come
 * from ConfigEnvironment.Instance. The returned header values must be sent as given, because the
 * signature covers them.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GarsaNex.Util.Volcengine.Internals;

/// <summary>
/// 火山引擎 API 签名 V4。
/// </summary>
internal static class VolcSignerV4
{
    private static readonly Encoding Utf8 = Encoding.UTF8;

    internal static IDictionary<string, string> Sign(
        string region,
        string service,
        string host,
        HttpMethod method,
        string path,
        string queryString,
        string contentType,
        byte[] body)
    {
        var accessKey = ConfigEnvironment.Instance.AccessKeyId;
        var secretKey = ConfigEnvironment.Instance.AccessKeySecret;

        // One timestamp feeds both X-Date and the scope date, so the two always agree, even around
        // midnight.
        var now = DateTime.UtcNow;
        var xDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var shortDate = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        var hashedPayload = Sha256Hex(body);

        // Canonical headers（按 key 排序）
        var canonicalHeadersStr =
            $"content-type:{contentType}\n" +
            $"host:{host}\n" +
            $"x-content-sha256:{hashedPayload}\n" +
            $"x-date:{xDate}\n";
        // Must name the same headers, in the same order, as canonicalHeadersStr. Changing one
        // without the other makes the signature wrong.
        const string signedHeadersList = "content-type;host;x-content-sha256;x-date";

        // The headers block already ends in a newline, so a blank line separates it from the
        // signed-header list.
        var canonicalRequest = $"{method.Method}\n{path}\n{GetCanonicalQuery(queryString)}\n{canonicalHeadersStr}\n{signedHeadersList}\n{hashedPayload}";
        var hashCanonical = Sha256Hex(Utf8.GetBytes(canonicalRequest));

        var credentialScope = $"{shortDate}/{region}/{service}/request";
        var stringToSign = "HMAC-SHA256\n" + xDate + "\n" + credentialScope + "\n" + hashCanonical;

        // Each HMAC output becomes the key of the next step, so the final key depends on the
        // secret, day, region and service.
        var kDate = HmacSha256(Utf8.GetBytes(secretKey), shortDate);
        var kRegion = HmacSha256(kDate, region);
        var kService = HmacSha256(kRegion, service);
        var kSigning = HmacSha256(kService, "request");
        var signature = ToHex(HmacSha256(kSigning, stringToSign));

        var authorization = $"HMAC-SHA256 Credential={accessKey}/{credentialScope}, SignedHeaders={signedHeadersList}, Signature={signature}";

        return new Dictionary<string, string>
        {
            ["Authorization"] = authorization,
            ["X-Date"] = xDate,
            ["X-Content-Sha256"] = hashedPayload,
            ["Host"] = host,
            ["Content-Type"] = contentType
        };
    }

    /// <summary>
    /// Example: "b=2&amp;a=1&amp;c" splits into pairs, "c" gets an empty value, and an ordinal sort
    /// by key then value yields "a=1&amp;b=2&amp;c=". A null or empty query yields "".
    /// </summary>
    private static string GetCanonicalQuery(string queryString)
    {
        return string.Join(
            "&",
            (queryString ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .Select(pair => new
                {
                    Key = Encode(pair[0]),
                    Value = Encode(pair.Length > 1 ? pair[1] : "")
                })
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .ThenBy(pair => pair.Value, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value));
    }

    private static string Encode(string value)
    {
        // Unescaping first makes raw and pre-encoded input canonicalize alike: "a b" and "a%20b"
        // both become "a%20b".
        return Uri.EscapeDataString(Uri.UnescapeDataString(value));
    }

    private static string Sha256Hex(byte[] bytes) => ToHex(SHA256.HashData(bytes));

    private static byte[] HmacSha256(byte[] key, string message) =>
        HMACSHA256.HashData(key, Utf8.GetBytes(message));

    /// <summary>
    /// Lowercase hex is used for both the payload hash and the signature.
    /// </summary>
    private static string ToHex(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
