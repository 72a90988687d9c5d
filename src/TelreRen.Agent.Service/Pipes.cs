using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreRen.Agent.Core;
using TelreRen.Agent.Core.SafetyAlerts;

namespace TelreRen.Agent.Windows;

/// <summary>A named pipe that speaks line-delimited JSON in UTF-8: one reply line for each request line. On Windows
/// members of Users may read and write it.</summary>
public abstract class LinePipeServer(string pipeName) : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private Task _accepting = Task.CompletedTask;

    public void Start() => _accepting = AcceptAsync(_stop.Token);

    private async Task AcceptAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            // A fresh instance per client, so several clients can be connected at once.
            var pipe = Create();
            try
            {
                await pipe.WaitForConnectionAsync(cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The unconnected pipe is disposed when the server stops.
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }

            // Not awaited, so the loop goes back to accepting at once; DisposeAsync waits only for
            // this loop, not for open conversations.
            _ = ConverseAsync(pipe, cancellation);
        }
    }

    private NamedPipeServerStream Create()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        // Off Windows the pipe is created without an access list.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options);

        var security = new PipeSecurity();
        // Only these two entries are granted: Users read and write, local SYSTEM full control.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options, 0, 0, security);
    }

    private async Task ConverseAsync(NamedPipeServerStream pipe, CancellationToken cancellation)
    {
        // State for this connection only; it lives until the client disconnects.
        var conversation = new Dictionary<string, object>();
        try
        {
            // UTF8Encoding(false) writes no byte order mark, so the first reply line starts with
            // JSON.
            using var reader = new StreamReader(pipe, new UTF8Encoding(false));
            // AutoFlush sends each reply before the next request line is read.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            while (await reader.ReadLineAsync(cancellation).ConfigureAwait(false) is { } line)
            {
                JsonObject? request = null;
                // Invalid JSON or a non-object line still gets a reply, with request null.
                try { request = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { }
                await writer.WriteLineAsync(Answer(request, conversation).ToJsonString()).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            // Runs for every connection, however it ended, so presence is always cleaned up.
            Ended(conversation);
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>The reply to one request line; <paramref name="request"/> is null when the line is not a JSON object.</summary>
    protected abstract JsonObject Answer(JsonObject? request, Dictionary<string, object> conversation);

    /// <summary>Called when a client disconnects, with what its conversation kept.</summary>
    protected virtual void Ended(Dictionary<string, object> conversation)
    {
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the wait for the next client and any reads using the token.
        _stop.Cancel();
        await _accepting.ConfigureAwait(false);
    }
}

public sealed record DesktopSession(int Session, string User);

/// <summary>
/// TelreRen.Sessions: a desktop helper's first line, {"session": 1, "user": "alice"}, makes it present until it
/// disconnects. Then, once a minute, {"app": "game.exe"} names the app in front: the minute counts towards today's
/// use of the app, and the answer is the plan's decision for it.
/// </summary>
public sealed class SessionPolicyServer(AgentHost host, string pipeName = "TelreRen.Sessions") : LinePipeServer(pipeName)
{
    /// <summary>
    /// Used as a set; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<DesktopSession, byte> _present = new();
    /// <summary>
    /// Keyed by profile-local date and trimmed lowercase name, so counts start over at the
    /// profile's midnight and are shared by every desktop session.
    /// </summary>
    private readonly ConcurrentDictionary<(DateTime Day, string App), int> _minutes = new();

    public IReadOnlyList<DesktopSession> Present => _present.Keys.OrderBy(item => item.Session).ToList();

    public bool AnyDesktopWatched => !_present.IsEmpty;

    protected override JsonObject Answer(JsonObject? request, Dictionary<string, object> conversation)
    {
        // Until a first line registers the session, every other line is refused.
        if (!conversation.ContainsKey("session"))
        {
            if (request?["session"] is JsonValue number && number.TryGetValue<int>(out var session) && (string?)request["user"] is { } user)
            {
                var present = new DesktopSession(session, user);
                conversation["session"] = present;
                _present[present] = 0;
                return new JsonObject { ["present"] = true };
            }

            return new JsonObject { ["error"] = "the first line names the session and the user" };
        }

        if (request?["app"] is not JsonValue value || !value.TryGetValue<string>(out var app))
            return new JsonObject { ["error"] = "a line names the app in front" };

        // Before any plan has arrived, a default plan decides.
        var plan = host.Plan ?? new EnforcementPlan();
        var now = DateTimeOffset.UtcNow;
        var day = EnforcementEngine.ToProfileTime(plan.Timezone, now).Date;
        // Each line adds a minute before deciding, e.g. with a 30 minute limit the 30th line gets
        // LimitReached.
        var used = _minutes.AddOrUpdate((day, app.Trim().ToLowerInvariant()), 1, (_, minutes) => minutes + 1);
        // The raw name is passed; Decide trims it and matches ignoring case, consistent with the
        // counter key.
        var decision = EnforcementEngine.Decide(plan, app, used, now);
        return new JsonObject
        {
            ["allowed"] = decision.Allowed,
            ["reason"] = decision.Reason.ToString(),
            ["message"] = EnforcementEngine.Explain(decision, app),
            ["minutes_left"] = decision.MinutesAllowed > 0 ? decision.MinutesRemaining : null,
        };
    }

    protected override void Ended(Dictionary<string, object> conversation)
    {
        if (conversation.TryGetValue("session", out var session)) _present.TryRemove((DesktopSession)session, out _);
    }
}

/// <summary>TelreRen.TextChecks: {"id", "text", "surface"} is answered {"id", "state", "alerted"} by the text-safety layer.</summary>
public sealed class TextSafetyPipeServer(IBrowserTextSafety safety, string pipeName = "TelreRen.TextChecks") : LinePipeServer(pipeName)
{
    protected override JsonObject Answer(JsonObject? request, Dictionary<string, object> conversation)
    {
        // A field of the wrong JSON type reads as missing.
        var id = request?["id"] is JsonValue idValue && idValue.TryGetValue<string>(out var given) ? given : null;
        var text = request?["text"] is JsonValue textValue && textValue.TryGetValue<string>(out var body) ? body : null;
        var surface = request?["surface"] is JsonValue surfaceValue && surfaceValue.TryGetValue<string>(out var where) ? where : null;
        BrowserTextVerdict verdict;
        // Missing fields, blank text or text over MaxTextChars are rejected without calling the
        // check.
        if (id is null || text is null || surface is null || text.Trim().Length == 0 || text.Length > NativeMessaging.MaxTextChars)
            verdict = new BrowserTextVerdict("rejected", false);
        else
        {
            try { verdict = safety.Check(text, surface); }
            catch (Exception error) when (error is not OutOfMemoryException) { verdict = BrowserTextVerdict.Unavailable; }
        }

        // The id is echoed so the client can match replies to requests; it is null when the
        // request had none.
        return new JsonObject { ["id"] = id, ["state"] = verdict.State, ["alerted"] = verdict.Alerted };
    }
}
