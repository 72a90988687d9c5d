using TelreRen.Agent.Windows;
using TelreRen.Setup.Installation;
using TelreRen.Setup.UI;

namespace TelreRen.Setup.Tests;

public class SetupTests
{
    /// <summary>
    /// Runs a step to completion on the calling thread. No token is ever cancelled, so a step that
    /// waits on cancellation would block here.
    /// </summary>
    static StepOutcome Run(SetupStep step) => step.Run(CancellationToken.None).GetAwaiter().GetResult();

    static (Installer Installer, Dictionary<string, StepOutcome> Outcomes) Install(ISetupSystem system, bool filter = true)
    {
        // Rigged wraps a DryRunSetupSystem, and the payload is built from that dry system. Any
        // other ISetupSystem throws an InvalidCastException on the cast.
        var payload = Program.DryRunPayload(system as DryRunSetupSystem ?? ((Rigged)system).Dry);
        var installer = new Installer(system, new InstallOptions("https://api.example", filter, payload, null));
        // Every step runs in plan order, and outcomes are keyed by step id. A duplicate id would
        // throw in ToDictionary.
        return (installer, installer.Steps.ToDictionary(step => step.Id, Run));
    }

    [Fact]
    public void Arguments_parse()
    {
        // "lang=tr-TR" is expected back as "tr", and "payload" takes the argument after it as its
        // value.
        var options = SetupArguments.Parse(["--dry-run", "api=http://127.0.0.1:5080", "lang=tr-TR", "/uninstall", "payload", "C:\\x", "out=r.txt"]);
        Assert.True(options.DryRun && options.Uninstall);
        Assert.Equal(("http://127.0.0.1:5080", "tr", "C:\\x", "r.txt"), (options.ApiUrl, options.Language, options.PayloadDirectory, options.Output));
        Assert.True(SetupArguments.Parse(["/self-test"]).SelfTest);
    }

