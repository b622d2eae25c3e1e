namespace Drarivik.Update;

/// <summary>
/// The explicit launcher policy: update, then exit. Cancellation is checked before the download and before exit.
/// </summary>
public static class LauncherLifetime
{
	/// <summary>
	/// Exit is skipped if cancellation arrives during the download.
	/// </summary>
	public static async Task FinishAsync(Func<Task>? approvedDownload,Action exit,CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		if(approvedDownload!=null)await approvedDownload();
		ct.ThrowIfCancellationRequested();
		exit();
	}
}
