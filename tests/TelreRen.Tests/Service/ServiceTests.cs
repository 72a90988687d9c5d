using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreRen.Agent.Core;
using TelreRen.Agent.Core.SafetyAlerts;
using TelreRen.Agent.Windows;
using TelreRen.Tests.Core;

namespace TelreRen.Tests.Service;

public class ServiceTests
{
    /// <summary>
    /// Each test gets its own folder, so settings and plan files never collide.
    /// </summary>
    internal static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telreren-test-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A host linked to a device on the stub, as the setup leaves it.</summary>
    internal static async Task<(AgentHost Host, string Device)> Linked(StubServer stub, string? folder = null)
    {
        var path = Path.Combine(folder ?? Temp(), "settings.json");
        string device = "";
        await new AgentHost(stub.Url, pollIntervalSeconds: 0, settings: AgentSettings.Load(path))
            .LinkAsync(new ActionObserver { OnCodeIssued = (start, _) => device = stub.Confirm(start.ClaimToken) }, CancellationToken.None);
        return (new AgentHost(stub.Url, pollIntervalSeconds: 1, settings: AgentSettings.Load(path)), device);
    }

    static AgentHost Unlinked() => new("http://127.0.0.1:9", settings: AgentSettings.Load(Path.Combine(Temp(), "settings.json")));

    /// <summary>
    /// The 5-second timeout makes a missing reply fail the test instead of hanging it.
    /// </summary>
    static async Task<byte[]> Ask(int port, string name, int type = DnsWire.TypeA)
    {
        using var client = new UdpClient();
        await client.SendAsync(DnsWire.BuildQuestion(0x4242, name, type), new IPEndPoint(IPAddress.Loopback, port));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        return (await client.ReceiveAsync(timeout.Token)).Buffer;
    }

