/*
 * Sends one prepared request synchronously and returns the whole response body on a success
 * status. A failure status, or a transport, I/O or timeout exception, becomes an Io error; any
 * other exception propagates.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

internal static class ObjectHttp
{
    public static Result<byte[]> Send(HttpClient client, HttpRequestMessage request)
    {
        // ResponseHeadersRead lets Send return once the headers arrive; the body is then copied
        // fully into memory, even when the status is an error.
        try
        {
            using HttpResponseMessage response = client.Send(request, HttpCompletionOption.ResponseHeadersRead);
            using Stream input = response.Content.ReadAsStream();
            using var body = new MemoryStream();
            input.CopyTo(body);
            return response.IsSuccessStatusCode
                ? Result.Success(body.ToArray())
                : Result.Error<byte[]>(TimeErrors.Io($"Object store returned {(int)response.StatusCode}."));
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
        {
            return Result.Error<byte[]>(TimeErrors.Io("Object store request failed."));
        }
    }
}
