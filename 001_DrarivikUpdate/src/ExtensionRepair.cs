/*
 * Limits repair to a fixed list of runtime executables and manifests in client releases of schema
 * 2 or 3.
 */
namespace Drarivik.Update;

public static class ExtensionRepair
{
	public const long MaximumFileBytes = 16777216;
	/// <summary>
	/// Exact ordinal comparison, so other casing or forward slashes are rejected.
	/// </summary>
	static bool Allowed(string path) => path is @"runtime\kotori_panel.exe" or @"runtime\KotoriPanel.exe" or @"runtime\meta-panel.exe" or @"runtime\manifests\kotori_panel.json" or @"runtime\manifests\meta-panel.json" or @"runtime\manifests\plugin_newbot.json" or @"runtime\manifests\plugin_ncatbot.json";
	public static bool Allows(Release release, UpdateFile file) => release.Channel == AppInfo.ReleaseChannel && release.Schema is 2 or 3 && release.Purpose == ReleaseCodec.ClientPurpose && release.RuntimeFiles is not null && Allowed(file.Path) && file.Kind is FileKind.File or FileKind.Gzip && file.TargetBytes is > 0 and <= MaximumFileBytes && file.BlobBytes is > 0 and <= MaximumFileBytes && release.Files.Contains(file);
	/// <summary>
	/// An operation passes only if, after taking a permitted file's base hash and size, it equals
	/// that file, so only the base fields may differ.
	/// </summary>
	public static bool Authorized(Release release, UpdateFile operation) => operation.BaseSha256 is { } baseHash && ReleaseCodec.IsHash(baseHash) && operation.BaseBytes is >= 0 and <= MaximumFileBytes && release.Files.Any(file => Allows(release, file) && (operation with { BaseSha256 = file.BaseSha256, BaseBytes = file.BaseBytes }) == file);
}
