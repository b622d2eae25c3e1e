/*
 * Raw download sample that the telemetry sink validates before queuing.
 */
namespace Drarivik.Update;

public sealed record DownloadObservation(string Source, string Stage, string Outcome, string Code, long Bytes, long ElapsedMs, long PolicySequence);
