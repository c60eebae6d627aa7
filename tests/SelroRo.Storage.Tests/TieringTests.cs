/*
 * Checks that sealed segments move to an object store and can still be read back. The object-store
 * servers are a class fixture, shared by all tests in this class. Each test writes 1970-dated rows
 * with a tiny active-partition budget, checkpoints, and then checks the catalog format version and
 * whether segment files remain locally. It then reopens the database to query, look up, search and
 * delete. S3 and GCS uploads give version 5 with no local segments; a refused GCS upload gives
 * version 4 and leaves the segments local, yet the same reads still pass.
 */
using static SelroRo.Storage.Tests.TestFiles;

namespace SelroRo.Storage.Tests;

public sealed class TieringTests : IClassFixture<ObjectStoreServers>, IDisposable
{
    private readonly ObjectStoreServers _servers;
    private readonly TestFiles _dir = new();

    public TieringTests(ObjectStoreServers servers) => _servers = servers;

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The primary file lives in this test's own temporary folder; its segments sit under
    /// TimeSegmentPaths.Directory(Primary).
    /// </summary>
    private string Primary => _dir.File("store.mtim");

    private static readonly SeriesKey Cpu = new("cpu", new Dictionary<string, string> { ["host"] = "a" });

    /// <summary>
    /// Writes samples and events from 1970, far older than the hot window, so that each sealed
    /// segment is due for the object store; returns the catalog version after the checkpoint.
    /// </summary>
    private ushort WriteOldRows(TimeDatabaseOptions options)
    {
        // This database is disposed before AssertReadsAndDelete reopens the file, so those reads
        // go through a fresh open.
        using var db = Ok(TimeDatabase.Open(Primary, options));
        var id = Ok(db.RegisterSeries(Cpu));
        for (var ts = 1; ts <= 20; ts++) Ok(db.Append(id, ts, ts));
        var table = Ok(db.RegisterEventTable(Schema()));
        // The events fall at times 10 to 80; even i gets host "even", and only i = 3 says "disk
        // full".
        for (var i = 1; i <= 8; i++) Ok(db.AppendEvent(table, i * 10, Cells(i % 2 == 0 ? "even" : "odd", i == 3 ? "disk full" : "ok", "/var/" + i, i)));
        Ok(db.Checkpoint());
        // The version is read from the primary file bytes written by the checkpoint.
        return Ok(TimePrimaryCodec.Decode(File.ReadAllBytes(Primary))).FormatVersion;
    }

    /// <summary>
    /// Counts only the segment files in the local segment folder.
    /// </summary>
    private string[] LocalSegments() => Directory.GetFiles(TimeSegmentPaths.Directory(Primary), "*.mt*");

    private void AssertReadsAndDelete(TimeDatabaseOptions options)
    {
        using var db = Ok(TimeDatabase.Open(Primary, options));
        var id = Ok(db.FindSeries(Cpu))!.Value;
        Assert.Equal(Enumerable.Range(1, 20).Select(ts => (long)ts), Ok(db.QueryRange(id, 0, 100, 100)).Select(p => p.TimestampUnixNanos));
        Assert.Equal(new SamplePoint(20, 20), Ok(db.Last(id)));
        Assert.True(db.TryGetEventTableId("logs", out var table));
        Assert.Equal(8, Ok(db.QueryEvents(table, 0, 1000, 100)).Count);
        // Newest first: the even events 8 and 6.
        Assert.Equal([8UL, 6], Ok(db.LookupInverted(table, 0, "even", 2)).Select(e => e.EventId));
        Assert.Equal([3UL], Ok(db.SearchFullText(table, 1, "full", 10)).Select(h => h.EventId));

        // Times 3 to 8 remove 3, 4, 5, 6 and 7, so the end is exclusive, leaving 15 of 20 samples.
        Assert.Equal(5, Ok(db.DeleteRange(id, 3, 8)));
        Assert.Equal(15, Ok(db.QueryRange(id, 0, 100, 100)).Count);
    }

    [Fact]
    public void Old_segments_move_to_s3_and_are_read_back()
    {
        var options = new TimeDatabaseOptions
        {
            ActivePartitionBudgetBytes = 320, S3Endpoint = _servers.S3Endpoint, S3Bucket = ObjectStoreServers.Bucket,
            S3AccessKey = "S3RVER", S3Secret = "S3RVER",
        };

        Assert.Equal(5, WriteOldRows(options));
        Assert.Empty(LocalSegments());
        // The uploaded objects show up as files under the bucket folder in the S3 server's data
        // folder.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_servers.S3Directory, ObjectStoreServers.Bucket), "*", SearchOption.AllDirectories));
        AssertReadsAndDelete(options);
    }

    [Fact]
    public void Old_segments_move_to_gcs_and_are_read_back()
    {
        var options = new TimeDatabaseOptions
        {
            ActivePartitionBudgetBytes = 320, GcsEndpoint = _servers.GcsEndpoint, GcsBucket = ObjectStoreServers.Bucket,
            GcsBearerToken = ObjectStoreServers.GcsToken,
        };
        Assert.Equal(5, WriteOldRows(options));
        Assert.Empty(LocalSegments());
        AssertReadsAndDelete(options);
    }

    [Fact]
    public void A_refused_upload_leaves_segments_local_and_readable()
    {
        var options = new TimeDatabaseOptions
        {
            ActivePartitionBudgetBytes = 320, GcsEndpoint = _servers.GcsEndpoint, GcsBucket = ObjectStoreServers.Bucket,
            GcsBearerToken = "wrong",
        };
        Assert.Equal(4, WriteOldRows(options));
        Assert.NotEmpty(LocalSegments());
        AssertReadsAndDelete(options);
    }
}
