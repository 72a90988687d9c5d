using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRen.Agent.Windows;

public enum AgentState { Unenrolled, Waiting, Active, Stopped, Released }

public sealed record AgentStatus(AgentState State, string? LastError = null);

/// <summary>A code the server issued for a parent to confirm.</summary>
public sealed record PairingStart(
    [property: JsonPropertyName("claim_token")] string ClaimToken,
    [property: JsonPropertyName("qr_url")] string QrUrl,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

/// <summary>What the caller of <see cref="AgentHost.LinkAsync"/> is told as linking goes on.</summary>
public sealed class ActionObserver
{
    public Action<PairingStart, AgentStatus>? OnCodeIssued { get; init; }
    public Action? OnPairingConfirmed { get; init; }
    public Action? OnActivated { get; init; }
    public Action<AgentStatus>? OnStatus { get; init; }
}

/// <summary>The agent's side of the server: linking this computer to a family, and (in the service) keeping its plan.</summary>
public sealed partial class AgentHost
{
    public const string CodeExpiredMessage = "the code expired or is unknown";
    public const string NotRecognisedMessage = "the server does not recognise this computer";

    private static readonly string InstallDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TelreRen");

    public static string InstalledSetupPath => Path.Combine(InstallDirectory, "TelreRenSetup.exe");
    public static string InstalledAgentPath => Path.Combine(InstallDirectory, "telreren-agent.exe");

    private readonly string _api;
    private readonly HttpClient _http;
    private readonly TimeSpan _poll;

    public AgentHost(string apiUrl, HttpClient? http = null, int pollIntervalSeconds = 60, AgentSettings? settings = null)
    {
        // Trailing slashes are dropped so that joining with a path such as "/v1/device" gives
        // exactly one slash.
        _api = apiUrl.Trim().TrimEnd('/');
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _poll = TimeSpan.FromSeconds(pollIntervalSeconds);
        Settings = settings ?? AgentSettings.Load();
        // A saved pairing counts as Active from the start, before the server has confirmed it.
        Status = new AgentStatus(Settings.Pair is null ? AgentState.Unenrolled : AgentState.Active);
    }

    public AgentSettings Settings { get; }

    public TimeSpan PollInterval => _poll;

    public AgentStatus Status { get; private set; }

    private void Report(ActionObserver? observer, AgentState state, string? error = null)
    {
        Status = new AgentStatus(state, error);
        observer?.OnStatus?.Invoke(Status);
    }

    /// <summary>Links this computer: a pairing the server still knows is kept; otherwise a new code is issued and
    /// polled until a parent confirms it, it expires, or the caller stops.</summary>
    public async Task LinkAsync(ActionObserver observer, CancellationToken cancellation)
    {
        if (Settings.Pair is not null)
        {
            using var device = await SendAsync(HttpMethod.Get, "/v1/device", cancellation).ConfigureAwait(false);
            if (device.IsSuccessStatusCode)
            {
                Status = new AgentStatus(AgentState.Active);
                observer.OnActivated?.Invoke();
                return;
            }
            // Only 401 and 410 clear the pairing. Any other failure throws below and keeps it.
            if (Dropped(observer, device.StatusCode)) return;
            device.EnsureSuccessStatusCode();
        }

        // No pairing is held here, so SendAsync sends no Authorization header.
        using var issued = await SendAsync(HttpMethod.Post, "/v1/pairing", cancellation).ConfigureAwait(false);
        var start = await ReadAsync<PairingStart>(issued.EnsureSuccessStatusCode()).ConfigureAwait(false);
        Status = new AgentStatus(AgentState.Waiting);
        observer.OnCodeIssued?.Invoke(start, Status);

        while (true)
        {
            // The wait comes first, so the first poll is one interval after the code is issued.
            // Cancelling throws out of LinkAsync.
            await Task.Delay(_poll, cancellation).ConfigureAwait(false);
            using var polled = await SendAsync(HttpMethod.Get, "/v1/pairing/" + Uri.EscapeDataString(start.ClaimToken), cancellation).ConfigureAwait(false);
            // 404 and 410 end the wait as an expired code; other failures throw from
            // EnsureSuccessStatusCode.
            if (polled.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                Report(observer, AgentState.Stopped, CodeExpiredMessage);
                return;
            }
            using var answer = JsonDocument.Parse(await polled.EnsureSuccessStatusCode().Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = answer.RootElement;
            if (root.GetProperty("state").GetString() != "confirmed")
            {
                Report(observer, AgentState.Waiting);
                continue;
            }
            // The API address is saved with the pairing so that the token stays with the server
            // that issued it.
            Settings.Api = _api;
            Settings.Pair = new Pairing(root.GetProperty("device_id").GetString()!, root.GetProperty("device_token").GetString()!);
            Settings.Save();
            Status = new AgentStatus(AgentState.Active);
            observer.OnPairingConfirmed?.Invoke();
            return;
        }
    }

    /// <summary>401 or 410 for a paired device: the pairing is dropped, so that the next link asks for a new code.</summary>
    private bool Dropped(ActionObserver? observer, HttpStatusCode code)
    {
        if (code is not (HttpStatusCode.Unauthorized or HttpStatusCode.Gone)) return false;
        Settings.Pair = null;
        Settings.Save();
        // 410 means the family released this computer; 401 means the server no longer knows it.
        if (code == HttpStatusCode.Gone) Report(observer, AgentState.Released);
        else Report(observer, AgentState.Stopped, NotRecognisedMessage);
        return true;
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, CancellationToken cancellation, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, _api + path) { Content = content };
        if (Settings.Pair is { } pair) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pair.DeviceToken);
        return _http.SendAsync(request, cancellation);
    }

    /// <summary>
    /// A body of JSON null is turned into a JsonException.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response) =>
        JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
        ?? throw new JsonException("empty answer");
}
