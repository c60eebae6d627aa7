/*
 * Signs an S3 request with AWS Signature Version 4. It adds the date and payload-hash headers,
 * then builds a canonical request from the method, path, selected headers and payload hash. It
 * hashes that into a string to sign and sets Authorization to an HMAC of it, keyed from the
 * secret, day, region and service. Sign must run after all content and x-amz headers are in place,
 * because the header list is rebuilt from the request each time it is needed.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace SelroRo.Storage;

internal static class S3RequestSigner
{
    public static void Sign(HttpRequestMessage request, string region, string accessKey, string secret,
        byte[] payload, DateTimeOffset now)
    {
        // The timestamp is taken in UTC with invariant culture; its first eight characters are the
        // yyyyMMdd day used in the credential scope and in key derivation.
        string amzDate = now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        string date = amzDate[..8];
        string payloadHash = ToHex(SHA256.HashData(payload));
        // These headers are added before canonicalization so that they land in the signed header
        // set.
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);

        string canonical = Canonical(request, payloadHash);
        string scope = date + "/" + region + "/s3/aws4_request";
        string stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" +
            ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        string signature = ToHex(Hmac(SigningKey(secret, date, region), stringToSign));
        // Recomputes the header names from the request. This runs before Authorization is set, and
        // Authorization is not an x-amz header, so the list matches the one that was signed.
        string headers = SignedHeaderNames(request);
        request.Headers.Authorization = new AuthenticationHeaderValue("AWS4-HMAC-SHA256",
            "Credential=" + accessKey + "/" + scope + ", SignedHeaders=" + headers + ", Signature=" + signature);
    }

    private static string Canonical(HttpRequestMessage request, string payloadHash)
    {
        string headers = CanonicalHeaders(request, out string signedHeaders);
        // The empty line between the path and the headers stands for the empty canonical query
        // string.
        return request.Method.Method + "\n" + CanonicalPath(request.RequestUri!) + "\n\n" +
            headers + "\n" + signedHeaders + "\n" + payloadHash;
    }

    private static string CanonicalHeaders(HttpRequestMessage request, out string names)
    {
        List<(string Name, string Value)> rows = HeaderRows(request);
        var canonical = new StringBuilder();
        var headerNames = new StringBuilder();
        for (int i = 0; i < rows.Count; i++)
        {
            canonical.Append(rows[i].Name).Append(':').Append(rows[i].Value).Append('\n');
            if (i > 0)
            {
                headerNames.Append(';');
            }

            headerNames.Append(rows[i].Name);
        }
        names = headerNames.ToString();
        return canonical.ToString();
    }

    private static string SignedHeaderNames(HttpRequestMessage request)
    {
        CanonicalHeaders(request, out string names);
        return names;
    }

    private static List<(string Name, string Value)> HeaderRows(HttpRequestMessage request)
    {
        List<(string Name, string Value)> rows =
        [
            ("host", request.RequestUri!.Authority)
        ];
        MediaTypeHeaderValue? contentType = request.Content?.Headers.ContentType;
        if (contentType != null)
        {
            rows.Add(("content-type", contentType.ToString()));
        }

        foreach (KeyValuePair<string, IEnumerable<string>> header in request.Headers)
        {
            if (header.Key.StartsWith("x-amz-", StringComparison.OrdinalIgnoreCase))
            {
                rows.Add((header.Key.ToLowerInvariant(), string.Join(',', header.Value).Trim()));
            }
        }
        // Canonical headers must be ordered by lowercase name; ordinal comparison gives plain byte
        // order.
        rows.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return rows;
    }

    private static string CanonicalPath(Uri uri)
    {
        string[] parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var path = new StringBuilder("/");
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0)
            {
                path.Append('/');
            }

            // Each segment is unescaped and then escaped so that input already percent-encoded is
            // not encoded twice, e.g. a%20b becomes a b and then a%20b again.
            path.Append(Uri.EscapeDataString(Uri.UnescapeDataString(parts[i])));
        }
        return path.ToString();
    }

    private static byte[] SigningKey(string secret, string day, string region) =>
        Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("AWS4" + secret), day), region), "s3"), "aws4_request");

    private static byte[] Hmac(byte[] key, string value)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    private static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