    [Fact]
    public async Task Forwarder_blocks_rewrites_and_relays_real_queries()
    {
        using var upstream = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var query = await upstream.ReceiveAsync();
                var question = DnsWire.ParseQuery(query.Buffer)!;
                var reply = PolicyTests.UpstreamAnswer(question.TransactionId, question.Question!.Name, [192, 0, 2, 7]);
                await upstream.SendAsync(reply, query.RemoteEndPoint);
            }
        });

        using var stub = new StubServer();
        var (host, device) = await Linked(stub);
        stub.Call(HttpMethod.Put, $"/parent/devices/{device}/plan", """{"web":{"blocked_domains":["casino.example"],"safe_search":true}}""");
        // The plan is fetched before the forwarder starts, so the first query is already filtered.
        await host.SyncAsync(null, CancellationToken.None);
        await using var forwarder = new DnsForwarder(host, [(IPEndPoint)upstream.Client.LocalEndPoint!]);
        // Port 0 picks a free port, and Start returns it.
        var port = forwarder.Start(0);
        Assert.Equal(port, forwarder.Port);

        var blocked = await Ask(port, "www.casino.example");
        Assert.Equal((0x4242, DnsWire.RcodeNxDomain), (BinaryPrimitives.ReadUInt16BigEndian(blocked), blocked[3] & 0xF));
        var rewritten = await Ask(port, "www.google.com");
        // The safe-search CNAME comes back with the upstream's address for the target.
        Assert.Equal(2, BinaryPrimitives.ReadUInt16BigEndian(rewritten.AsSpan(6)));
        Assert.Equal(new byte[] { 192, 0, 2, 7 }, rewritten[^4..]);
        var allowed = await Ask(port, "example.org");
        // A relayed answer carries the client's ID 0x4242.
        Assert.Equal((0x4242, 1), (BinaryPrimitives.ReadUInt16BigEndian(allowed), BinaryPrimitives.ReadUInt16BigEndian(allowed.AsSpan(6))));
        Assert.Equal(new byte[] { 192, 0, 2, 7 }, allowed[^4..]);
    }

    [Fact]
    public async Task Forwarder_without_a_plan_relays_and_without_an_upstream_fails()
    {
        await using var forwarder = new DnsForwarder(Unlinked(), []);
        // With no upstream to relay to, the answer is SERVFAIL.
        var unanswered = (await forwarder.AnswerAsync(DnsWire.BuildQuestion(1, "casino.example", DnsWire.TypeA)))!;
        Assert.Equal(DnsWire.RcodeServFail, unanswered[3] & 0xF);
        var twoQuestions = DnsWire.BuildQuestion(1, "a.example", DnsWire.TypeA);
        twoQuestions[5] = 2;
        Assert.Equal(DnsWire.RcodeFormErr, (await forwarder.AnswerAsync(twoQuestions))![3] & 0xF);
        // A 5-byte datagram gets no reply at all.
        Assert.Null(await forwarder.AnswerAsync(new byte[5]));

        var record = Temp();
        File.WriteAllText(Path.Combine(record, "dns-before-telreren.json"),
            """[{"InterfaceIndex":1,"AddressFamily":"IPv4","ServerAddresses":["127.0.0.1","192.0.2.53"]},{"InterfaceIndex":1,"AddressFamily":"IPv6","ServerAddresses":["::1"]}]""");
        Assert.Equal([new IPEndPoint(IPAddress.Parse("192.0.2.53"), 53)], DnsForwarder.RecordedUpstreams(record));
    }

    [Fact]
    public async Task Plan_sync_keeps_and_applies_the_plan_and_follows_the_server()
    {
        using var stub = new StubServer();
        var folder = Temp();
        var (host, device) = await Linked(stub, folder);
        var browsers = new BrowserPolicyManager(new InMemoryPolicyRegistry(), Path.Combine(folder, "before.json"), Path.Combine(folder, "service.json"));
        // Both a null plan and a plan without the flag clear private-browsing blocks.
        host.PlanApplied += plan => browsers.ApplyPrivateBrowsing(plan is null ? false : plan.Web.BlockPrivateBrowsing);
        stub.Call(HttpMethod.Put, $"/parent/devices/{device}/plan", """{"app_rules":[{"package_name":"game.exe","action":"block"}],"web":{"block_private_browsing":true}}""");
        stub.Call(HttpMethod.Put, $"/parent/devices/{device}/monitoring", """{"monitoring_active":true,"tester_channel":true}""");

        using (var running = new CancellationTokenSource())
        {
            var loop = new AgentLoop(host).RunAsync(null, running.Token);
            // Waits up to 5 seconds (50 × 100 ms) for the loop's first sync.
            for (var wait = 0; wait < 50 && host.Plan is null; wait++) await Task.Delay(100);
            running.Cancel();
            await loop;
        }
        Assert.False(EnforcementEngine.Decide(host.Plan!, "game.exe").Allowed);
        Assert.True(host.Monitoring.TesterChannel);
        Assert.Equal(["chrome", "edge", "firefox"], browsers.Current);

        // Resume restores the saved plan from disk without calling the server.
        var restarted = new AgentHost(stub.Url, settings: AgentSettings.Load(Path.Combine(folder, "settings.json")));
        restarted.Resume();
        Assert.Equal("game.exe", restarted.Plan!.AppRules.Single().PackageName);

        stub.Call(HttpMethod.Put, $"/parent/devices/{device}/plan", """{"web":{"block_private_browsing":false}}""");
        await host.SyncAsync(null, CancellationToken.None);
        Assert.Empty(browsers.Current);

        // Private browsing is switched on again so that release must undo it.
        stub.Call(HttpMethod.Put, $"/parent/devices/{device}/plan", """{"web":{"block_private_browsing":true}}""");
        await host.SyncAsync(null, CancellationToken.None);
        // Deleting the device makes the next sync release it: plan, pairing, plan.json, browser
        // policy and service.json all go.
        stub.Call(HttpMethod.Delete, "/parent/devices/" + device);
        AgentStatus? status = null;
        await host.SyncAsync(new ActionObserver { OnStatus = s => status = s }, CancellationToken.None);
        Assert.Equal(AgentState.Released, status!.State);
        Assert.Null(host.Plan);
        Assert.Null(AgentSettings.Load(Path.Combine(folder, "settings.json")).Pair);
        Assert.False(File.Exists(Path.Combine(folder, "plan.json")));
        Assert.Empty(browsers.Current);
        Assert.False(File.Exists(Path.Combine(folder, "service.json")));
    }

    [Fact]
    public async Task Plan_sync_stops_when_the_server_does_not_know_the_computer()
    {
        using var stub = new StubServer();
        var settings = AgentSettings.Load(Path.Combine(Temp(), "settings.json"));
        settings.Pair = new Pairing("nobody", "not-a-token");
        var host = new AgentHost(stub.Url, settings: settings);
        await host.SyncAsync(null, CancellationToken.None);
        Assert.Equal(new AgentStatus(AgentState.Stopped, AgentHost.NotRecognisedMessage), host.Status);
        // An unrecognised computer stops syncing but keeps its pairing.
        Assert.NotNull(settings.Pair);
    }

    /// <summary>
    /// The pipe carries one JSON object per line. Strings are sent raw so that invalid input can be
    /// tested. Disposing the clients in keep ends the session.
    /// </summary>
    static async Task<Func<object, Task<JsonObject>>> Connect(string pipe, List<IDisposable> keep)
    {
        var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        var reader = new StreamReader(client);
        var writer = new StreamWriter(client) { AutoFlush = true };
        keep.Add(client);
        return async line =>
        {
            await writer.WriteLineAsync(line as string ?? JsonSerializer.Serialize(line));
            return JsonNode.Parse((await reader.ReadLineAsync())!)!.AsObject();
        };
    }

    [Fact]
    public async Task Desktop_helper_is_present_and_gets_decisions_over_the_pipe()
    {
        var host = Unlinked();
        var pipe = "TelreRen.Test." + Guid.NewGuid().ToString("N");
        await using var server = new SessionPolicyServer(host, pipe);
        server.Start();
        using var plan = JsonDocument.Parse("""{"app_rules":[{"package_name":"game.exe","action":"limited","daily_limit_minutes":2},{"package_name":"torrent.exe","action":"block"}],"web":{}}""");
        // save: false keeps the plan in memory only.
        host.Keep(plan.RootElement.GetRawText(), save: false);

        var keep = new List<IDisposable>();
        var ask = await Connect(pipe, keep);
        // A decision asked before any session is announced is an error.
        Assert.NotNull((await ask(new { app = "game.exe" }))["error"]);
        await ask(new { session = 3, user = "alice" });
        Assert.Equal([new DesktopSession(3, "alice")], server.Present);
        Assert.True(server.AnyDesktopWatched);

        var first = await ask(new { app = "game.exe" });
        Assert.Equal((true, 1), ((bool)first["allowed"]!, (int)first["minutes_left"]!));
        // Two requests in a row use up the 2-minute limit, and the name still matches
        // case-insensitively.
        var second = await ask(new { app = "GAME.exe" });
        Assert.Equal((false, "LimitReached"), ((bool)second["allowed"]!, (string)second["reason"]!));
        var blocked = await ask(new { app = "torrent.exe" });
        // With no display name, the message uses the package name.
        Assert.Equal("torrent.exe is blocked. Your family decided this one.", (string)blocked["message"]!);

        keep.ForEach(item => item.Dispose());
        // Closing the pipe must clear the watched desktop within 5 seconds.
        for (var wait = 0; wait < 50 && server.AnyDesktopWatched; wait++) await Task.Delay(100);
        Assert.False(server.AnyDesktopWatched);
    }

    [Fact]
    public async Task Text_checks_over_the_pipe_are_rejected_unmonitored_or_unavailable()
    {
        var host = Unlinked();
        var pipe = "TelreRen.Test." + Guid.NewGuid().ToString("N");
        await using var server = new TextSafetyPipeServer(new TextSafety(host, new MemoryAlertStore()), pipe);
        server.Start();
        var keep = new List<IDisposable>();
        var ask = await Connect(pipe, keep);
        string State(JsonObject answer) => (string)answer["state"]!;

        Assert.Equal("rejected", State(await ask("not json")));
        // Text one character over MaxTextChars is rejected.
        Assert.Equal("rejected", State(await ask(new { id = "1", text = new string('x', NativeMessaging.MaxTextChars + 1), surface = "browser_page" })));
        Assert.Equal("not_monitoring", State(await ask(new { id = "2", text = "hello", surface = "browser_page" })));
        host.Monitoring = new MonitoringState { MonitoringActive = true, Consent = new("kid", ["browser"]) };
        // game_chat is outside the consented browser area.
        Assert.Equal("not_monitoring", State(await ask(new { id = "3", text = "hello", surface = "game_chat" })));
        var answer = await ask(new { id = "4", text = "hello", surface = "browser_search" });
        // With no scorer, a consented check answers unavailable, echoes its id and never alerts.
        Assert.Equal(("4", "unavailable", false), ((string)answer["id"]!, State(answer), (bool)answer["alerted"]!));
        keep.ForEach(item => item.Dispose());
    }

    [Fact]
    public void Status_file_reads_back_as_running_while_fresh()
    {
        var path = Path.Combine(Temp(), "service-status.json");
        ServiceStatusFile.Write(new ServiceStatusSnapshot { WrittenAt = DateTimeOffset.UtcNow, AgentState = "Active", Paired = true, DnsPort = 53, DnsIPv6 = true }, path);
        var read = ServiceStatusFile.Read(path)!;
        Assert.True(read.Running);
        Assert.Equal(("Active", 53, true), (read.AgentState, read.DnsPort, read.DnsIPv6));
        ServiceStatusFile.Write(new ServiceStatusSnapshot { WrittenAt = DateTimeOffset.UtcNow, Stopping = true }, path);
        // A snapshot marked Stopping reads as not running even when fresh.
        Assert.False(ServiceStatusFile.Read(path)!.Running);
        // A two-minute-old write still counts as running only when PublishedSeconds is set.
        ServiceStatusFile.Write(new ServiceStatusSnapshot { WrittenAt = DateTimeOffset.UtcNow.AddMinutes(-2), PublishedSeconds = 60 }, path);
        Assert.True(ServiceStatusFile.Read(path)!.Running);
        ServiceStatusFile.Write(new ServiceStatusSnapshot { WrittenAt = DateTimeOffset.UtcNow.AddMinutes(-2) }, path);
        Assert.False(ServiceStatusFile.Read(path)!.Running);
        Assert.Null(ServiceStatusFile.Read(path + ".missing"));
    }

    [Fact]
    public void Settings_say_why_pictures_are_not_checked()
    {
        var settings = AgentSettings.Load(Path.Combine(Temp(), "settings.json"));
        Assert.Equal(53, settings.DnsPort);
        // Reasons are checked in order: no folder, a missing folder, then the image model.
        Assert.Contains("no folder", settings.WhyNotScanning());
        settings.ScanFolder = "/nowhere/at/all";
        Assert.Contains("does not exist", settings.WhyNotScanning());
        settings.ScanFolder = Temp();
        Assert.Contains("image model", settings.WhyNotScanning());
    }
}
