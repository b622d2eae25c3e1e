/*
 * Validates download observations into metrics held in a queue of at most 128, which a background
 * timer loop drains by posting the oldest one per tick to the telemetry endpoint. Record and the
 * worker share the queue under gate. Dispose clears the queue, cancels the loop and disposes the
 * client once the worker ends.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Drarivik.Update;

public sealed class DownloadTelemetrySink : IDisposable
{
	const int Capacity = 128;
	static readonly HashSet<string> Sources = [AppInfo.ReleaseChannel, "exact-target", "byte-repair"];
	static readonly HashSet<string> Stages = ["authorization", "planning", "transfer", "validation", "promotion"];
	static readonly HashSet<string> Codes = ["succeeded", "Cancelled", "NetworkUnavailable", "UnauthorizedSource", "ExceededSizeBound", "LocalCorruption", "InsufficientStorage", "ProcessInUse", "StagedManifestIncomplete", "UntrustedRelease"];
	readonly object gate = new();
	readonly Queue<DownloadMetric> queue = new();
	readonly HttpClient http;
	readonly string version;
	readonly CancellationTokenSource stop = new();
	readonly TimeSpan interval;
	readonly Task worker;
	bool disposed;
	public int Pending { get { lock (gate) return queue.Count; } }
	public long Dropped { get; private set; }
	public DownloadTelemetrySink(string version, HttpMessageHandler? handler = null, TimeSpan? interval = null)
	{
		Guard.Require(Regex.IsMatch(version, AppInfo.InstalledVersionPattern), "Telemetry requires an installed application version.");
		this.version = version; this.interval = interval ?? TimeSpan.FromSeconds(20);
		Guard.Require(this.interval >= TimeSpan.FromMilliseconds(100) && this.interval <= TimeSpan.FromMinutes(5), "Telemetry interval is out of range.");
		handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
		// Each send times out after 3 seconds, and a buffered reply body over 1024 bytes makes it
		// throw into the catch below.
		http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3), MaxResponseContentBufferSize = 1024 };
		worker = Task.Run(async () =>
		{
			using PeriodicTimer timer = new(this.interval);
			while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false))
			{
				DownloadMetric item;
				// The head is only peeked, so a failed send retries the same metric on the next
				// tick.
				lock (gate) { if (disposed || queue.Count == 0) continue; item = queue.Peek(); }
				try
				{
					using HttpRequestMessage request = new(HttpMethod.Post, AppInfo.ReleaseTelemetrySubmitUrl);
					request.Content = new StringContent(JsonSerializer.Serialize(new DownloadMetricBatch(1, [item])), System.Text.Encoding.UTF8, "application/json");
					using HttpResponseMessage response = await http.SendAsync(request, stop.Token).ConfigureAwait(false);
					// Checking that the head is still item matters because a full queue may have
					// evicted it during the send, and a blind dequeue would drop an unsent metric.
					lock (gate) { if (response.StatusCode == System.Net.HttpStatusCode.Created && queue.Count > 0 && ReferenceEquals(queue.Peek(), item)) queue.Dequeue(); }
					response.EnsureSuccessStatusCode();
				}
				catch when (!stop.IsCancellationRequested) { }
			}
		});
	}
	public void Record(DownloadObservation sample)
	{
		// Invalid samples are dropped silently; bytes must lie in 0 to 17179869184 and elapsed
		// time in 0 to 86400000 ms.
		if (sample is null || !Sources.Contains(sample.Source) || !Stages.Contains(sample.Stage) || sample.Outcome is not ("succeeded" or "failed") || !Codes.Contains(sample.Code) || sample.Bytes is < 0 or > 17179869184 || sample.ElapsedMs is < 0 or > 86400000 || sample.PolicySequence < 0) return;
		lock (gate)
		{
			if (disposed) return;
			if (queue.Count == Capacity) { queue.Dequeue(); Dropped++; }
			queue.Enqueue(new DownloadMetric(Guid.NewGuid().ToString(), version, sample.Source, sample.Stage, sample.Outcome, sample.Code, sample.Bytes, sample.ElapsedMs, sample.PolicySequence));
		}
	}
	public void Dispose()
	{
		lock (gate) { if (disposed) return; disposed = true; queue.Clear(); }
		stop.Cancel();
		// Disposal waits for the worker, so an in-flight send never uses a disposed client.
		_ = worker.ContinueWith(_ => { http.Dispose(); stop.Dispose(); }, TaskScheduler.Default);
	}
}
