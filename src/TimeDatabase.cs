/*
 * Fronts a store of metric series and event tables kept at one primary path. Open decodes the
 * primary catalog, writing an empty one first when absent. It loads that catalog into the live
 * engine and the columnar store, replays the write-ahead log, checkpoints, and then opens the log
 * for appends. Every public member runs inside the single _gate lock. Writes validate first, then
 * append a log frame, then apply the change; RegisterSeries is the exception, registering first
 * and undoing that if logging fails. Backup and Restore move the catalog, the key files and the
 * segments between a backup root and the primary path.
 */
using System.Collections.Immutable;
using LorrovexWire;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// A time-series store at one primary path: opens the catalog, replays the write-ahead log, and
/// logs every write before the columnar store takes it. Each call holds one lock.
/// </summary>
public sealed class TimeDatabase : IDisposable
{
    /// <summary>
    /// The name of the catalog copy inside a backup root; BackupPrimary joins it to the root.
    /// </summary>
    private const string BackupPrimaryFileName = "primary";

    /// <summary>
    /// Every public member enters this lock, reads included, so calls on one instance never
    /// overlap.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly IFileAccessPort _files;
    private readonly string _primaryPath;
    private readonly TimeColumnarStore _store;
    private readonly TimeWal _wal;
    /// <summary>
    /// Passed to Engine.TryRegister as the limit on resident series.
    /// </summary>
    private readonly int _maxActiveSeries;

    private TimeDatabase(IFileAccessPort files, string primaryPath, TimeColumnarStore store, TimeWal wal, int maxActiveSeries)
    {
        _files = files;
        _primaryPath = primaryPath;
        _store = store;
        _wal = wal;
        _maxActiveSeries = maxActiveSeries;
    }

    /// <summary>
    /// The same engine instance that Open loads and hands to the store, so the engine and the store
    /// see one state.
    /// </summary>
    private LiveTimeEngine Engine => _store.Engine;

    /// <summary>
    /// Opens the store, creating an empty one when the primary file is missing; the log is
    /// replayed and the catalog published before the first write.
    /// </summary>
    public static Result<TimeDatabase> Open(string primaryPath, TimeDatabaseOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryPath);
        options ??= new TimeDatabaseOptions();
        var files = new LocalDiskFileAccessPort();
        // Restore derives the log path the same way, so it truncates the log that Open later
        // replays.
        string walPath = primaryPath + TimeFormatConstants.DefaultWalSuffix;
        // Creating an empty catalog before decoding lets a first open on a new path go through the
        // same path as a reopen; the write is atomic.
        if (!files.FileExists(primaryPath)) files.WriteAllBytesAtomic(primaryPath, TimePrimaryCodec.EncodeEmpty());
        if (!TimePrimaryCodec.Decode(files.ReadAllBytes(primaryPath)).IsSuccess(out TimePrimaryState state, out IError? error))
            return Result.Error<TimeDatabase>(error);

        var engine = new LiveTimeEngine();
        // The engine is loaded from the decoded state before the store is built around it, and the
        // store's catalog then comes from the same state.
        engine.Load(state);
        var store = new TimeColumnarStore(files, primaryPath, walPath, engine, options.ActivePartitionBudgetBytes,
            options.ActivePartitionWindowNanos, cacheBudgetBytes: options.SeriesKeyCacheBudgetBytes,
            objectStore: CreateObjectStore(options), hotWindowNanos: options.HotWindowNanos);
        store.LoadCatalog(state);
        // Recovery replays and checkpoints before the log is opened for appends.
        Result recovered = Recover(store, files, walPath, state.FormatVersion);
        // Short-circuiting means OpenAppend is not attempted when recovery fails; on either
        // failure the store is disposed and no database is returned.
        if (recovered.IsError(out error) || !TimeWal.OpenAppend(files, walPath).IsSuccess(out TimeWal wal, out error))
        {
            store.Dispose();
            return Result.Error<TimeDatabase>(error);
        }

