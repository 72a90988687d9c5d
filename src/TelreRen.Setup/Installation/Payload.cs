using System.IO.Compression;

namespace TelreRen.Setup.Installation;

/// <summary>The files an install copies: a folder given on the command line, or the payload.zip a release build embeds.</summary>
internal static class Payload
{
    private static readonly HashSet<string> Extracted = new(StringComparer.OrdinalIgnoreCase);

    private static string? ResourceName =>
        typeof(Payload).Assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase));

    public static bool Embedded => ResourceName is not null;

    public static string? Locate(string? directory)
    {
        if (directory is not null)
        {
            return Path.GetFullPath(directory);
        }

        if (ResourceName is not { } name)
        {
            return null;
        }

        var target = Path.Combine(Path.GetTempPath(), $"telreren-payload-{Guid.NewGuid():N}");
        using (var archive = new ZipArchive(typeof(Payload).Assembly.GetManifestResourceStream(name)!))
        {
            archive.ExtractToDirectory(target);
        }

        Extracted.Add(target);
        return target;
    }

    /// <summary>Removes a folder that <see cref="Locate"/> extracted, and nothing else.</summary>
    public static void Cleanup(string? directory)
    {
        if (directory is null || !Extracted.Remove(directory))
        {
            return;
        }

        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
