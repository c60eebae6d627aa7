/*
 * Writes event and metric segments to disk and checks every reader path against known data. The
 * same read assertions run on the granule file set and on the legacy single-block image, so both
 * formats must give identical answers. Other tests delete one granule to show that statistics let
 * readers skip it, and flip bytes or cut a body to show that damage comes back as an MTM_FORMAT
 * error.
 */
using LorrovexWire.IO;
using static SelroRo.Storage.Tests.TestFiles;

namespace SelroRo.Storage.Tests;

public sealed class SegmentTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and it is removed in Dispose.
    /// </summary>
    private readonly TestFiles _dir = new();
    private readonly LocalDiskFileAccessPort _files = new();
    private readonly SegmentByteTracker _bodies = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// 9000 rows at times 1000 + i; host cycles a/b/c; row 5 has a null path; row 8999 alone says "disk full".
    /// </summary>
    private static List<WideEventRecord> Events() => Enumerable.Range(0, 9000).Select(i => new WideEventRecord(
        (ulong)(i + 1), 1000 + i, TestFiles.Cells("h" + "abc"[i % 3], i == 8999 ? "Disk-Full: sda1" : "ok row " + i,
            i == 5 ? null : "/var/" + (i % 10 == 0 ? "zz" : "log") + "/" + i, i))).ToList();

    /// <summary>
    /// Field numbers follow TestFiles.Schema: 0 host, 1 message, 2 path, 3 code.
    /// </summary>
    private void AssertEventReads(string path, byte[] header, EventTableSchema schema)
    {
        // Times 9190 to 9195 return five rows, so the end is exclusive; range[2] is i = 8192, and
        // 8192 % 3 = 2 gives "hc".
        var range = Ok(EventSegmentReader.QueryRange(_files, path, header, schema, 9190, 9195, _bodies));
        Assert.Equal([9190L, 9191, 9192, 9193, 9194], range.Select(e => e.TimestampUnixNanos));
        Assert.Equal("hc", range[2].Cells[0].GetUtf8String());

        // Lookup returns the newest rows first: hb rows have i % 3 == 1, so i = 8998 and 8995 give
        // event ids 8999 and 8996.
        var newest = Ok(EventSegmentReader.Lookup(_files, path, header, schema, 0, "hb", 2, _bodies));
        Assert.Equal([8999UL, 8996], newest.Select(e => e.EventId));
        Assert.All(newest, e => Assert.Equal("hb", e.Cells[0].GetUtf8String()));
        // LookupRange returns the oldest rows first: ha rows in times 8100 to 9300 start at i =
        // 7101, which is 7101 % 3 == 0, giving times 8101, 8104 and 8107.
        var oldest = Ok(EventSegmentReader.LookupRange(_files, path, header, schema, 0, "ha", 8100, 9300, 3, _bodies));
        Assert.Equal([8101L, 8104, 8107], oldest.Select(e => e.TimestampUnixNanos));

        // Full-text matching ignores case and splits on punctuation, so "full DISK" finds only row
        // i = 8999 (event id 9000); its asserted score is 2.0.
        var disk = Ok(EventSegmentReader.Search(_files, path, header, schema, 1, "full DISK", 10, _bodies));
        Assert.Equal(9000UL, Assert.Single(disk).EventId);
        Assert.Equal(2.0, disk[0].Score);
        var grams = Ok(EventSegmentReader.Search(_files, path, header, schema, 2, "/zz/89", 100, _bodies));
        // The n-gram search on path matches "/var/zz/" paths whose number starts with 89 when i %
        // 10 == 0: i = 890 and 8900 through 8990, eleven in all.
        Assert.Equal(new ulong[] { 890, 8900, 8910, 8920, 8930, 8940, 8950, 8960, 8970, 8980, 8990 }, grams.Select(h => h.EventId - 1).Order());
        // "zz" appears in the 900 paths with i % 10 == 0; a limit of 5 caps the next result at
        // five hits.
        var shortQuery = Ok(EventSegmentReader.Search(_files, path, header, schema, 2, "zz", 10000, _bodies));
        Assert.Equal(900, shortQuery.Count);
        Assert.Equal(5, Ok(EventSegmentReader.Search(_files, path, header, schema, 2, "zz", 5, _bodies)).Count);

        var all = Ok(EventSegmentReader.LoadAll(_files, path, header, schema, _bodies));
        Assert.Equal(9000, all.Length);
        // Row 5's path was written as null and must read back as a null cell.
        Assert.True(all[5].Cells[2].IsNull);
        Assert.Equal(4242, all[4242].Cells[3].GetInt64());
    }

    [Fact]
    public void Event_segment_in_granules_answers_every_read()
    {
        var schema = TestFiles.Schema();
        var image = EventSegmentWriter.Create(schema, Events());
        // 9000 rows are split into two granules.
        Assert.Equal(2, image.Granules.Length);
        var path = _dir.File("events.mtseg");
        // Writes the header at path plus separate granule files; the header bytes are then read
        // back and passed to every reader call.
        SegmentFileSet.Write(_files, path, image);

        AssertEventReads(path, _files.ReadAllBytes(path), schema);
    }

    [Fact]
    public void Legacy_single_block_event_segment_answers_the_same_reads()
    {
        var schema = TestFiles.Schema();
        var header = EventSegmentCodec.Encode(schema, Events());
        // The legacy image is not version 5. Its file name is never written to disk, so every read
        // must be answered from the header bytes alone.
        Assert.False(GranuleSkipCodec.IsVersion5(header));

        AssertEventReads(_dir.File("none.mtseg"), header, schema);
    }

    [Fact]
    public void Token_search_is_not_pruned_by_a_granule_whose_rows_share_one_text()
    {
        var schema = TestFiles.Schema();
        var path = _dir.File("one.mtseg");
        SegmentFileSet.Write(_files, path, EventSegmentWriter.Create(schema, [new WideEventRecord(1, 5, TestFiles.Cells("a", "Disk FULL", "/x/y", 1))]));
        var header = _files.ReadAllBytes(path);

        // Full-text matching ignores case, so "full" finds "Disk FULL".
        Assert.Single(Ok(EventSegmentReader.Search(_files, path, header, schema, 1, "full", 10, _bodies)));
        Assert.Single(Ok(EventSegmentReader.Search(_files, path, header, schema, 2, "x/", 10, _bodies)));
        // N-gram matching is case-sensitive, so "X/" does not match "/x/y".
        Assert.Empty(Ok(EventSegmentReader.Search(_files, path, header, schema, 2, "X/", 10, _bodies)));
    }

    [Fact]
    public void Metric_granules_ruled_out_by_statistics_are_not_read()
    {
        // Series 1 fills granule 0 and series 2 and 3 granule 1 (rows sort by series, then time).
        var rows = Enumerable.Range(0, 8192).Select(i => new MetricSegmentCodec.Row(1, i, i))
            .Concat(Enumerable.Range(0, 500).Select(i => new MetricSegmentCodec.Row(2, i * 10, -i)))
            .Concat([new MetricSegmentCodec.Row(3, 7, 0.5)]).Reverse().ToList();
        var path = _dir.File("metrics.mtseg");
        // The rows were reversed before writing, so the writer itself must sort them into
        // series-then-time order.
        SegmentFileSet.Write(_files, path, MetricSegmentWriter.Create(rows));
        var header = _files.ReadAllBytes(path);

        // 8192 + 500 + 1 rows come back.
        Assert.Equal(8693, Ok(MetricSegmentReader.LoadAll(_files, path, header, _bodies)).Length);
        // After granule 0 is deleted, any read of it throws FileNotFoundException; the queries
        // below can succeed only if they skip that granule.
        _files.DeleteFileIfExists(TimeSegmentPaths.GranulePath(path, 0));

        // Series 2 has times i*10 and values -i; times 100 to 130 give 100, 110 and 120, so the
        // end is exclusive.
        var series2 = Ok(MetricSegmentReader.QuerySeries(_files, path, header, 2, 100, 130, 10, _bodies));
        Assert.Equal([new SamplePoint(100, -10), new SamplePoint(110, -11), new SamplePoint(120, -12)], series2);
        Assert.Equal([new SamplePoint(7, 0.5)], Ok(MetricSegmentReader.QueryValues(_files, path, header, 3, 0, 1, 10, _bodies)));
        // Value bounds -2 and 0 give two of the three values -2, -1 and 0.
        Assert.Equal(2, Ok(MetricSegmentReader.QueryValues(_files, path, header, 2, -2, 0, 10, _bodies)).Count);
        // Series 1 lives only in the deleted granule, so its query must read it.
        Assert.Throws<FileNotFoundException>(() => MetricSegmentReader.QuerySeries(_files, path, header, 1, 0, 10, 10, _bodies));
    }

    [Fact]
    public void Damaged_granules_and_postings_are_error_results()
    {
        var schema = TestFiles.Schema();
        var path = _dir.File("events.mtseg");
        SegmentFileSet.Write(_files, path, EventSegmentWriter.Create(schema, Events()));
        var header = _files.ReadAllBytes(path);
        var granule = TimeSegmentPaths.GranulePath(path, 1);
        var bytes = _files.ReadAllBytes(granule);
        // Flipping one bit inside granule 1, which holds rows i = 8192 and later, must make a
        // query over those times (9500 to 9600) fail as MTM_FORMAT instead of throwing.
        bytes[100] ^= 0x40;
        _files.WriteAllBytesAtomic(granule, bytes);
        Assert.Equal("MTM_FORMAT", Code(EventSegmentReader.QueryRange(_files, path, header, schema, 9500, 9600, _bodies)));

        var metricPath = _dir.File("metrics.mtseg");
        SegmentFileSet.Write(_files, metricPath, MetricSegmentWriter.Create([new MetricSegmentCodec.Row(1, 5, 1)]));
        var metricGranule = TimeSegmentPaths.GranulePath(metricPath, 0);
        var metricBytes = _files.ReadAllBytes(metricGranule);
        // The same check for a metric granule: one bit flipped at byte 20.
        metricBytes[20] ^= 1;
        _files.WriteAllBytesAtomic(metricGranule, metricBytes);
        Assert.Equal("MTM_FORMAT", Code(MetricSegmentReader.QuerySeries(_files, metricPath, _files.ReadAllBytes(metricPath), 1, 0, 10, 10, _bodies)));

        // A body cut inside its postings block, re-sealed with a valid CRC.
        var legacy = EventSegmentCodec.Encode(schema, Events().Take(50).ToList());
        // Drops the last 60 bytes, then appends a fresh CRC32 of what is left. The checksum now
        // passes, so only parsing the postings can catch the cut.
        var cut = legacy.AsSpan(0, legacy.Length - 60).ToArray();
        var resealed = new byte[cut.Length + 4];
        cut.CopyTo(resealed, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(resealed.AsSpan(cut.Length), LorrovexWire.Hashing.LorrovexIeeeCrc32.Compute(cut));
        // EventSegmentAccess works on the in-memory image directly, without any file.
        Assert.Equal("MTM_FORMAT", Code(EventSegmentAccess.QueryRange(schema, resealed, 0, 2000, 10)));
        Assert.Equal("MTM_FORMAT", Code(EventSegmentAccess.Search(schema, resealed, 1, "ok", 10)));
    }
}