        return Result.Success(new TimeDatabase(files, primaryPath, store, wal, options.MaxActiveSeries));
    }

    /// <summary>
    /// Puts a backup taken by <see cref="Backup"/> at <paramref name="primaryPath"/>: the catalog,
    /// the key files, every catalogued segment with its granules, and an empty log.
    /// </summary>
    public static Result Restore(string backupRoot, string primaryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryPath);
        var files = new LocalDiskFileAccessPort();
        // The backup catalog is decoded before anything is written, so an undecodable backup
        // leaves the primary path untouched.
        byte[] primary = files.ReadAllBytes(BackupPrimary(backupRoot));
        if (!TimePrimaryCodec.Decode(primary).IsSuccess(out TimePrimaryState state, out IError? error)) return Result.Error(error);
        files.WriteAllBytesAtomic(primaryPath, primary);
        SeriesKeyDirectory.CopyFromBackup(files, backupRoot, primaryPath, state);
        foreach (SegmentCatalogEntry segment in state.Segments)
        {
            string source = TimeSegmentPaths.BackupFile(backupRoot, segment.FileName);
            // A catalogued segment that has no file in the backup is skipped rather than failing
            // the restore.
            if (!files.FileExists(source)) continue;
            string destination = TimeSegmentPaths.File(primaryPath, segment.FileName);
            files.WriteAllBytesAtomic(destination, files.ReadAllBytes(source));
            SegmentFileSet.CopyGranules(files, source, destination);
        }

        // The log is emptied so that no frame left at the destination is replayed over the
        // restored catalog on the next Open.
        return TimeWal.Truncate(files, primaryPath + TimeFormatConstants.DefaultWalSuffix);
    }

    /// <summary>
    /// The id of an equal key when one is resident or durable, else a new id.
    /// </summary>
    public Result<SeriesId> RegisterSeries(SeriesKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            // The lookup covers both resident and durable keys, so registering an equal key twice
            // returns the same id and logs nothing.
            if (!_store.FindSeries(key).IsSuccess(out SeriesId? known, out IError? error)) return Result.Error<SeriesId>(error);
            if (known is { } existing) return Result.Success(existing);
            // The engine assigns the id and enforces the series limit before anything is logged.
            if (!Engine.TryRegister(key, _maxActiveSeries).IsSuccess(out SeriesId id, out error)) return Result.Error<SeriesId>(error);
            Result logged = _wal.Append(TimeWalOp.RegisterSeries, TimeWal.EncodeRegister(id, key));
            if (!logged.IsError(out error)) return Result.Success(id);
            // If logging fails, the fresh registration is evicted, so the engine does not keep an
            // id that has no log frame behind it.
            Engine.EvictIfEmpty(id);
            return Result.Error<SeriesId>(error);
        }
    }

    public Result Append(SeriesId id, long timestampUnixNanos, double value)
    {
        lock (_gate)
        {
            // The finite check runs while the series is held resident; NaN and ±infinity are
            // rejected before any frame is written.
            Result valid = CheckSeries(id, () => CheckFinite(value));
            if (valid.IsError(out IError? error)) return valid;
            Result logged = _wal.Append(TimeWalOp.Append, TimeWal.EncodeAppend(id, timestampUnixNanos, value));
            // The sample reaches the store only after its frame is in the log.
            return logged.IsError(out error) ? logged : _store.IngestSample(id, timestampUnixNanos, value);
        }
    }

    public Result AppendBatch(SeriesId id, IReadOnlyList<SamplePoint> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        lock (_gate)
        {
            // FirstOrDefault yields the first non-finite value, or 0.0 when none is found. For
            // example, [1.0, NaN, 2.0] yields NaN and the call errors, while an empty batch yields
            // 0.0 and passes.
            Result valid = CheckSeries(id, () => CheckFinite(samples.Select(static sample => sample.Value).FirstOrDefault(static value => !double.IsFinite(value))));
            if (valid.IsError(out IError? error)) return valid;
            // The batch is applied through Log, which calls the same ApplyFrame that replay uses,
            // so a live batch and a replayed batch take one path.
            return Log(TimeWalOp.AppendBatch, TimeWal.EncodeAppendBatch(id, samples.ToArray()));
        }
    }

    /// <summary>
    /// Removes the series' samples in [from, to) from memory and from sealed segments.
    /// </summary>
    public Result<int> DeleteRange(SeriesId id, long fromInclusive, long toExclusive)
    {
        lock (_gate)
        {
            // The bounds are checked after the series is known; equal bounds such as [5, 5) are
            // refused.
            Result valid = CheckSeries(id, () => fromInclusive < toExclusive
                ? Result.Success()
                : Result.Error(TimeErrors.Argument("Delete range requires fromInclusive < toExclusive.")));
            if (valid.IsError(out IError? error)) return Result.Error<int>(error);
            Result logged = _wal.Append(TimeWalOp.DeleteRange, TimeWal.EncodeDeleteRange(id, fromInclusive, toExclusive));
            return logged.IsError(out error) ? Result.Error<int>(error) : _store.DeleteRange(id, fromInclusive, toExclusive);
        }
    }

    /// <summary>
    /// Drops samples and events older than the cutoff, resident and sealed; a cutoff already
    /// applied is not logged again.
    /// </summary>
    public Result<long> ApplyRetention(long retainAfterExclusive)
    {
        lock (_gate)
        {
            // A cutoff that the store reports as already covered returns 0 without writing a log
            // frame.
            if (_store.RetentionAlreadyCovered(retainAfterExclusive)) return Result.Success(0L);
            Result logged = _wal.Append(TimeWalOp.Retention, TimeWal.EncodeRetention(retainAfterExclusive));
            return logged.IsError(out IError? error) ? Result.Error<long>(error) : _store.ApplyRetention(retainAfterExclusive);
        }
    }

    /// <summary>
    /// The id of the table with this name when one exists, else a new table.
    /// </summary>
    public Result<EventTableId> RegisterEventTable(EventTableSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        lock (_gate)
        {
            // Tables are matched by name only; the given schema's fields are not compared with
            // those of the existing table.
            if (Engine.TryGetEventTableId(schema.TableName, out EventTableId existing)) return Result.Success(existing);
            // The log and the catalog refuse a table without fields or with more than 256.
            if (schema.Fields.Length is 0 or > 256) return Result.Error<EventTableId>(TimeErrors.Argument("An event table needs 1 to 256 fields."));
            // The id is read from the engine but registered only after the frame is logged.
            var id = new EventTableId(Engine.NextEventTableId);
            Result logged = _wal.Append(TimeWalOp.RegisterEventTable, EventWalCodec.EncodeRegister(id, schema));
            if (logged.IsError(out IError? error)) return Result.Error<EventTableId>(error);
            Result applied = Engine.ApplyRegisterEventTable(id, schema);
            return applied.IsError(out error) ? Result.Error<EventTableId>(error) : Result.Success(id);
        }
    }

    /// <summary>
    /// Appends one event and returns its id; the cells must match the table's fields.
    /// </summary>
    public Result<ulong> AppendEvent(EventTableId tableId, long timestampUnixNanos, ImmutableArray<LorrovexCellValue> cells)
    {
        lock (_gate)
        {
            // Each step runs only if the one before it succeeded, and error holds the first
            // failure. The order is: validate the cells, peek the next id without taking it,
            // encode, log, apply to the engine, then ingest into the store.
            if (Engine.TryValidateEventCells(tableId, cells).IsError(out IError? error)
                || !Engine.TryPeekNextEventId(tableId).IsSuccess(out ulong eventId, out error)
                || !EventWalCodec.TryEncodeAppend(tableId, eventId, timestampUnixNanos, Engine.TryGetEventSchema(tableId)!, cells).IsSuccess(out byte[] payload, out error)
                || _wal.Append(TimeWalOp.AppendEvent, payload).IsError(out error)
                || Engine.ApplyAppendEvent(tableId, eventId, timestampUnixNanos, cells).IsError(out error)
                || _store.IngestEvent(tableId, eventId, timestampUnixNanos).IsError(out error))
                return Result.Error<ulong>(error);
            return Result.Success(eventId);
        }
    }

    /// <summary>
    /// Appends the events in one log frame and returns their ids in order.
    /// </summary>
    public Result<IReadOnlyList<ulong>> AppendEventBatch(EventTableId tableId, IReadOnlyList<(long TimestampUnixNanos, ImmutableArray<LorrovexCellValue> Cells)> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        lock (_gate)
        {
            // Batch ids are consecutive from the peeked id; with first = 7, three events get 7, 8
            // and 9.
            if (!Engine.TryPeekNextEventId(tableId).IsSuccess(out ulong first, out IError? error)) return Result.Error<IReadOnlyList<ulong>>(error);
            // Every row is validated before encoding, so one bad row rejects the whole batch and
            // nothing is logged.
            foreach (var row in events)
                if (Engine.TryValidateEventCells(tableId, row.Cells).IsError(out error)) return Result.Error<IReadOnlyList<ulong>>(error);
            var rows = events.Select((row, index) => (EventId: first + (ulong)index, row.TimestampUnixNanos, row.Cells)).ToArray();
            if (!EventWalCodec.TryEncodeAppendBatch(tableId, Engine.TryGetEventSchema(tableId)!, rows).IsSuccess(out byte[] payload, out error))
                return Result.Error<IReadOnlyList<ulong>>(error);
            Result written = Log(TimeWalOp.AppendEventBatch, payload);
            // The ids are returned in the same order as the input events.
            return written.IsError(out error) ? Result.Error<IReadOnlyList<ulong>>(error) : Result.Success<IReadOnlyList<ulong>>(rows.Select(static row => row.EventId).ToArray());
        }
    }

    public Result<SeriesId?> FindSeries(SeriesKey key)
    {
        lock (_gate) return _store.FindSeries(key);
    }

    public bool TryGetEventTableId(string tableName, out EventTableId id)
    {
        lock (_gate) return Engine.TryGetEventTableId(tableName, out id);
    }

    public Result<IReadOnlyList<SamplePoint>> QueryRange(SeriesId id, long fromInclusive, long toExclusive, int limit)
    {
        lock (_gate) return _store.QueryRange(id, fromInclusive, toExclusive, limit);
    }

    public Result<IReadOnlyList<SamplePoint>> QueryValueRange(SeriesId id, double minInclusive, double maxExclusive, int limit)
    {
        lock (_gate) return _store.QueryValueRange(id, minInclusive, maxExclusive, limit);
    }

    public Result<SamplePoint?> Last(SeriesId id)
    {
        lock (_gate) return _store.Last(id);
    }

    public Result<IReadOnlyList<WideEventRecord>> QueryEvents(EventTableId tableId, long fromInclusive, long toExclusive, int limit)
    {
        lock (_gate) return _store.QueryEvents(tableId, fromInclusive, toExclusive, limit);
    }

    /// <summary>
    /// Events whose field equals the value, newest first.
    /// </summary>
    public Result<IReadOnlyList<WideEventRecord>> LookupInverted(EventTableId tableId, ushort fieldOrdinal, string exactValue, int limit)
    {
        lock (_gate) return _store.LookupInverted(tableId, fieldOrdinal, exactValue, limit);
    }

    /// <summary>
    /// Events in [from, to) whose field equals the value, oldest first.
    /// </summary>
    public Result<IReadOnlyList<WideEventRecord>> LookupInvertedInTimeRange(EventTableId tableId, ushort fieldOrdinal, string exactValue, long fromInclusive, long toExclusive, int limit)
    {
        lock (_gate) return _store.LookupInvertedInTimeRange(tableId, fieldOrdinal, exactValue, fromInclusive, toExclusive, limit);
    }

    public Result<IReadOnlyList<EventSearchHit>> SearchFullText(EventTableId tableId, ushort fieldOrdinal, string query, int limit)
    {
        lock (_gate) return _store.SearchFullText(tableId, fieldOrdinal, query, limit);
    }

    public Result<CardinalitySnapshot> CaptureCardinality(int topN)
    {
        lock (_gate) return _store.CaptureCardinality(topN);
    }

    public Result<IReadOnlyList<SeriesCatalogEntry>> ListSeries(int limit)
    {
        lock (_gate) return _store.ListSeries(limit);
    }

    public TimeDatabaseStats GetStats()
    {
        lock (_gate)
        {
            // All counters are read under one lock acquisition, so the figures describe a single
            // moment.
            return new TimeDatabaseStats(_store.RegisteredSeriesCount, Engine.ActiveSeriesCount, Engine.ActiveEventTableCount,
                Engine.TotalSampleCount, Engine.TotalEventCount, _store.SealedSampleCount, _store.SealedEventCount,
                Engine.ActivePartitionBytes, _store.ResidentPayloadBytes, _store.PrimaryFormatVersion);
        }
    }

    /// <summary>
    /// Seals every resident row, publishes the catalog and empties the log.
    /// </summary>
    public Result Checkpoint()
    {
        lock (_gate) return _store.Checkpoint();
    }

    /// <summary>
    /// Checkpoints, then copies the catalog, the local segments and the key files under the root.
    /// </summary>
    public Result Backup(string backupRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupRoot);
        lock (_gate)
        {
            // Backup checkpoints first, so the catalog copied next reflects every row the log
            // held; a failed checkpoint returns before anything is copied.
            Result checkpointed = _store.Checkpoint();
            if (checkpointed.IsError(out _)) return checkpointed;
            // The live catalog is copied atomically to root/primary, where Restore reads it.
            _files.WriteAllBytesAtomic(BackupPrimary(backupRoot), _files.ReadAllBytes(_primaryPath));
            _store.CopySegmentsToBackup(backupRoot);
            return Result.Success();
        }
    }

    public void Dispose()
    {
        lock (_gate) _store.Dispose();
    }

    private static Result Recover(TimeColumnarStore store, IFileAccessPort files, string walPath, ushort formatVersion)
    {
        // For a catalog at the current primary format version, the store's UnloadV3Body runs
        // before replay, and its failure stops recovery.
        if (formatVersion == TimeFormatConstants.PrimaryFormatVersion && store.UnloadV3Body().IsError(out IError? error)) return Result.Error(error);
        // The replay flags are set before replay and cleared in finally, so even a throwing replay
        // leaves the engine and the store out of replay mode.
        store.Engine.BeginReplay();
        store.Replaying = true;
        Result replayed;
        // Each logged frame is fed to store.ApplyFrame, the same method that live batch writes
        // use.
        try { replayed = TimeWal.Replay(files, walPath, store.ApplyFrame); }
        finally
        {
            store.Replaying = false;
            store.Engine.EndReplay();
        }

        // A successful replay is followed by a checkpoint, which seals the replayed rows and
        // empties the log before new appends begin.
        return replayed.IsError(out error) ? replayed : store.Checkpoint();
    }

    /// <summary>
    /// The S3 settings take precedence when both endpoints are set; with neither set there is no
    /// object store.
    /// </summary>
    private static ITimeSegmentStore? CreateObjectStore(TimeDatabaseOptions options) =>
        options.S3Endpoint is { } s3 ? new S3TimeSegmentStore(s3, options.S3Bucket, options.S3Region, options.S3AccessKey, options.S3Secret)
        : options.GcsEndpoint is { } gcs ? new GcsTimeSegmentStore(gcs, options.GcsBucket, options.GcsBearerToken)
        : null;

    /// <summary>
    /// Trailing separators are trimmed, so "/b/" and "/b" both give "/b/primary".
    /// </summary>
    private static string BackupPrimary(string backupRoot) => backupRoot.TrimEnd('/', '\\') + "/" + BackupPrimaryFileName;

    private static Result CheckFinite(double value) => double.IsFinite(value)
        ? Result.Success()
        : Result.Error(TimeErrors.Argument("Sample value must be a finite IEEE-754 number."));

    /// <summary>
    /// The series must be resident or durable; the rule then runs with it resident.
    /// </summary>
    private Result CheckSeries(SeriesId id, Func<Result> rule)
    {
        // The created flag from EnsureSeries goes back to ReleaseSeries in finally, so the release
        // runs whether the rule succeeds, fails or throws.
        Result known = _store.EnsureSeries(id, out bool created);
        try { return known.IsError(out _) ? known : rule(); }
        finally { _store.ReleaseSeries(id, created); }
    }

    /// <summary>
    /// Logs a frame, then hands the same payload to the store as replay would.
    /// </summary>
    private Result Log(TimeWalOp op, byte[] payload)
    {
        Result logged = _wal.Append(op, payload);
        return logged.IsError(out _) ? logged : _store.ApplyFrame(op, payload);
    }
}
