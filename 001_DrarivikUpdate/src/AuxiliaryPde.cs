using Downloads;

namespace Drarivik.Update;

/// <summary>
/// Extra whole-file PDEs that sit beside the primary one.
/// </summary>
public static class AuxiliaryPde
{
	public static bool Allows(Release release, UpdateFile file) => release.Purpose == ReleaseCodec.ClientPurpose && file.Path != ClientPackage.ArchiveFile && file.Path.EndsWith(".pde", StringComparison.Ordinal) && Path.GetDirectoryName(file.Path) == Path.GetDirectoryName(ClientPackage.ArchiveFile) && file.Kind == FileKind.File && file.BaseSha256 is null && release.Files.Contains(file);
	/// <summary>
	/// An operation is authorized when, ignoring its base hash and size, it equals an allowed
	/// release file; its own base fields must still be a valid hash and within 16 GiB.
	/// </summary>
	public static bool Authorized(Release release, UpdateFile operation) => operation.BaseSha256 is { } baseHash && ReleaseCodec.IsHash(baseHash) && operation.BaseBytes is >= 0 and <= HashedFile.MaximumBytes && release.Files.Any(file => Allows(release, file) && (operation with { BaseSha256 = file.BaseSha256, BaseBytes = file.BaseBytes }) == file);
}