    [Fact]
    public void Install_plan_runs_every_step_and_filters_sites()
    {
        var system = new DryRunSetupSystem();
        var (installer, outcomes) = Install(system);
        Assert.Equal(12, outcomes.Count);
        Assert.All(outcomes.Values, outcome => Assert.Equal(StepStatus.Done, outcome.Status));
        Assert.True(installer.SitesFiltered);
        Assert.Contains("set DNS on interface 12 (IPv4) to 127.0.0.1", system.Operations);
        Assert.Equal("1.0.0", system.UninstallEntry!["DisplayVersion"]);
        Assert.Equal("off", system.PolicyRegistry.Get(@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode"));
        Assert.Equal(StepStatus.Failed, Run(new Installer(system, new InstallOptions("http://api.example", true, "x", null)).Steps[1]).Status);
    }

    [Fact]
    public void Uninstall_plan_puts_dns_back_and_keeps_or_removes_the_link()
    {
        var system = new DryRunSetupSystem();
        Install(system);
        // Adapter 7 is added after the install, so the backup holds nothing for it. Uninstall is
        // expected to reset it to automatic.
        system.Adapters.Add(new(7, "Ethernet", "IPv4", ["127.0.0.1"]));
        var outcomes = new Uninstaller(system, removeLink: false).Steps.ToDictionary(step => step.Id, Run);
        Assert.Equal(StepStatus.Skipped, outcomes["link"].Status);
        Assert.Equal(["192.168.1.1"], system.Adapters.Single(a => a.InterfaceIndex == 12 && a.Family == "IPv4").Servers);
        Assert.Contains("reset DNS on interface 7 to automatic", system.Operations);
        Assert.Null(system.UninstallEntry);
        Assert.Null(system.PolicyRegistry.Get(@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode"));

        var removing = new Uninstaller(system, removeLink: true).Steps.Single(step => step.Id == "link");
        Assert.Equal(StepStatus.Done, Run(removing).Status);
        Assert.Contains("delete directory " + system.DataDirectory, system.Operations);
    }

    static DryRunSetupSystem Installed(out string payload)
    {
        var system = new DryRunSetupSystem { Service = ServiceState.Running };
        system.UninstallEntry = new() { ["DisplayVersion"] = "0.9.0", ["InstallDate"] = "20260102" };
        system.Directories.Add(system.InstallDirectory);
        payload = Path.Combine(system.DataDirectory, "payload");
        system.Files.Add(Path.Combine(payload, "telreren-service.exe"));
        return system;
    }

    [Fact]
    public void Update_installs_over_a_copy_and_restores_it_when_a_step_fails()
    {
        var system = Installed(out var payload);
        // Exit codes checked here: 0 on success, 5 when a step fails and the backup is copied
        // back, 3 when Update is not set on a system with nothing installed.
        Assert.Equal(0, Program.Update(system, new SetupArguments { Update = true, PayloadDirectory = payload }));
        Assert.Contains(system.Operations, op => op.StartsWith("write " + Path.Combine(system.DataDirectory, "update.log")));

        var failing = Installed(out payload);
        // Only copies from the payload fail, so the restore from update-backup still goes through
        // and the service is expected to run again.
        failing.FailCopy = (source, _) => source == payload;
        Assert.Equal(5, Program.Update(failing, new SetupArguments { Update = true, PayloadDirectory = payload }));
        var backup = Path.Combine(failing.DataDirectory, "update-backup");
        Assert.Contains($"copy {backup}\\* -> {failing.InstallDirectory}", failing.Operations);
        Assert.Equal(ServiceState.Running, failing.Service);

        Assert.Equal(3, Program.Update(new DryRunSetupSystem(), new SetupArguments { PayloadDirectory = payload }));
    }

    [Fact]
    public void Maintenance_detects_an_installed_copy_and_describes_it()
    {
        Assert.False(Maintenance.Detect(new DryRunSetupSystem()).Present);
        var system = Installed(out _);
        system.Status = new ServiceStatusSnapshot { Paired = true };
        var copy = Maintenance.Detect(system);
        Assert.Equal(new InstalledCopy(true, "0.9.0", "20260102", true, true), copy);
        Strings.Language = "en";
        var text = MaintenanceForm.Describe(copy, Maintenance.ThisVersion());
        Assert.Contains("0.9.0", text);
        Assert.Contains("1.0.0", text);
        Assert.Contains(Strings.Get("maintenance.linked"), text);
    }

    [Fact]
    public void Filter_step_reports_why_sites_are_not_filtered()
    {
        // With no status the service is treated as not listening, and no DNS may be set.
        var quiet = new DryRunSetupSystem { Status = null };
        var (installer, outcomes) = Install(quiet);
        Assert.Equal((StepStatus.Warning, FilterProblem.NotListening), (outcomes["filter"].Status, installer.SitesProblem));
        Assert.DoesNotContain(quiet.Operations, op => op.StartsWith("set DNS"));

        // A service reporting a port other than the expected one gives OtherPort, with the port as
        // the detail.
        var other = new DryRunSetupSystem { Status = new ServiceStatusSnapshot { DnsPort = 5353, Age = TimeSpan.Zero } };
        (installer, _) = Install(other);
        Assert.Equal((FilterProblem.OtherPort, "5353"), (installer.SitesProblem, installer.SitesProblemDetail));

        (installer, outcomes) = Install(new DryRunSetupSystem(), filter: false);
        Assert.Equal((StepStatus.Skipped, FilterProblem.NotChosen), (outcomes["filter"].Status, installer.SitesProblem));

        // Adapter 14 fails its DNS change while 12 succeeds. The category flip to Public on 12 is
        // expected to be marked back to Private.
        var rigged = new Rigged(new DryRunSetupSystem(adapters: [new(12, "Wi-Fi", "IPv4", ["192.168.1.1"]), new(14, "Ethernet", "IPv4", ["10.0.0.1"])]));
        rigged.FailingDns.Add(14);
        rigged.Dry.NetworkCategories[12] = "Private";
        rigged.Dry.CategoriesAfterDnsChange[12] = "Public";
        (installer, outcomes) = Install(rigged);
        Assert.Equal((StepStatus.Warning, FilterProblem.SomeAdapters), (outcomes["filter"].Status, installer.SitesProblem));
        Assert.Contains("Ethernet", installer.SitesProblemDetail);
        Assert.Equal("Private", rigged.Dry.NetworkCategories[12]);
        Assert.Contains("mark network on interface 12 Private", rigged.Dry.Operations);
    }

    [Fact]
    public void Copy_is_retried_while_a_file_is_in_use()
    {
        var system = new DryRunSetupSystem();
        var failures = 2;
        // The first two copy attempts fail, so the step must retry at least three times to end
        // Done. When every attempt fails it must end Failed.
        system.FailCopy = (_, _) => failures-- > 0;
        Assert.Equal(StepStatus.Done, Install(system).Outcomes["copy"].Status);
        system.FailCopy = (_, _) => true;
        Assert.Equal(StepStatus.Failed, Install(system).Outcomes["copy"].Status);
    }

    [Fact]
    public void Models_step_warns_when_busy_failed_or_left_to_the_background()
    {
        var rigged = new Rigged(new DryRunSetupSystem());
        var model = new ModelEntry("text", "text-model", []);
        // A result built this way is expected to be reported as already running.
        rigged.Models = (_, _) => Task.FromResult(new ModelInstallResult(true, [], 0));
        Assert.Contains("already running", Install(rigged).Outcomes["models"].Detail);
        rigged.Models = (_, _) => Task.FromResult(new ModelInstallResult(false, [new ModelOutcome(model, false, false, "HTTP 404")], 0));
        var (installer, outcomes) = Install(rigged);
        Assert.Contains("text-model: HTTP 404", outcomes["models"].Detail);
        Assert.False(installer.ModelsReady);

        var dry = new DryRunSetupSystem();
        var skipping = new Installer(rigged, new InstallOptions("https://api.example", true, Program.DryRunPayload(dry), null));
        // The model task cancels SkipModels and then waits until its own token is cancelled. The
        // step must stop waiting and report a Warning that mentions the background.
        rigged.Models = async (_, token) => { skipping.SkipModels.Cancel(); await Task.Delay(-1, token); return null!; };
        var skipped = Run(skipping.Steps.Single(step => step.Id == "models"));
        Assert.Equal(StepStatus.Warning, skipped.Status);
        Assert.Contains("background", skipped.Detail);
    }
}
