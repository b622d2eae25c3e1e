namespace Drarivik.Update;

/// <summary>
/// A stage label and the overall fraction done, from 0 to 1.
/// </summary>
public sealed record UpdateProgress(string Stage, double Fraction);
