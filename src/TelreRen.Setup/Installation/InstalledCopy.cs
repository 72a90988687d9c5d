namespace TelreRen.Setup.Installation;

/// <summary>What was found on this computer before a change: a copy installed earlier, or none.</summary>
internal sealed record InstalledCopy(bool Present, string? Version, string? InstalledOn, bool ServiceRunning, bool Linked)
{
    /// <summary>
    /// Stands for no copy found; value equality makes equal instances match.
    /// </summary>
    public static readonly InstalledCopy None = new(false, null, null, false, false);
}
