/*
 * Keeps the launcher executable and its signed release floors for a root folder. A floor is a
 * signed envelope stored under the state folder. Read verifies it at its own publication time,
 * Better writes a new one unless a higher sequence is already stored, and Remember and MergeFloors
 * build on Better. Install checks the manifest and the staged bytes, records the floor, copies the
 * bytes into a fresh swap folder with a marker, and swaps the launcher in, rolling back on
 * failure. Floor writes and the swap run while a ClientLease on the root is held.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Downloads;

namespace Drarivik.Update;

/// <summary>
/// Launcher location, retained release floors and installation.
/// </summary>
public static class LauncherHome
{
	public const string Filename="DrariVikLauncher.exe";
	public const string DefaultChannel=ReleaseCodec.Stable;
	/// <summary>The file under the state folder that holds the current client envelope.</summary>
	public const string CurrentName="current.json";
	/// <summary>
	/// For example, channel "beta" gives "current-beta.json".
	/// </summary>
	public static string ChannelCurrentName(string channel)=>$"current-{channel}.json";

	/// <summary>
	/// Both paths are made absolute and lose any trailing separator before a case-insensitive
	/// compare, so "C:\Game\" and "c:\game" count as the same folder.
	/// </summary>
	public static bool Same(string a,string b)=>string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),StringComparison.OrdinalIgnoreCase);
	public static string Target(string root,string? filename=null)
	{
		Guard.Inside(root,App.Text.StringTable.TextEntry217());filename??=Filename;
		// The name must be a bare file name that ends with the launcher name, has no invalid
		// characters and no trailing space, and is not a reserved Windows device name such as CON
		// or COM1, with or without an extension.
		Guard.Require(Path.GetFileName(filename)==filename&&filename.EndsWith(Filename,StringComparison.OrdinalIgnoreCase)&&filename.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!filename.EndsWith(' ')&&!System.Text.RegularExpressions.Regex.IsMatch(filename,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$",System.Text.RegularExpressions.RegexOptions.IgnoreCase),"invalid launcher name");
		var path=Path.Combine(Path.GetFullPath(root),filename);
		// Refuses a target that is a directory or an existing reparse point, so the later write or
		// replace cannot be redirected through a link.
		Guard.Require(!Directory.Exists(path)&&(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)==0),"unsafe launcher target");return path;
	}
	/// <summary>
	/// Chooses where an executable launcher lives: a recognized game folder,
	/// otherwise a writable private folder so the app still opens.
	/// </summary>
	public static string Workspace(string? game,string privateRoot)
	{
		// Only these four exception types fall through to the private folder. Any other exception
		// from inspecting the game folder propagates.
		if(game!=null){try{if(ClientDiscovery.Recognized(game))return ClientDiscovery.SafeDirectory(game);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException){}}
		return ClientDiscovery.SafeDirectory(privateRoot);
	}
	/// <summary>
	/// The length is checked before the buffer is allocated. Callers pass 1 MiB, so the cast to int
	/// cannot overflow.
	/// </summary>
	static byte[] Bounded(string f,long max){using var s=new FileStream(f,FileMode.Open,FileAccess.Read,FileShare.Read);Guard.Require(s.Length<=max,"retained launcher receipt is too large");var b=new byte[(int)s.Length];s.ReadExactly(b);return b;}
	/// <summary>
	/// Returns the verified sequence together with the raw base64 payload text, which callers
	/// compare to tell whether two envelopes with the same sequence carry identical content. Only
	/// the release path checks that the purpose is Launcher.
	/// </summary>
	static (long Sequence,string Payload) Read(byte[] envelope,string publicKey,string channel,bool transport)
	{
		// Verification runs at the payload's own publication time, so an old retained floor still
		// verifies after its manifest expired.
		var outer=JsonSerializer.Deserialize<Envelope>(envelope,ReleaseCodec.Json)!;using var payload=JsonDocument.Parse(Convert.FromBase64String(outer.Payload));
		var publishedAt=payload.RootElement.GetProperty("publishedAt").GetDateTimeOffset();
		long sequence;
		if(transport)sequence=TransportCodec.Verify(envelope,publicKey,channel,clock:publishedAt).Sequence;
		else{var launcher=ReleaseCodec.Verify(envelope,publicKey,channel,clock:publishedAt);Guard.Require(launcher.Purpose==ManifestPurpose.Launcher,"retained launcher floor has wrong purpose");sequence=launcher.Sequence;}
		return(sequence,outer.Payload);
	}
	/// <summary>
	/// Only the exact channel "release" maps to the plain file. Every other channel shares the
	/// preview floor name.
	/// </summary>
	public static string FloorName(string channel)=>channel=="release"?"launcher-floor-v1.json":"launcher-floor-v1-preview.json";
	/// <summary>Whether this exact root was completely installed and verified before. Absence is the supported first-install case.</summary>
	public static bool PreviouslyInstalled(string root,string pem,string channel)
	{
		// Any failure except OutOfMemoryException, including a bad signature or an oversized file,
		// makes this report false rather than throw.
		try{if(!ClientDiscovery.Recognized(root))return false;var f=Guard.Inside(root,StateSafety.StateFolder+FloorName(channel));if(!File.Exists(f))return false;Read(Bounded(f,1048576),pem,channel,false);return true;}
		catch(Exception ex)when(ex is not OutOfMemoryException){return false;}
	}
	static void Better(string dest,byte[] envelope,string pem,string channel,bool transport)
	{
		var (newer,_)=Read(envelope,pem,channel,transport);
		// Keeps the stored floor when it is newer. For example, stored 7 and incoming 5 returns
		// without writing, while stored 7 and incoming 7 with a different payload throws. An equal
		// sequence with the same payload is rewritten unchanged.
		if(File.Exists(dest)){var old=Read(Bounded(dest,1048576),pem,channel,transport);if(old.Sequence>newer)return;Guard.Require(old.Sequence!=newer||old.Payload==JsonSerializer.Deserialize<Envelope>(envelope,ReleaseCodec.Json)!.Payload,"same launcher sequence has different payload");}
		Guard.FlushJson<Envelope>(dest,JsonSerializer.Deserialize<Envelope>(envelope,ReleaseCodec.Json)!);
	}
	/// <summary>Copy an unknown source workspace's verified floors into the known destination workspace.</summary>
	public static void MergeFloors(string sourceRoot,string destinationRoot,string pem,string channel)
	{
		// Merging a root into itself would only rewrite identical files, so it is skipped.
		if(Same(sourceRoot,destinationRoot))return;
		using var destinationLease=new ClientLease(destinationRoot,false,false);
		// Two floors are merged: the launcher release floor and the transport floor, each verified
		// with its own codec.
		foreach(var (name,transport) in new[]{(FloorName(channel),false),($"stable-transport-{channel}.json",true)}){
			var src=Guard.Inside(sourceRoot,StateSafety.StateFolder+name);if(!File.Exists(src))continue;
			Better(Guard.Inside(destinationRoot,StateSafety.StateFolder+name),Bounded(src,1048576),pem,channel,transport);
		}
	}
	/// <summary>Persist the downloaded release as this target's lower bound.</summary>
	public static void Remember(string root,byte[] envelope,string pem,string channel){
		// Unlike Read, this verifies against the current clock, so an expired manifest cannot
		// become a new floor.
		var r=ReleaseCodec.Verify(envelope,pem,channel);Guard.Require(r.Purpose==ManifestPurpose.Launcher,"not a launcher manifest");
		using var lease=new ClientLease(root,false,false);var f=Guard.Inside(root,StateSafety.StateFolder+FloorName(channel));
		// A lower incoming sequence throws here, whereas Better alone would silently keep the old
		// floor.
		if(File.Exists(f)){var old=Read(Bounded(f,1048576),pem,channel,false);Guard.Require(r.Sequence>=old.Sequence,"launcher sequence moved backwards");}
		Better(f,envelope,pem,channel,false);
	}
	/// <summary>Install exactly the verified release artifact.</summary>
	public static string Install(string root,string source,byte[] envelope,string pem,string channel,Action? afterSwitch=null)
	{
		root=ClientDiscovery.SafeDirectory(root);
		// Besides a valid signature, the manifest must be a launcher manifest that Required
		// reports as applying now.
		var r=ReleaseCodec.Verify(envelope,pem,channel);Guard.Require(r.Purpose==ManifestPurpose.Launcher&&r.Required(DateTimeOffset.UtcNow),"launcher manifest is not required now");
		var file=r.Files.Single();
		// The accepted size range is 1 byte to 512 MiB.
		Guard.Require(file.TargetBytes>0&&file.TargetBytes<=512*1024*1024,"unsafe launcher size");
		using var staged=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
		// Convert.ToHexString yields uppercase hex and the comparison is ordinal, so the manifest
		// hash must use that same form. The stream stays open and shared only for reading, so the
		// verified bytes cannot be rewritten before they are copied.
		Guard.Require(staged.Length==file.TargetBytes&&Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(staged))==file.TargetSha256,"verified launcher artifact changed");
		Remember(root,envelope,pem,channel);
		using var lease=new ClientLease(root,false,false);using var owned=new DirectoryHandles();owned.EnsureDirectory(root);
		// The floor is read again under the new lease, because Remember released its own lease and
		// another writer may have stored a higher sequence in between.
		var f=Read(Bounded(Guard.Inside(root,StateSafety.StateFolder+FloorName(channel)),1048576),pem,channel,false);Guard.Require(r.Sequence>=f.Sequence,"launcher sequence moved backwards");
		// A source that already sits directly in the root and ends with the launcher name keeps
		// its own file name as the target. If that file already holds the required bytes, the
		// check below returns without swapping.
		var sameFolder=Same(Path.GetDirectoryName(Path.GetFullPath(source))!,root)&&source.EndsWith(Filename,StringComparison.OrdinalIgnoreCase);
		var target=Target(root,sameFolder?Path.GetFileName(source):null);
		if(Guard.Matches(target,file.TargetSha256,file.TargetBytes))return target;
		// Each install gets a new swap folder whose name is the prefix plus 32 hex digits, so
		// leftovers from earlier attempts are never reused.
		var swap=Guard.Inside(root,LauncherSwapMarker.DirectoryPrefix+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(swap);owned.EnsureDirectory(swap);
		var replacement=Guard.Inside(swap,"replacement.exe");staged.Position=0;
		// CreateNew fails rather than overwrite, and Flush(true) pushes the copy to disk before it
		// is hashed again.
		using(var output=new FileStream(replacement,FileMode.CreateNew,FileAccess.Write,FileShare.None)){staged.CopyTo(output);output.Flush(true);}
		Guard.Require(Guard.Matches(replacement,file.TargetSha256,file.TargetBytes),"launcher replacement does not match its manifest");
		var oldPresent=File.Exists(target);
		var oldBytes=oldPresent?new FileInfo(target).Length:0;
		// The displaced launcher is held to the same 512 MiB limit before it is hashed.
		Guard.Require(oldBytes<=512*1024*1024,"unsafe displaced launcher size");
		var oldHash=oldPresent?Guard.Hash(target):null;
		// The marker records the original and required hash and size and stays at succeeded=false
		// until the end, so any throw before then leaves a false marker in the swap folder.
		var marker=new Dictionary<string,object?>{["succeeded"]=false,["originalSha256"]=oldHash,["originalBytes"]=oldBytes,["requiredSha256"]=file.TargetSha256,["requiredBytes"]=file.TargetBytes,["launcherFile"]=Path.GetFileName(target)};
		Guard.FlushJson(Guard.Inside(swap,LauncherSwapMarker.FileName),marker);
		Guard.FlushJson(Guard.Inside(swap,StateSafety.PreservedFloorFile),JsonSerializer.Deserialize<Envelope>(envelope,ReleaseCodec.Json)!);
		// A failed swap restores the original.
		if(oldPresent)
		{
			LauncherSwapFiles.Apply(target,replacement,Guard.Inside(swap,"rollback.exe"),file,oldHash!,oldBytes,afterSwitch);
		}
		else
		{
			// Without an old launcher there is nothing to back up, so the replacement is moved
			// into place directly.
			File.Move(replacement,target,false);
			try{afterSwitch?.Invoke();Guard.Require(Guard.Matches(target,file.TargetSha256,file.TargetBytes),"installed launcher changed during the final swap");}
			catch{if(Guard.Matches(target,file.TargetSha256,file.TargetBytes))File.Move(target,replacement,false);throw;}
		}
		// The marker is rewritten only after the swap and its final hash check have passed.
		marker["succeeded"]=true;
		Guard.FlushJson(Guard.Inside(swap,LauncherSwapMarker.FileName),marker);
		return target;
	}
}
