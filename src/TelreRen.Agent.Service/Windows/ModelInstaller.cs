using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Windows;

public sealed record ModelFile(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

public sealed record ModelEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("directory")] string Directory,
    [property: JsonPropertyName("files")] IReadOnlyList<ModelFile> Files);

/// <summary>The models a release installs: the resource models.json that a release build embeds. A development
/// build embeds none and so installs nothing.</summary>
public sealed record ModelManifest([property: JsonPropertyName("models")] IReadOnlyList<ModelEntry> Models)
{
    /// <summary>
    /// Total bytes of all models. This is the denominator of every progress report.
    /// </summary>
    public long Size => Models.Sum(model => model.Files.Sum(file => file.Size));

    /// <summary>
    /// A manifest of JSON null becomes an empty manifest.
    /// </summary>
    public static ModelManifest Parse(string json) => JsonSerializer.Deserialize<ModelManifest>(json) ?? new([]);

    public static ModelManifest Embedded()
    {
        var assembly = typeof(ModelManifest).Assembly;
        // Takes the first resource whose name ends in models.json, case-insensitively. With none,
        // nothing is installed.
        var name = assembly.GetManifestResourceNames().FirstOrDefault(item => item.EndsWith("models.json", StringComparison.OrdinalIgnoreCase));
        if (name is null) return new([]);
        using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
        return Parse(reader.ReadToEnd());
    }
}

public static class ModelLocations
{
    public static string DefaultRoot => Path.Combine(AgentSettings.DataDirectory, "models");

    /// <summary>True when the settings name a model directory of their own, which the installer then leaves alone.</summary>
    public static bool ExplicitlyConfigured(AgentSettings settings) => !string.IsNullOrWhiteSpace(settings.TextModelDir);
}

public enum ModelState { Missing, Installed, Corrupt }

public enum ModelProgressKind { Downloading, Verifying, Done }

public sealed record ModelProgress(ModelProgressKind Kind, string Model, string File, long Received, long Size, long TotalDone, long TotalSize, string? Error);

public sealed record ModelStatus(ModelEntry Model, ModelState State);

public sealed record ModelOutcome(ModelEntry Model, bool Ok, bool Activated, string? Error = null);

public sealed record ModelInstallResult(bool Busy, IReadOnlyList<ModelOutcome> Models, int Activated)
{
    public bool Succeeded => !Busy && Models.All(model => model.Ok);
}

/// <summary>
/// Installs the manifest's models under <see cref="Root"/>: each file is downloaded to a staging folder and
/// checked against its size and SHA-256, and a model is activated only once all its files are, by moving it
/// into place. One install at a time holds the lock; another finds it busy.
/// </summary>
public sealed class ModelInstaller(ModelManifest manifest, string root, HttpClient http)
{
    public ModelManifest Manifest => manifest;
    public string Root => root;

    public static HttpClient CreateHttpClient() => new() { Timeout = TimeSpan.FromMinutes(30) };

    public IReadOnlyList<ModelStatus> Status(bool verify) =>
        manifest.Models.Select(model => new ModelStatus(model, StateOf(model, Path.Combine(root, model.Directory), verify))).ToList();

    private static ModelState StateOf(ModelEntry model, string directory, bool verify)
    {
        if (!Directory.Exists(directory)) return ModelState.Missing;
        // The directory exists but a file is missing or wrong, so the model is Corrupt. A model
        // with no files counts as Installed.
        return model.Files.All(file => Valid(Path.Combine(directory, file.Name), file, verify)) ? ModelState.Installed : ModelState.Corrupt;
    }

    private static bool Valid(string path, ModelFile file, bool verify)
    {
        // The size is checked first, and the file is hashed only when verify is set.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        if (!verify) return true;
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<ModelInstallResult> InstallAsync(Action<ModelProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(root);
        FileStream gate;
        // FileShare.None makes a second install, in this or another process, get an IOException
        // and report Busy with no outcomes. The lock file itself is left in place.
        try { gate = new FileStream(Path.Combine(root, ".install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return new ModelInstallResult(true, [], 0); }

        using (gate)
        {
            var outcomes = new List<ModelOutcome>();
            long done = 0;
            foreach (var model in manifest.Models)
            {
                var target = Path.Combine(root, model.Directory);
                // A full hash check, so every install re-reads each installed model.
                if (StateOf(model, target, verify: true) == ModelState.Installed)
                {
                    // A model already in place still counts toward the total, so progress can
                    // reach manifest.Size.
                    done += model.Files.Sum(file => file.Size);
                    outcomes.Add(new ModelOutcome(model, true, false));
                    continue;
                }

                var staging = Path.Combine(root, ".staging", model.Directory);
                try
                {
                    // Leftovers from an interrupted run are removed, so a download never resumes.
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                    Directory.CreateDirectory(staging);
                    foreach (var file in model.Files)
                    {
                        var path = Path.Combine(staging, file.Name);
                        await DownloadAsync(file, path, received => progress?.Invoke(new(ModelProgressKind.Downloading, model.Id, file.Name,
                            received, file.Size, done + received, manifest.Size, null)), cancellationToken).ConfigureAwait(false);
                        progress?.Invoke(new(ModelProgressKind.Verifying, model.Id, file.Name, file.Size, file.Size, done + file.Size, manifest.Size, null));
                        if (!Valid(path, file, verify: true))
                            throw new InvalidDataException($"{file.Name} does not match its size and SHA-256");
                        // Done advances only once a file is verified. A failed model therefore
                        // leaves the total short of manifest.Size.
                        done += file.Size;
                    }
                    // The old copy is deleted before the move, so if the move fails the model is
                    // gone and is reported failed.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.Move(staging, target);
                    progress?.Invoke(new(ModelProgressKind.Done, model.Id, "", 0, 0, done, manifest.Size, null));
                    outcomes.Add(new ModelOutcome(model, true, true));
                }
                catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or HttpRequestException)
                {
                    outcomes.Add(new ModelOutcome(model, false, false, error.Message));
                }
            }
            return new ModelInstallResult(false, outcomes, outcomes.Count(outcome => outcome.Activated));
        }
    }

    private async Task DownloadAsync(ModelFile file, string path, Action<long> received, CancellationToken cancellation)
    {
        using var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // Create truncates any existing file. Size is not checked while reading; the size and hash
        // check afterwards catches a short or long body.
        using var destination = File.Create(path);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
            total += read;
            received(total);
        }
    }
}
