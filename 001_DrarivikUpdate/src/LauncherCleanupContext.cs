namespace Drarivik.Update;

/// <summary>
/// Context for launcher transient cleanup.
/// </summary>
/// <param name="Root">Install root directory.</param>
/// <param name="Executable">Current launcher executable path.</param>
/// <param name="Envelope">Envelope bytes.</param>
public sealed record LauncherCleanupContext(
    string Root,
    string Executable,
    byte[] Envelope);
