/*
 * Opens read-only handles on every file of the current game release, after checking that the
 * signed manifest is required now, that no repair is pending, that the release is not older than
 * the stored floor, and that no unexpected files exist. Each file's size and SHA-256 must match
 * the manifest, otherwise MultiInstanceNeedsUpdateException asks for an update first. The handles
 * stay open until Dispose, and AssertCurrent can be called again while they are held.
 */
using App.Text;
using Downloads;

namespace Drarivik.Update;

/// <summary>Read-only handles on the exact current verified client for the operation's lifetime.</summary>
public sealed class MultiInstanceNeedsUpdateException(string message):IOException(message);

public sealed class MultiInstanceReadLease:IDisposable
{
	readonly List<FileStream> handles=new();
	readonly string root,publicKey,channel;readonly byte[] envelope;bool disposed;
	public Release Release{get;}
	public MultiInstanceReadLease(string root,byte[] envelope,string publicKey,string channel):this(root,envelope,publicKey,channel,null,CancellationToken.None){}
	public MultiInstanceReadLease(string root,byte[] envelope,string publicKey,string channel,Action<UpdateProgress>? progress,CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// The envelope is copied, so later changes to the caller's array do not affect
		// AssertCurrent.
		this.root=root;this.envelope=envelope.ToArray();this.publicKey=publicKey;this.channel=channel;
		try{
			Release=ReleaseCodec.Verify(this.envelope,publicKey,channel);AssertCurrent();
			// Hash tens of gigabytes without requiring every locked file to fit in RAM.
			var total=Math.Max(1L,Release.Files.Sum(b=>b.TargetBytes));var done=0L;
			foreach(var file in Release.Files)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// The handle is added before hashing, so a mismatch or cancellation still closes
				// it through Dispose in the catch.
				FileStream f;try{f=new(Guard.Inside(root,file.Path),FileMode.Open,FileAccess.Read,FileShare.Read,4096,FileOptions.SequentialScan);}catch(Exception ex)when(ex is FileNotFoundException or DirectoryNotFoundException){throw new MultiInstanceNeedsUpdateException("file changed; update before another instance");}handles.Add(f);
				// The size is compared first, so a wrong-length file is rejected before any
				// hashing.
				if(f.Length!=file.TargetBytes||StreamHasher.ComputeSha256(f,(read,_)=>progress?.Invoke(new(StringTable.TextEntry608()+Path.GetFileName(file.Path),(double)(done+read)/total)),cancellationToken)!=file.TargetSha256)throw new MultiInstanceNeedsUpdateException("client changed; update before another instance");done+=file.TargetBytes;
			}
			// The expiry is checked again because hashing large clients can outlast the manifest.
			cancellationToken.ThrowIfCancellationRequested();Guard.Require(Release.ExpiresAt>DateTimeOffset.UtcNow,"manifest expired while opening instance");
		}
		catch{Dispose();throw;}
	}
	public void AssertCurrent()
	{
		ObjectDisposedException.ThrowIf(disposed,this);
		var current=ReleaseCodec.Verify(envelope,publicKey,channel);
		Guard.Require(current.Purpose==ManifestPurpose.Game&&current.Required(DateTimeOffset.UtcNow),"current manifest is not required");
		if(File.Exists(Guard.Inside(root,StateSafety.StateFolder+StateSafety.PendingRollbackFile)))throw new MultiInstanceNeedsUpdateException("repair is in progress");
		var floor=Guard.Inside(root,StateSafety.StateFolder+(channel=="release"?"floor-v1.json":"floor-v1-preview.json"));
		// The floor is verified at its own publication time. The current sequence must be at least
		// the floor's, and an equal sequence must carry the identical payload.
		if(File.Exists(floor)){Guard.Require(new FileInfo(floor).Length<=1024*1024,StringTable.TextEntry260());var floorEnvelope=File.ReadAllBytes(floor);var floorPayload=System.Text.Json.JsonSerializer.Deserialize<Envelope>(floorEnvelope,ReleaseCodec.Json)!;var floorRelease=System.Text.Json.JsonSerializer.Deserialize<Release>(Convert.FromBase64String(floorPayload.Payload),ReleaseCodec.Json)!;var floorRecord=ReleaseCodec.Verify(floorEnvelope,publicKey,channel,clock:floorRelease.PublishedAt);var ownEnvelope=System.Text.Json.JsonSerializer.Deserialize<Envelope>(envelope,ReleaseCodec.Json)!;Guard.Require(floorRecord.Purpose==ManifestPurpose.Game&&current.Sequence>=floorRecord.Sequence&&(current.Sequence!=floorRecord.Sequence||ownEnvelope.Payload==floorPayload.Payload),"verified release floor rollback");}
		RuntimeIntegrity.CheckUnexpectedFiles(root,current);
	}
	/// <summary>
	/// Dispose can be called more than once; later calls find the handle list empty.
	/// </summary>
	public void Dispose(){disposed=true;foreach(var f in handles)f.Dispose();handles.Clear();}
}
