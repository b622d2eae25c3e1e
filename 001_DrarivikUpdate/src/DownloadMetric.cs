/*
 * A telemetry event stamped with id and version, and a schema-numbered batch of events.
 */
namespace Drarivik.Update;

public sealed record DownloadMetric(
	string Id,
	string Version,
	string Source,
	string Stage,
	string Outcome,
	string Code,
	long Bytes,
	long ElapsedMs,
	long PolicySequence);

public sealed record DownloadMetricBatch(int Schema, DownloadMetric[] Events);
