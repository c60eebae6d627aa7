/*
 * Stores and fetches whole segment objects in one bucket through the storage JSON API, using a
 * single HttpClient for all requests. Put uploads bytes as a simple media upload and Get downloads
 * the raw object content. Both escape the object key and bucket name, build the URL from the
 * endpoint, attach an optional bearer token and hand the request to ObjectHttp.Send for the
 * network call and error mapping.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using Robotico.Result.Errors;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// Google Cloud Storage over the JSON API.
/// </summary>
internal sealed class GcsTimeSegmentStore : ITimeSegmentStore, IDisposable
{
    private readonly HttpClient _client;
    private readonly Uri _endpoint;
    private readonly string _bucket;
    private readonly string? _bearer;
    private bool _disposed;

    public GcsTimeSegmentStore(
        Uri endpoint,
        string bucket,
        string? bearer,
        HttpMessageHandler? handler = null)
    {
        _endpoint = endpoint;
        _bucket = bucket;
        // A blank or whitespace token becomes null, so no Authorization header is sent.
        _bearer = string.IsNullOrWhiteSpace(bearer) ? null : bearer;
        // When a handler is supplied, the client does not dispose it, and the caller keeps
        // ownership.
        _client = handler is null ? new HttpClient() : new HttpClient(handler, false);
        _client.Timeout = TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// The whole key, including any slashes, is percent-escaped into the name query parameter. Any
    /// response body is discarded, and only success or error is returned.
    /// </summary>
    public Result Put(string objectKey, ReadOnlyMemory<byte> body)
    {
        var name = Uri.EscapeDataString(objectKey);
        var bucket = Uri.EscapeDataString(_bucket);
        var baseUrl = _endpoint.AbsoluteUri.TrimEnd('/');
        var url =
            $"{baseUrl}/upload/storage/v1/b/{bucket}/o?uploadType=media&name={name}";
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        var content = new ByteArrayContent(body.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Content = content;
        ApplyBearer(request);
        Result<byte[]> sent = ObjectHttp.Send(_client, request);
        if (!sent.IsError(out IError? error))
        {
            return Result.Success();
        }

        return Result.Error(error);
    }

    public Result<byte[]> Get(string objectKey)
    {
        var name = Uri.EscapeDataString(objectKey);
        var bucket = Uri.EscapeDataString(_bucket);
        var baseUrl = _endpoint.AbsoluteUri.TrimEnd('/');
        // The key is escaped into the path, so a slash inside it is sent as %2F. The alt=media
        // parameter asks for the object bytes rather than its metadata.
        var url = $"{baseUrl}/download/storage/v1/b/{bucket}/o/{name}?alt=media";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        ApplyBearer(request);
        return ObjectHttp.Send(_client, request);
    }

    /// <summary>
    /// Repeated calls are ignored after the first one disposes the client.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _client.Dispose();
    }

    private void ApplyBearer(HttpRequestMessage request)
    {
        if (_bearer is null)
        {
            return;
        }

        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", _bearer);
    }
}
