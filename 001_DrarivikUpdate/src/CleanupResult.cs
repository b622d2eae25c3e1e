namespace Drarivik.Update;

/// <summary>
/// Result of a bounded transient cleanup pass.
/// </summary>
/// <param name="State">Operation outcome state.</param>
/// <param name="DeletedFiles">Number of files deleted.</param>
/// <param name="DeletedBytes">Number of bytes deleted.</param>
/// <param name="SkippedFiles">Number of files skipped.</param>
public sealed record CleanupResult(
    string State,
    int DeletedFiles,
    long DeletedBytes,
    int SkippedFiles);
