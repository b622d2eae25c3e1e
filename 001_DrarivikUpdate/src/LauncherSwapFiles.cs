/*
 * Swaps a verified staged launcher over an existing one, keeping the original as a backup and
 * restoring it if the follow-up action or the final hash check fails.
 */
namespace Drarivik.Update;

public static class LauncherSwapFiles
{
	public static void Apply(string target,string staged,string backup,UpdateFile expected,string oldSha256,long oldBytes,Action? afterSwitch=null)
	{
		Guard.Require(expected.Kind==FileKind.File&&Guard.Matches(staged,expected.TargetSha256,expected.TargetBytes),"staged launcher mismatch");
		Guard.Require(!File.Exists(backup)&&Guard.Matches(target,oldSha256,oldBytes),"unsafe launcher swap");
		// File.Replace moves the staged file onto the target and the previous target to the backup
		// path; the rollback reverses this.
		File.Replace(staged,target,backup);
		try{afterSwitch?.Invoke();Guard.Require(Guard.Matches(target,expected.TargetSha256,expected.TargetBytes),"installed launcher changed during the final swap");}
		catch{Guard.Require(Guard.Matches(backup,oldSha256,oldBytes),"original launcher changed during the final swap");File.Replace(backup,target,staged);throw;}
	}
}
