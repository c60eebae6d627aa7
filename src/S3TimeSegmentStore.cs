/*
 * Stores and fetches segment objects over HTTP against an S3-style endpoint, addressing each
 * object path-style as endpoint/bucket/key. Every request is signed before it is sent through
 * ObjectHttp. Put drops the response body and keeps only success or error.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

internal sealed class S3TimeSegmentStore : ITimeSegmentStore, IDisposable
{
    private readonly HttpClient _client;
    private readonly Uri _endpoint;
    private readonly string _bucket;
    private readonly string _region;
    private readonly string _accessKey;
    private readonly string _secret;
    private bool _disposed;

    public S3TimeSegmentStore(Uri endpoint, string bucket, string region, string accessKey, string secret,
        HttpMessageHandler? handler = null)
    {
        _endpoint = endpoint;
        _bucket = bucket;
        _region = region;
        _accessKey = accessKey;
        _secret = secret;
        // A caller-supplied handler is left for the caller to dispose; only the client this class
        // creates is disposed here.
        _client = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _client.Timeout = TimeSpan.FromMinutes(2);
    }

    public Result Put(string objectKey, ReadOnlyMemory<byte> body)
    {
        Result<byte[]> result = Send(HttpMethod.Put, objectKey, body.ToArray());
        return result.IsError(out IError? error) ? Result.Error(error!) : Result.Success();
    }

    public Result<byte[]> Get(string objectKey) => Send(HttpMethod.Get, objectKey, null);

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _client.Dispose();
        }
    }

    private Result<byte[]> Send(HttpMethod method, string objectKey, byte[]? payload)
    {
        // Trailing slashes are trimmed so the joined URL has a single separator before the bucket.
        string endpoint = _endpoint.AbsoluteUri.TrimEnd('/');
        using var request = new HttpRequestMessage(method, endpoint + "/" + _bucket + "/" + objectKey);
        // A GET still signs an empty payload, so its content hash is the SHA-256 of zero bytes.
        byte[] body = payload ?? [];
        if (payload != null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        }

        S3RequestSigner.Sign(request, _region, _accessKey, _secret, body, DateTimeOffset.UtcNow);
        return ObjectHttp.Send(_client, request);
    }
}
