using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// Internal store for segment bytes addressed by object key.
/// </summary>
internal interface ITimeSegmentStore
{
    Result Put(string objectKey, ReadOnlyMemory<byte> body);

    /// <summary>
    /// The stored bytes for a key, or an error result for a missing key.
    /// </summary>
    Result<byte[]> Get(string objectKey);
}
