using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TelreRen.Agent.Core;
using TelreRen.Agent.Service;
using TelreRen.Agent.Windows;

// The agent's service: the Windows service "TelreRen" under the service manager, a console program otherwise.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "TelreRen");

var data = AgentSettings.DataDirectory;
builder.Services.AddSingleton(_ => AgentSettings.Load());
// On Windows the policies go to the registry, elsewhere to memory. The two files under the data
// directory keep apart the policies found before the agent and those the service set.
builder.Services.AddSingleton(_ => new BrowserPolicyManager(
    OperatingSystem.IsWindows() ? new RegistryPolicyRegistry() : new InMemoryPolicyRegistry(),
    Path.Combine(data, "browser-policies-before-telreren.json"),
    Path.Combine(data, "browser-policies-set-by-service.json")));
builder.Services.AddSingleton(services =>
{
    var settings = services.GetRequiredService<AgentSettings>();
    var browsers = services.GetRequiredService<BrowserPolicyManager>();
    var host = new AgentHost(settings.Api, settings: settings);
    // A null plan switches private-browsing blocking off rather than leaving the last setting in
    // place.
    host.PlanApplied += plan => browsers.ApplyPrivateBrowsing(plan is null ? false : plan.Web.BlockPrivateBrowsing);
    return host;
});
builder.Services.AddSingleton(services => new DnsForwarder(services.GetRequiredService<AgentHost>(), DnsForwarder.RecordedUpstreams(data)));
builder.Services.AddSingleton(services => new SessionPolicyServer(services.GetRequiredService<AgentHost>()));
builder.Services.AddSingleton<IBrowserTextSafety>(services => new TextSafety(services.GetRequiredService<AgentHost>(), TextSafety.LocalStore(data)));
builder.Services.AddSingleton(services => new TextSafetyPipeServer(services.GetRequiredService<IBrowserTextSafety>()));
builder.Services.AddHostedService<AgentWorker>();
builder.Services.AddHostedService<ModelSelfHeal>();
builder.Services.AddHostedService<ServiceStatusWriter>();

builder.Build().Run();
