/*
 * Takes an exclusive lock file in each given root and holds the handles until Dispose. TryAcquire
 * returns null when any lock is held elsewhere, and AcquireAsync retries every 200 ms until it
 * succeeds or is cancelled.
 */
using System.Runtime.Versioning;

namespace Drarivik.Update;

/// <summary>
/// Holds an exclusive lock file in each chosen root while a transfer runs.
/// A failure releases whatever locks were already taken.
/// </summary>
public sealed class MultiInstanceTransferLease:IDisposable
{
	readonly List<FileStream> handles=new();
	MultiInstanceTransferLease(){}
	public static MultiInstanceTransferLease? TryAcquire(params string[] roots)
	{
		var l=new MultiInstanceTransferLease();
		try{
			Guard.Require(roots.Length>0,"no transfer lock target");
			// Roots are made absolute, deduplicated and sorted case-insensitively, so concurrent
			// callers lock shared roots in the same order.
			foreach(var r in roots.Select(System.IO.Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
			{
				var path=Guard.Inside(r,StateSafety.TransferLockPath);Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				l.handles.Add(new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None));
			}
			return l;
		}
		catch(IOException ex)when((ex.HResult&0xffff) is 32 or 33){l.Dispose();return null;}
		catch{l.Dispose();throw;}
	}
	public static async Task<MultiInstanceTransferLease> AcquireAsync(CancellationToken ct,params string[] roots)
	{
		for(;;)
		{
			ct.ThrowIfCancellationRequested();var l=TryAcquire(roots);
			// A lease obtained just as cancellation arrives is released before throwing.
			if(l!=null){if(ct.IsCancellationRequested){l.Dispose();ct.ThrowIfCancellationRequested();}return l;}
			await Task.Delay(200,ct);
		}
	}
	public void Dispose(){foreach(var f in handles)f.Dispose();handles.Clear();}
}
