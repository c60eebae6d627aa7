// Opens a store, writes a series and an event table, reads them back, checkpoints and reopens.
using LorrovexWire;
using Robotico.Result;
using SelroRo.Model;
using SelroRo.Storage;

// The store path is the first argument when one is given; otherwise it is a file inside a new,
// uniquely named temporary directory, so each default run starts with no catalog.
string primary = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "selroro-example-" + Guid.NewGuid().ToString("N"), "store.mtim");
var key = new SeriesKey("cpu_usage", new Dictionary<string, string> { ["host"] = "web-1" });
var schema = new EventTableSchema("logs",
[
    new EventFieldSpec("level", LorrovexWireType.String, EventFieldIndexKind.Inverted),
    new EventFieldSpec("message", LorrovexWireType.String, EventFieldIndexKind.FullText),
]);

// This first session creates the primary file, because Open writes an empty one when the path is
// missing.
using (TimeDatabase db = Get(TimeDatabase.Open(primary)))
{
    SeriesId cpu = Get(db.RegisterSeries(key));
    Check(db.AppendBatch(cpu, [new SamplePoint(1_000, 0.25), new SamplePoint(2_000, 0.5), new SamplePoint(3_000, 0.75)]));
    EventTableId logs = Get(db.RegisterEventTable(schema));
    Get(db.AppendEvent(logs, 1_500, [LorrovexCellValue.FromString("warn"), LorrovexCellValue.FromString("Disk almost full on /var")]));
    Get(db.AppendEvent(logs, 2_500, [LorrovexCellValue.FromString("info"), LorrovexCellValue.FromString("Backup finished")]));
    Print("written", db, cpu, logs);
    // The checkpoint seals the resident rows and empties the log, so the second session reads the
    // data back from the catalog and the segments.
    Check(db.Checkpoint());
}

using (TimeDatabase db = Get(TimeDatabase.Open(primary)))
{
    // FindSeries succeeds with null for a key it does not know, and the ?? operator turns that
    // case into an exception.
    SeriesId cpu = Get(db.FindSeries(key)) ?? throw new InvalidOperationException("The series was not found after reopening.");
    // The bool result is ignored; if the table were missing, logs would keep its default value.
    db.TryGetEventTableId("logs", out EventTableId logs);
    Print("reopened", db, cpu, logs);
}

static void Print(string stage, TimeDatabase db, SeriesId cpu, EventTableId logs)
{
    Console.WriteLine($"{stage}: {db.GetStats()}");
    // The range from 0 to long.MaxValue with a limit of 100 covers all three samples, which sit at
    // 1000, 2000 and 3000.
    foreach (SamplePoint point in Get(db.QueryRange(cpu, 0, long.MaxValue, 100)))
        Console.WriteLine($"  cpu_usage{{host=\"web-1\"}} @ {point.TimestampUnixNanos} = {point.Value}");
    // Field ordinal 0 is the inverted "level" field. Cells[1] and the full-text search below use
    // ordinal 1, the "message" field.
    foreach (WideEventRecord record in Get(db.LookupInverted(logs, 0, "warn", 10)))
        Console.WriteLine($"  warn event {record.EventId} @ {record.TimestampUnixNanos}: {record.Cells[1].GetUtf8String()}");
    foreach (EventSearchHit hit in Get(db.SearchFullText(logs, 1, "disk full", 10)))
        Console.WriteLine($"  search \"disk full\" -> event {hit.EventId} @ {hit.TimestampUnixNanos}");
}

// Get unwraps a successful Result<T> or throws with the error's message; Check does the same for a
// Result that carries no value.
static T Get<T>(Result<T> result) => result.IsSuccess(out T value, out var error) ? value : throw new InvalidOperationException(error.Message);

static void Check(Result result)
{
    if (result.IsError(out var error)) throw new InvalidOperationException(error.Message);
}
