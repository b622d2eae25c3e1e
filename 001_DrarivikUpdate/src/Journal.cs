namespace Drarivik.Update;

/// <summary>
/// Transaction journal entry: its envelope path, commit state, operations and owning session.
/// </summary>
public sealed record Journal(string Transaction, string Envelope, bool Committed,
                             UpdateFile[]? Operations = null,
                             string? OwnerSession = null);
