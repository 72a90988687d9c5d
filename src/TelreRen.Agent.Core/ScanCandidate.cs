namespace TelreRen.Agent.Core;

/// <summary>
/// A file that was seen, what it was, and whether it changed since.
/// </summary>
public sealed record ScanCandidate(string Path, string ContentHash, DateTime ModifiedUtc, ScanSkip Skip);
