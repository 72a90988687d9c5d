using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using TelreRen.Agent.Windows;
using TelreRen.Setup.Installation;
using TelreRen.Setup.UI;
using TelreRen.Tests;

namespace TelreRen.Setup.Tests;

public class SharedTests
{
    /// <summary>
    /// Each call gives a fresh folder so tests never share files.
    /// </summary>
    static string Temp() => Path.Combine(Path.GetTempPath(), "telreren-test-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task Linking_against_the_server_saves_the_pairing_and_drops_it_once_released()
    {
        using var stub = new StubServer();
        var path = Path.Combine(Temp(), "settings.json");
        string? device = null;
        var codes = new List<string>();
        var host = new AgentHost(stub.Url, pollIntervalSeconds: 0, settings: AgentSettings.Load(path));
        await host.LinkAsync(new ActionObserver
        {
            OnCodeIssued = (start, status) =>
            {
                codes.Add(start.QrUrl);
                Assert.Equal(AgentState.Waiting, status.State);
                // Confirming inside the callback lets the next poll find the claim confirmed.
                // device holds the id the stub assigned.
                device = stub.Confirm(start.ClaimToken);
            },
        }, CancellationToken.None);
        Assert.StartsWith("telreren://pair?token=", Assert.Single(codes));
        var saved = AgentSettings.Load(path);
        Assert.Equal((device, stub.Url), (saved.Pair?.DeviceId, saved.Api));
        Assert.Equal(AgentState.Active, host.Status.State);

        var activated = false;
        // A second host loaded from the saved settings is expected to activate without issuing a
        // new code.
        var again = new AgentHost(stub.Url, pollIntervalSeconds: 0, settings: AgentSettings.Load(path));
        await again.LinkAsync(new ActionObserver { OnActivated = () => activated = true }, CancellationToken.None);
        Assert.True(activated);

        // Removing the device on the server makes the next link report Released and clear the
        // saved pairing.
        stub.Call(HttpMethod.Delete, "/parent/devices/" + device);
        AgentStatus? last = null;
        await again.LinkAsync(new ActionObserver { OnStatus = status => last = status }, CancellationToken.None);
        Assert.Equal(AgentState.Released, last!.State);
        Assert.Null(AgentSettings.Load(path).Pair);

        var stranger = AgentSettings.Load(path);
        // An unknown pairing is expected to stop with NotRecognisedMessage rather than start a new
        // code.
        stranger.Pair = new Pairing("nobody", "not-a-token");
        await new AgentHost(stub.Url, settings: stranger).LinkAsync(new ActionObserver { OnStatus = status => last = status }, CancellationToken.None);
        Assert.Equal(new AgentStatus(AgentState.Stopped, AgentHost.NotRecognisedMessage), last);

        // A server that takes the request and never answers: the page's 15 s timeout is a failure it offers to try again.
        WindowsFormsSynchronizationContext.AutoInstall = false; // no message loop here to take the page's continuations
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var api = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
        var page = new LinkPage(new WizardContext { System = new DryRunSetupSystem(), ApiUrl = api });
        await page.EnterAsync();
        // The listener stops only after EnterAsync returns, so the page meets a connection that is
        // accepted but never answered, not one that is refused.
        silent.Stop();
        // Walks all nested controls, since the message may sit in any child.
        static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
        Assert.Contains(All(page), control => control.Text == Strings.Format("link.offline", api));
    }

    [Fact]
    public void Pairing_qr_keeps_the_servers_link_and_wraps_a_bare_token()
    {
        Assert.Equal("telreren://pair?token=abc", PairingQr.Payload("telreren://pair?token=abc"));
        Assert.Equal(PairingQr.Payload("telreren://pair?token=abc"), PairingQr.Payload("abc"));
        var modules = PairingQr.Matrix(PairingQr.Payload("abc"));
        Assert.Equal(modules.GetLength(0), modules.GetLength(1));
        // A light [0,0] and a dark [4,4] fit a four-module quiet zone around the finder pattern.
        Assert.False(modules[0, 0]);
        Assert.True(modules[4, 4]);
    }

    [Fact]
    public void Dns_record_keeps_the_first_install_and_reads_every_shape()
    {
        DnsAdapter[] before = [new(12, "Wi-Fi", "IPv4", ["192.168.1.1"]), new(1, "Loopback", "IPv6", ["fec0:0:0:ffff::1"])];
        // With no earlier record, only interface 12 is kept, and the loopback IPv6 entry is
        // dropped.
        var first = DnsBackup.Merge([], before)!;
        Assert.Equal([12], first.Select(a => a.InterfaceIndex));
        Assert.Null(DnsBackup.Merge(first, [new(12, "Wi-Fi", "IPv4", ["127.0.0.1"])]));
        var grown = DnsBackup.Merge(first, [new(12, "Wi-Fi", "IPv4", ["8.8.8.8"]), new(12, "Wi-Fi", "IPv6", ["fd00::1"])])!;
        Assert.Equal(["192.168.1.1", "fd00::1"], grown.Select(a => a.Servers[0]));
        // Only the adapter still pointed at loopback (::1) counts as left over.
        Assert.Equal([12], DnsBackup.Leftovers([new(12, "Wi-Fi", "IPv6", ["::1"]), new(3, "Eth", "IPv4", ["1.1.1.1"])]).Select(a => a.InterfaceIndex));

        Assert.Equal(grown, DnsBackup.Parse(DnsBackup.Serialize(grown)), new AdapterComparer());
        // Parse accepts a BOM, a lower-case property name, AddressFamily 23 as IPv6, a
        // value-wrapped server list, and a missing alias, which becomes "interface N".
        var single = DnsBackup.Parse("\uFEFF{\"interfaceIndex\":4,\"AddressFamily\":23,\"ServerAddresses\":{\"value\":[\"fd00::2\"]}}").Single();
        Assert.Equal((4, "interface 4", "IPv6", "fd00::2"), (single.InterfaceIndex, single.InterfaceAlias, single.Family, single.Servers[0]));
        // A bare string becomes a one-item server list, and an element without InterfaceIndex is
        // skipped.
        Assert.Equal("8.8.4.4", DnsBackup.Parse("[{\"InterfaceIndex\":5,\"ServerAddresses\":\"8.8.4.4\"},{\"x\":1}]").Single().Servers[0]);
        var path = Path.Combine(Temp(), DnsBackup.FileName);
        // A missing file reads as an empty list rather than an error.
        Assert.Empty(DnsBackup.Read(path));
        DnsBackup.Write(path, grown);
        Assert.Equal(2, DnsBackup.Read(path).Count);
    }

    sealed class AdapterComparer : IEqualityComparer<DnsAdapter>
    {
        /// <summary>
        /// The alias is left out of the comparison.
        /// </summary>
        public bool Equals(DnsAdapter? x, DnsAdapter? y) => x!.InterfaceIndex == y!.InterfaceIndex && x.Family == y.Family && x.Servers.SequenceEqual(y.Servers);
        public int GetHashCode(DnsAdapter obj) => obj.InterfaceIndex;
    }

    [Fact]
    public void Dns_commands_refuse_a_non_address_and_parse_categories()
    {
        Assert.Contains("@('127.0.0.1','::1')", DnsCommands.Set(3, ["127.0.0.1", "::1"]).Last());
        // A value that is not an address is refused rather than placed in the PowerShell command,
        // and an empty list is refused too.
        Assert.Throws<ArgumentException>(() => DnsCommands.Set(3, ["1.1.1.1'; Remove-Item C:\\ #"]));
        Assert.Throws<ArgumentException>(() => DnsCommands.Set(3, []));
        Assert.Equal(new Dictionary<int, string> { [3] = "Private", [4] = "Public" },
            DnsCommands.ParseCategories("[{\"i\":3,\"c\":\"Private\"},{\"i\":4,\"c\":\"Public\"},{\"i\":5}]"));
        Assert.Equal("Public", DnsCommands.ParseCategories("{\"i\":9,\"c\":\"Public\"}")[9]);
        Assert.Empty(DnsCommands.ParseCategories(" "));
    }

    [Fact]
    public void Browser_policies_record_what_they_replaced_and_put_it_back()
    {
        var registry = new InMemoryPolicyRegistry();
        registry.Set(@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode", "automatic");
        var folder = Temp();
        var manager = new BrowserPolicyManager(registry, Path.Combine(folder, "before.json"), Path.Combine(folder, "service.json"));
        manager.ApplyForInstaller(BrowserPolicyManager.EncryptedDnsPolicies);
        // The second call must not record "off" as the value it replaced, or restoring would leave
        // "off" in place.
        manager.ApplyForInstaller(BrowserPolicyManager.EncryptedDnsPolicies);
        Assert.Equal("off", registry.Get(@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode"));
        // The DNS policies are not listed in Current, and null leaves private browsing untouched.
        Assert.Empty(manager.Current);
        manager.ApplyPrivateBrowsing(null);
        Assert.Empty(manager.Current);
        manager.ApplyPrivateBrowsing(true);
        Assert.Equal(["chrome", "edge", "firefox"], manager.Current);
        Assert.Equal(1, registry.Get(@"SOFTWARE\Policies\Mozilla\Firefox", "DisablePrivateBrowsing"));

        // Seven recorded values are restored, only the original Chrome value remains, and a second
        // restore finds nothing.
        Assert.Equal(7, manager.RestoreEverythingRecorded());
        Assert.Equal(new Dictionary<(string, string), object> { [(@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode")] = "automatic" }, registry.Values);
        Assert.Equal(0, manager.RestoreEverythingRecorded());
    }

    [Fact]
    public async Task Model_installer_activates_checked_files_refuses_corrupt_ones_and_waits_when_busy()
    {
        using var stub = new StubServer();
        byte[] weights = [1, 2, 3, 4];
        File.WriteAllBytes(Path.Combine(stub.Files, "model.onnx"), weights);
        // Upper-case hex with no dashes is the form written into the manifest below.
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(weights)).Replace("-", "");
        ModelManifest Manifest(string hash) => ModelManifest.Parse(
            $"{{\"models\":[{{\"id\":\"text-1\",\"directory\":\"text\",\"files\":[{{\"name\":\"model.onnx\",\"url\":\"{stub.Url}/files/model.onnx\",\"size\":4,\"sha256\":\"{hash}\"}}]}}]}}");
        var root = Temp();
        using var http = new HttpClient();
        var progress = new List<ModelProgressKind>();

        // The hash does not match the weights, so the file must be refused and no "text" folder
        // left behind.
        var bad = await new ModelInstaller(Manifest(new string('0', 64)), root, http).InstallAsync(p => progress.Add(p.Kind));
        Assert.False(bad.Succeeded);
        Assert.Contains("SHA-256", bad.Models.Single().Error);
        Assert.False(Directory.Exists(Path.Combine(root, "text")));

        var installer = new ModelInstaller(Manifest(sha), root, http);
        Assert.Equal(ModelState.Missing, installer.Status(verify: true).Single().State);
        var good = await installer.InstallAsync(p => progress.Add(p.Kind));
        Assert.Equal((true, 1), (good.Succeeded, good.Activated));
        Assert.Equal(weights, File.ReadAllBytes(Path.Combine(root, "text", "model.onnx")));
        Assert.Equal(ModelState.Installed, installer.Status(verify: true).Single().State);
        Assert.Contains(ModelProgressKind.Done, progress);
        // A second install finds the file already in place and activates nothing.
        Assert.Equal(0, (await installer.InstallAsync()).Activated);

        File.WriteAllBytes(Path.Combine(root, "text", "model.onnx"), [9, 9, 9, 9]);
        // Without verify, only presence is checked, so changed bytes show as Corrupt only with
        // verify: true.
        Assert.Equal(ModelState.Installed, installer.Status(verify: false).Single().State);
        Assert.Equal(ModelState.Corrupt, installer.Status(verify: true).Single().State);

        // Holding .install.lock with FileShare.None makes InstallAsync report Busy.
        using (File.Open(Path.Combine(root, ".install.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.True((await installer.InstallAsync()).Busy);
        }
    }
}
