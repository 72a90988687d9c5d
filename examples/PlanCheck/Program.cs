// Reads a plan document and prints what the agent core decides for a few host names and apps.
// dotnet run --project examples/PlanCheck [-- plan.json]
using System.Text.Json;
using TelreRen.Agent.Core;

var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "plan.json");
using var document = JsonDocument.Parse(File.ReadAllText(path));
var plan = EnforcementPlan.Parse(document.RootElement);

foreach (var host in new[] { "www.casino.example", "www.google.com", "youtube.com", "dns.google", "example.org" })
{
    var verdict = DomainPolicy.Evaluate(host, plan.Web);
    Console.WriteLine($"{host,-22} {verdict.Action.ToWire(),-8} {verdict.Reason.ToWire()} {verdict.Target}");
}

foreach (var (app, minutes) in new[] { ("game.exe", 30), ("game.exe", 60), ("torrent.exe", 0), ("notepad.exe", 0) })
{
    var decision = EnforcementEngine.Decide(plan, app, minutes);
    Console.WriteLine($"{app,-12} {minutes,3} min  {decision.Reason,-12} {EnforcementEngine.Explain(decision, app)}");
}
