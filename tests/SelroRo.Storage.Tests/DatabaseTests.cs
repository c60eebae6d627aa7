/*
 * Drives TimeDatabase end to end against paths inside a TestFiles that each test instance creates
 * and disposes. Data goes in through series and event-table registration and appends, is made
 * durable by the log or by Checkpoint, and is read back from the same instance, a reopened one or
 * a restored copy. Small shrinks the partition budget so that a few dozen writes already seal
 * segments and the tests reach sealed rows. Calls are unwrapped with Ok, or their error code is
 * taken with Code, so refusals are checked by code. SetSegmentsAside and WithCount alter files on
 * disk to reach failure paths.
 */
using LorrovexWire;
using static SelroRo.Storage.Tests.TestFiles;

namespace SelroRo.Storage.Tests;

public sealed class DatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own TestFiles and disposes
    /// it afterwards; stores from different tests never share a path.
    /// </summary>
    private readonly TestFiles _dir = new();

    public void Dispose() => _dir.Dispose();

    private string Primary => _dir.File("data/store.mtim");

    /// <summary>
    /// The log sits beside the primary under the primary's name plus the suffix; tests measure its
    /// length to tell whether a write was logged.
    /// </summary>
    private string Wal => Primary + TimeFormatConstants.DefaultWalSuffix;

    /// <summary>
    /// The dc label is fixed, so two keys differ only by metric and host; equal arguments give
    /// equal keys, which registration relies on to return an existing id.
    /// </summary>
    private static SeriesKey Key(string metric, string host) => new(metric, new Dictionary<string, string> { ["host"] = host, ["dc"] = "eu" });

    /// <summary>
    /// A null options argument is passed on as is, so Open's own defaults apply.
    /// </summary>
    private TimeDatabase Open(TimeDatabaseOptions? options = null) => Ok(TimeDatabase.Open(Primary, options));

    /// <summary>
    /// Metrics seal past 13 samples and events past 5 rows.
    /// </summary>
    private static readonly TimeDatabaseOptions Small = new() { ActivePartitionBudgetBytes = 320 };

    [Fact]
    public void A_new_store_keeps_checkpointed_data_across_reopen()
    {
        SeriesId id;
        using (var db = Open())
        {
            id = Ok(db.RegisterSeries(Key("cpu", "a")));
            Ok(db.Append(id, 10, 1.5));
            Ok(db.Append(id, 20, 2.5));
            Ok(db.Checkpoint());
        }

        using var reopened = Open();
        Assert.Equal(id, Ok(reopened.FindSeries(Key("cpu", "a"))));
        Assert.Equal([new SamplePoint(10, 1.5), new SamplePoint(20, 2.5)], Ok(reopened.QueryRange(id, 0, 100, 10)));
        // The checkpointed samples come back after reopen without any being resident, so
        // ActiveSampleCount is zero even though the query returns both.
        Assert.Equal(0, reopened.GetStats().ActiveSampleCount);
    }

    [Fact]
    public void Every_logged_write_is_replayed_after_a_reopen_without_checkpoint()
    {
        SeriesId cpu, gone;
        EventTableId logs;
        using (var db = Open())
        {
            cpu = Ok(db.RegisterSeries(Key("cpu", "a")));
            gone = Ok(db.RegisterSeries(Key("cpu", "b")));
            Ok(db.Append(cpu, 5, 1));
            Ok(db.AppendBatch(cpu, [new SamplePoint(10, 2), new SamplePoint(20, 3), new SamplePoint(30, 4)]));
            // The range end is exclusive: deleting [20, 21) removes only the sample at 20, and the
            // one at 30 survives.
            Ok(db.DeleteRange(cpu, 20, 21));
            Ok(db.Append(gone, 1, 9));
            // Retention at 3 removes the second series' lone sample at 1 and leaves cpu's samples
            // at 5, 10 and 30.
            Ok(db.ApplyRetention(3));
            logs = Ok(db.RegisterEventTable(Schema()));
            Ok(db.AppendEvent(logs, 40, Cells("a", "disk full", "/x", 1)));
            Ok(db.AppendEventBatch(logs, [(50, Cells("b", "cpu hot", null, 2)), (60, Cells("a", "ok", "/y", 3))]));
        }

        // The log must hold frames, so the reopen below rebuilds state by replay alone.
        Assert.True(new FileInfo(Wal).Length > 4);
        using var reopened = Open();
        Assert.Equal([new SamplePoint(5, 1), new SamplePoint(10, 2), new SamplePoint(30, 4)], Ok(reopened.QueryRange(cpu, 0, 100, 10)));
        Assert.Empty(Ok(reopened.QueryRange(gone, 0, 100, 10)));
        Assert.True(reopened.TryGetEventTableId("logs", out EventTableId table));
        Assert.Equal(logs, table);
        Assert.Equal([1UL, 2, 3], Ok(reopened.QueryEvents(logs, 0, 100, 10)).Select(e => e.EventId));
        // Replay also restores the event id counter: three logged events make the next id 4.
        Assert.Equal(4UL, Ok(reopened.AppendEvent(logs, 70, Cells("c", "new", "/z", 4))));

        // A batch payload cut inside its last row is a frame error, not a short row.
        var batch = Ok(EventWalCodec.TryEncodeAppendBatch(logs, Schema(), [(5UL, 80L, Cells("d", "cut", null, 5))]));
        Assert.Equal("MTM_WAL_FRAME", Code(EventWalCodec.DecodeAppendBatch(batch.AsSpan(0, batch.Length - 1))));
    }

    [Fact]
    public void A_damaged_log_frame_stops_open_with_the_log_crc_error()
    {
        using (var db = Open()) Ok(db.RegisterSeries(Key("cpu", "a")));
        var bytes = File.ReadAllBytes(Wal);
        // One flipped bit inside the logged register frame must be caught by the frame checksum,
        // and Open reports it as a failed result rather than replaying the frame.
        bytes[12] ^= 0x01;
        File.WriteAllBytes(Wal, bytes);

        Assert.Equal("MTM_WAL_CRC", Code(TimeDatabase.Open(Primary)));
    }

    [Fact]
    public void Equal_keys_keep_their_id_and_the_series_limit_holds()
    {
        using var db = Open(new TimeDatabaseOptions { MaxActiveSeries = 1 });
        var id = Ok(db.RegisterSeries(Key("cpu", "a")));
        Assert.Equal(id, Ok(db.RegisterSeries(Key("cpu", "a"))));
        // The first series fills the limit of one, so a second distinct key is refused, while
        // re-registering the first key is not counted again.
        Assert.Equal("MTM_CARDINALITY", Code(db.RegisterSeries(Key("cpu", "b"))));

        Ok(db.Checkpoint());
        // Checkpoint leaves no series resident, so the limit counts only resident series: the
        // first key is still found and re-registers under its old id without a cardinality error.
        Assert.Equal(0, db.GetStats().ActiveSeriesCount);
        Assert.Equal(id, Ok(db.FindSeries(Key("cpu", "a"))));
        Assert.Equal(id, Ok(db.RegisterSeries(Key("cpu", "a"))));
        // An unknown key gives a successful result holding null, not an error.
        Assert.Null(Ok(db.FindSeries(Key("cpu", "c"))));
    }

    [Fact]
    public void Refused_writes_leave_no_log_frame()
    {
        using (var db = Open())
        {
            var id = Ok(db.RegisterSeries(Key("cpu", "a")));
            var table = Ok(db.RegisterEventTable(Schema()));
            // Log length after the two registrations; every refused call below must leave it
            // unchanged.
            long logged = new FileInfo(Wal).Length;

            Assert.Equal("MTM_ARGUMENT", Code(db.Append(id, 1, double.NaN)));
            Assert.Equal("MTM_ARGUMENT", Code(db.AppendBatch(id, [new SamplePoint(1, 1), new SamplePoint(2, double.PositiveInfinity)])));
            Assert.Equal("MTM_NOT_FOUND", Code(db.Append(new SeriesId(99), 1, 1)));
            Assert.Equal("MTM_NOT_FOUND", Code(db.DeleteRange(new SeriesId(99), 1, 2)));
            Assert.Equal("MTM_ARGUMENT", Code(db.DeleteRange(id, 2, 2)));
            Assert.Equal("MTM_ARGUMENT", Code(db.AppendEvent(table, 1, [LorrovexCellValue.FromString("a")])));
            // The batch's first item is valid but its second has a string as its fourth cell, so
            // the whole batch is refused and neither item is logged.
            Assert.Equal("MTM_ARGUMENT", Code(db.AppendEventBatch(table, [(1, Cells("a", "b", null, 1)), (2, [.. Cells("a", "b", null, 1)[..3], LorrovexCellValue.FromString("x")])])));
            Assert.Equal("MTM_NOT_FOUND", Code(db.AppendEvent(new EventTableId(9), 1, Cells("a", "b", null, 1))));
            Assert.Equal("MTM_ARGUMENT", Code(db.RegisterEventTable(new EventTableSchema("empty", []))));
            Assert.Equal(logged, new FileInfo(Wal).Length);
            Ok(db.Append(id, 3, 3));
        }

        using var reopened = Open();
        // SeriesId(1) is the series registered first; only the one accepted append comes back, so
        // none of the refused writes reached the log.
        Assert.Equal([new SamplePoint(3, 3)], Ok(reopened.QueryRange(new SeriesId(1), 0, 10, 10)));
    }

    [Fact]
    public void Queries_merge_resident_and_sealed_samples()
    {
        using var db = Open(Small);
        var id = Ok(db.RegisterSeries(Key("cpu", "a")));
        var before = db.GetStats();
        for (var ts = 1; ts <= 30; ts++) Ok(db.Append(id, ts, ts));
        // Timestamp 5 lies in a sealed segment: the new value replaces the sealed one.
        Ok(db.Append(id, 5, 500));

        // Worked counts from the Small budget: samples 1 to 14 and 15 to 28 seal as two segments
        // of 14, leaving 29 and 30 resident; replacing 5 inside a sealed segment keeps the counts
        // at 28 and 2.
        var stats = db.GetStats();
        Assert.Equal(28, stats.SealedSampleCount);
        Assert.Equal(2, stats.ActiveSampleCount);
        Assert.True(stats.ActivePartitionBytes > before.ActivePartitionBytes);
        Assert.Equal(Enumerable.Range(1, 30).Select(ts => new SamplePoint(ts, ts == 5 ? 500 : ts)), Ok(db.QueryRange(id, 0, 100, 100)));
        // A limit of 3 keeps the earliest three in timestamp order.
        Assert.Equal([1L, 2, 3], Ok(db.QueryRange(id, 0, 100, 3)).Select(p => p.TimestampUnixNanos));
        // QueryValueRange filters by value with an exclusive upper bound: [12, 16) gives 12 to 15,
        // and [100, 1000) finds only the replaced 500.
        Assert.Equal([12.0, 13, 14, 15], Ok(db.QueryValueRange(id, 12, 16, 100)).Select(p => p.Value));
        Assert.Equal([500.0], Ok(db.QueryValueRange(id, 100, 1000, 100)).Select(p => p.Value));
        Assert.Equal(new SamplePoint(30, 30), Ok(db.Last(id)));

        Ok(db.Checkpoint());
        Assert.Equal(new SamplePoint(30, 30), Ok(db.Last(id)));
        // Checkpoint seals the two resident samples, bringing the sealed count to 30.
        Assert.Equal(30, db.GetStats().SealedSampleCount);

        // A late sample whose segment cannot be brought back stays resident.
        SetSegmentsAside(true);
        // With no local segment body the append reports MTM_NOT_FOUND, yet the sample at 7 is
        // still found once the files are back, because it was kept resident.
        Assert.Equal("MTM_NOT_FOUND", Code(db.Append(id, 7, 700)));
        SetSegmentsAside(false);
        Assert.Equal([new SamplePoint(7, 700)], Ok(db.QueryRange(id, 7, 8, 10)));

        // The newest segment holds only an older sample of the second series.
        var other = Ok(db.RegisterSeries(Key("cpu", "b")));
        Ok(db.Append(other, 25, 25));
        Ok(db.Append(other, 0, 0));
        Ok(db.Append(id, 100, 100));
        Ok(db.Checkpoint());
        // Last must give the greatest timestamp, 25, not the sample written last, 0.
        Assert.Equal(new SamplePoint(25, 25), Ok(db.Last(other)));
    }

    [Fact]
    public void Deletes_and_retention_reach_sealed_rows()
    {
        using var db = Open(Small);
        var id = Ok(db.RegisterSeries(Key("cpu", "a")));
        var table = Ok(db.RegisterEventTable(Schema()));
        for (var ts = 1; ts <= 30; ts++) Ok(db.Append(id, ts, ts));
        for (var ts = 1; ts <= 8; ts++) Ok(db.AppendEvent(table, ts * 10, Cells("a", "m", null, ts)));

        // Worked count: deleting [8, 18) removes 8 through 17, ten samples, leaving 20 of the 30.
        Assert.Equal(10, Ok(db.DeleteRange(id, 8, 18)));
        Assert.Equal(20, Ok(db.QueryRange(id, 0, 100, 100)).Count);
        // Retention at 25 removes samples 1 to 7 and 18 to 24 (14) and the events at 10 and 20
        // (2); the returned count sums series and tables.
        Assert.Equal(14 + 2, Ok(db.ApplyRetention(25)));
        Assert.Equal([25L, 26, 27, 28, 29, 30], Ok(db.QueryRange(id, 0, 100, 100)).Select(p => p.TimestampUnixNanos));
        Assert.Equal([30L, 40, 50, 60, 70, 80], Ok(db.QueryEvents(table, 0, 1000, 100)).Select(e => e.TimestampUnixNanos));

        long logged = new FileInfo(Wal).Length;
        Assert.Equal(0, Ok(db.ApplyRetention(25)));
        // A retention pass that removes nothing writes no log frame.
        Assert.Equal(logged, new FileInfo(Wal).Length);
    }

    [Fact]
    public void Event_tables_answer_lookups_and_searches_resident_sealed_and_reopened()
    {
        EventTableId table;
        using (var db = Open(Small))
        {
            table = Ok(db.RegisterEventTable(Schema()));
            // Registering an equal schema returns the existing table id.
            Assert.Equal(table, Ok(db.RegisterEventTable(Schema())));
            for (var i = 1; i <= 7; i++) Ok(db.AppendEvent(table, i * 10, Cells(i % 2 == 0 ? "even" : "odd", "Disk " + (i == 3 ? "FULL now" : "fine"), "/var/log/" + i, i)));
            // Batch ids continue the sequence after the seven single appends.
            Assert.Equal([8UL, 9], Ok(db.AppendEventBatch(table, [(80, Cells("even", "full disk again", null, 8)), (90, Cells("odd", "ok", "/tmp/9", 9))])));
            // Seven events exceed the five rows Small allows, so some are sealed and some still
            // resident, and the reads below cross both.
            Assert.True(db.GetStats().SealedEventCount > 0);
            Assert.True(db.GetStats().ActiveEventCount > 0);
            AssertEventReads(db, table);
        }

        using var reopened = Open();
        // After reopen no events are resident, so the same reads must give the same answers from
        // sealed data alone.
        Assert.Equal(0, reopened.GetStats().ActiveEventCount);
        AssertEventReads(reopened, table);
    }

    [Fact]
    public void A_late_event_joins_its_sealed_segment_and_survives_replay()
    {
        EventTableId table;
        using (var db = Open(Small))
        {
            table = Ok(db.RegisterEventTable(Schema()));
            for (var i = 1; i <= 6; i++) Ok(db.AppendEvent(table, i * 10, Cells("h" + i, "m", null, i)));
            Ok(db.AppendEvent(table, 35, Cells("late", "late one", null, 35)));
            // Six events exceed five rows and seal; the late event at 35 joins that sealed
            // segment, so seven are sealed and none resident.
            Assert.Equal(7, db.GetStats().SealedEventCount);
            Assert.Equal(0, db.GetStats().ActiveEventCount);

            // A late event whose segment cannot be brought back stays resident.
            SetSegmentsAside(true);
            Assert.Equal("MTM_NOT_FOUND", Code(db.AppendEvent(table, 45, Cells("aside", "m", null, 45))));
            SetSegmentsAside(false);
            // The refused late event still received id 8 and stays findable through the inverted
            // lookup.
            Assert.Equal([8UL], Ok(db.LookupInverted(table, 0, "aside", 10)).Select(e => e.EventId));
        }

        using var reopened = Open(Small);
        // Reopen yields all eight in timestamp order with both late events in place, so each was
        // logged.
        Assert.Equal([10L, 20, 30, 35, 40, 45, 50, 60], Ok(reopened.QueryEvents(table, 0, 100, 100)).Select(e => e.TimestampUnixNanos));
        Assert.Equal([7UL], Ok(reopened.LookupInverted(table, 0, "late", 10)).Select(e => e.EventId));
    }

    /// <summary>
    /// Moves the sealed segment files aside, or back, so that a segment rewrite finds no local body.
    /// </summary>
    private void SetSegmentsAside(bool aside)
    {
        // Moving aside and back are inverses: .aside is appended to each .mtseg name and later
        // stripped again.
        foreach (var file in Directory.GetFiles(TimeSegmentPaths.Directory(Primary), aside ? "*.mtseg" : "*.aside"))
            File.Move(file, aside ? file + ".aside" : file[..^".aside".Length]);
    }

    private static void AssertEventReads(TimeDatabase db, EventTableId table)
    {
        Assert.Equal(Enumerable.Range(1, 9).Select(i => (ulong)i), Ok(db.QueryEvents(table, 0, 1000, 100)).Select(e => e.EventId));
        // Time ranges are end-exclusive: [20, 40) gives the events at 20 and 30, not the one at
        // 40.
        Assert.Equal([2UL, 3], Ok(db.QueryEvents(table, 20, 40, 100)).Select(e => e.EventId));
        // Without a time range the lookup returns newest first and stops at the limit: 8, 6, 4 of
        // the four even events.
        Assert.Equal([8UL, 6, 4], Ok(db.LookupInverted(table, 0, "even", 3)).Select(e => e.EventId));
        // With a time range the order is ascending: [25, 85) holds the odd events at 30, 50 and
        // 70.
        Assert.Equal([3UL, 5, 7], Ok(db.LookupInvertedInTimeRange(table, 0, "odd", 25, 85, 10)).Select(e => e.EventId));
        // Event 3 (Disk FULL now) and event 8 (full disk again) both match, so the search ignores
        // case and word order; the newest comes first.
        Assert.Equal([8UL, 3], Ok(db.SearchFullText(table, 1, "disk full", 10)).Select(h => h.EventId));
        Assert.Equal([7UL, 6, 5, 4, 3, 2, 1], Ok(db.SearchFullText(table, 2, "/var/log/", 10)).Select(h => h.EventId));
        // The term mp matches inside /tmp/9, so terms match within a cell's text, not only whole
        // words; event 8's null path never matches.
        Assert.Equal([9UL], Ok(db.SearchFullText(table, 2, "mp", 10)).Select(h => h.EventId));
        var record = Ok(db.QueryEvents(table, 80, 81, 1)).Single();
        // Event 8 was appended with a null path, and that cell comes back null rather than empty.
        Assert.True(record.Cells[2].IsNull);
        Assert.Equal(8, record.Cells[3].GetInt64());
        // Field 1 takes no inverted lookup, so the call is refused.
        Assert.Equal("MTM_ARGUMENT", Code(db.LookupInverted(table, 1, "x", 1)));
    }

    [Fact]
    public void Cardinality_and_listing_cover_durable_and_resident_series()
    {
        using var db = Open();
        foreach (var host in new[] { "a", "b", "c" }) Ok(db.RegisterSeries(Key("cpu", host)));
        var mem = Ok(db.RegisterSeries(Key("mem", "a")));
        Ok(db.Append(mem, 1, 1));
        Ok(db.Checkpoint());
        var disk = Ok(db.RegisterSeries(Key("disk", "a")));
        Ok(db.Append(disk, 100, 1));

        var snapshot = Ok(db.CaptureCardinality(2));
        // Five keys were registered; only disk's sample is resident, since mem's sample was
        // checkpointed.
        Assert.Equal(5, snapshot.RegisteredSeriesCount);
        Assert.Equal(1, snapshot.ActiveSampleCount);
        // The top two metrics by series count: cpu with 3, then disk, which ties with mem at 1 and
        // is expected ahead of it.
        Assert.Equal([new MetricCardinality("cpu", 3), new MetricCardinality("disk", 1)], snapshot.TopMetrics);
        var listed = Ok(db.ListSeries(10));
        // Listing follows registration order across checkpointed and resident series, and only the
        // last entry, disk, has a resident sample.
        Assert.Equal(["cpu", "cpu", "cpu", "mem", "disk"], listed.Select(s => s.Key.MetricName));
        Assert.Equal(1, listed[4].ResidentSampleCount);
        Assert.Equal(3, Ok(db.ListSeries(3)).Count);
    }

    [Fact]
    public void A_backup_restores_to_a_new_path()
    {
        var backup = _dir.File("backup");
        var restored = _dir.File("restored/store.mtim");
        using (var db = Open(Small))
        {
            var id = Ok(db.RegisterSeries(Key("cpu", "a")));
            for (var ts = 1; ts <= 15; ts++) Ok(db.Append(id, ts, ts));
            var table = Ok(db.RegisterEventTable(Schema()));
            Ok(db.AppendEvent(table, 5, Cells("a", "disk full", "/x", 1)));
            Ok(db.Backup(backup));
        }

        Ok(TimeDatabase.Restore(backup, restored));
        using var copy = Ok(TimeDatabase.Open(restored));
        var series = Ok(copy.FindSeries(Key("cpu", "a")));
        Assert.NotNull(series);
        // All fifteen samples come back, whether Small left them sealed or resident at backup
        // time.
        Assert.Equal(15, Ok(copy.QueryRange(series.Value, 0, 100, 100)).Count);
        Assert.True(copy.TryGetEventTableId("logs", out var logs));
        Assert.Equal([1UL], Ok(copy.SearchFullText(logs, 1, "full", 10)).Select(h => h.EventId));
    }

    [Fact]
    public void A_version_3_primary_opens_and_is_rewritten_as_version_4()
    {
        var shard = new SeriesShard(new SeriesId(1), Key("cpu", "a"));
        shard.LoadSamples(Enumerable.Range(1, 20).Select(ts => new SamplePoint(ts, ts * 10)));
        var table = new EventTableShard(new EventTableId(1), Schema());
        table.LoadEvents([new WideEventRecord(1, 5, Cells("a", "disk full", "/x", 1)), new WideEventRecord(2, 6, Cells("b", "ok", null, 2))]);
        Directory.CreateDirectory(Path.GetDirectoryName(Primary)!);
        // The image is encoded straight from shards, without a store, giving the version 3 image
        // that the test opens.
        File.WriteAllBytes(Primary, TimePrimaryCodec.Encode(2, [shard], 2, [table]));

        // Twenty samples are over the small budget, so opening seals them while the catalog is held.
        using (var db = Open(Small))
        {
            Assert.Equal([new SamplePoint(1, 10), new SamplePoint(2, 20)], Ok(db.QueryRange(new SeriesId(1), 0, 3, 10)));
            Ok(db.Checkpoint());
            // Checkpoint rewrites the primary, and its decoded format version is now 4.
            Assert.Equal(4, Ok(TimePrimaryCodec.Decode(File.ReadAllBytes(Primary))).FormatVersion);
        }

        using var reopened = Open();
        Assert.Equal(new SeriesId(1), Ok(reopened.FindSeries(Key("cpu", "a"))));
        Assert.Equal(200, Ok(reopened.Last(new SeriesId(1)))!.Value.Value);
        Assert.Equal([2UL], Ok(reopened.LookupInverted(new EventTableId(1), 0, "b", 10)).Select(e => e.EventId));
        // Loading events 1 and 2 from the old image sets the next event id to 3.
        Assert.Equal(3UL, Ok(reopened.AppendEvent(new EventTableId(1), 7, Cells("c", "x", null, 3))));

        // A sample or event count that the rest of the image cannot hold is a format error.
        var noSamples = TimePrimaryCodec.Encode(2, [new SeriesShard(new SeriesId(1), Key("cpu", "a"))], 1, []);
        // With int.MaxValue where the count is read and the CRC made valid again, only the count
        // check can refuse the image, and it must do so as a format error.
        Assert.Equal("MTM_FORMAT", Code(TimePrimaryCodec.Decode(WithCount(noSamples, noSamples.Length - 20))));
        var noEvents = TimePrimaryCodec.Encode(1, [], 2, [new EventTableShard(new EventTableId(1), Schema())]);
        Assert.Equal("MTM_FORMAT", Code(TimePrimaryCodec.Decode(WithCount(noEvents, noEvents.Length - 8))));
    }

    /// <summary>
    /// The image with int.MaxValue written at the offset and its CRC made valid again.
    /// </summary>
    private static byte[] WithCount(byte[] image, int offset)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(offset), int.MaxValue);
        // The CRC covers every byte but the last four and is stored little-endian in them, so
        // patching the count without this would fail the checksum first.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(image.Length - 4), LorrovexWire.Hashing.LorrovexIeeeCrc32.Compute(image.AsSpan(0, image.Length - 4)));
        return image;
    }
}
