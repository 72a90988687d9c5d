// Stand-in for the TelreRen server (not the real one): the device API of ../shared/DESIGN.md, kept in memory,
// plus the few calls the parent's phone makes, so that linking, plans, monitoring and alerts can be run here.
// Start: dotnet run --project stubs/TelreRenApi -- --urls http://127.0.0.1:5080 [--files DIR]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var pairings = new ConcurrentDictionary<string, Claim>();
var devices = new ConcurrentDictionary<string, Device>();
var files = app.Configuration["files"];

static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

// The device a request's bearer token names: 401 when the server does not know it, 410 once a parent released it.
(Device? Device, IResult? Refusal) Authorised(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    var device = header.StartsWith("Bearer ", StringComparison.Ordinal)
        ? devices.Values.FirstOrDefault(item => item.Token == header["Bearer ".Length..])
        : null;
    if (device is null) return (null, Detail(401, "device not recognised"));
    return device.Released ? (null, Detail(410, "released by a parent")) : (device, null);
}

app.MapGet("/health", () => Results.Json(new { status = "ok" }));

app.MapPost("/v1/pairing", () =>
{
    var claim = new Claim(Secret(), DateTimeOffset.UtcNow.AddMinutes(10));
    pairings[claim.Token] = claim;
    return Results.Json(new { claim_token = claim.Token, qr_url = "telreren://pair?token=" + claim.Token, expires_in = 600 });
});

app.MapGet("/v1/pairing/{token}", (string token) =>
{
    if (!pairings.TryGetValue(token, out var claim) || claim.Expires < DateTimeOffset.UtcNow)
        return Detail(404, "unknown or expired code");
    return claim.Device is { } device
        ? Results.Json(new { state = "confirmed", device_id = device.Id, device_token = device.Token })
        : Results.Json(new { state = "waiting" });
});

app.MapGet("/v1/device", (HttpRequest request) =>
    Authorised(request) is ({ } device, null) ? Results.Json(new { device_id = device.Id }) : Authorised(request).Refusal!);

app.MapGet("/v1/device/plan", (HttpRequest request) =>
    Authorised(request) is ({ } device, null) ? Results.Json(device.Plan) : Authorised(request).Refusal!);

app.MapGet("/v1/device/monitoring", (HttpRequest request) =>
    Authorised(request) is ({ } device, null) ? Results.Json(device.Monitoring) : Authorised(request).Refusal!);

// An upload is stored for every envelope sealed to a key the monitoring state names; the others are refused.
app.MapPost("/v1/device/alerts", (HttpRequest request, JsonObject upload) =>
{
    if (Authorised(request) is not ({ } device, null)) return Authorised(request).Refusal!;
    var keys = (device.Monitoring["recipients"] as JsonArray ?? []).Select(item => (string?)item?["key_id"]).ToHashSet();
    var envelopes = (upload["envelopes"] as JsonArray ?? []).Select(item => (string?)item?["key_id"]).ToList();
    var refused = envelopes.Where(key => !keys.Contains(key)).ToList();
    lock (device.Alerts) device.Alerts.Add(upload);
    return Results.Json(new { stored = envelopes.Count - refused.Count, refused_keys = refused, push_sent = false });
});

app.MapPost("/v1/device/context-requests/{id}/unavailable", (HttpRequest request, string id) =>
{
    if (Authorised(request) is not ({ } device, null)) return Authorised(request).Refusal!;
    lock (device.Alerts) device.Alerts.Add(new JsonObject { ["context_request_id"] = id, ["unavailable"] = true });
    return Results.NoContent();
});

// The parent's phone.
app.MapPost("/parent/pairing/{token}/confirm", (string token) =>
{
    if (!pairings.TryGetValue(token, out var claim) || claim.Expires < DateTimeOffset.UtcNow)
        return Detail(404, "unknown or expired code");
    claim.Device ??= devices.GetOrAdd(Secret(), id => new Device(id, Secret()));
    return Results.Json(new { device_id = claim.Device.Id });
});

app.MapPut("/parent/devices/{id}/plan", (string id, JsonObject plan) =>
    Change(id, device => device.Plan = plan));

app.MapPut("/parent/devices/{id}/monitoring", (string id, JsonObject monitoring) =>
    Change(id, device => device.Monitoring = monitoring));

app.MapDelete("/parent/devices/{id}", (string id) => Change(id, device => device.Released = true));

app.MapGet("/parent/devices/{id}/alerts", (string id) =>
{
    if (!devices.TryGetValue(id, out var device)) return Detail(404, "unknown device");
    lock (device.Alerts) return Results.Json(device.Alerts);
});

// Model downloads, from the folder given with --files.
app.MapGet("/files/{**path}", (string path) =>
{
    if (files is null) return Detail(404, "no --files folder");
    var root = Path.GetFullPath(files);
    var full = Path.GetFullPath(Path.Combine(root, path));
    return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)
        ? Results.File(full, "application/octet-stream")
        : Detail(404, "no such file");
});

IResult Change(string id, Action<Device> change)
{
    if (!devices.TryGetValue(id, out var device)) return Detail(404, "unknown device");
    change(device);
    return Results.NoContent();
}

app.Run();

sealed class Claim(string token, DateTimeOffset expires)
{
    public string Token { get; } = token;
    public DateTimeOffset Expires { get; } = expires;
    public Device? Device { get; set; }
}

sealed class Device(string id, string token)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public bool Released { get; set; }
    public JsonObject Plan { get; set; } = [];
    public JsonObject Monitoring { get; set; } = [];
    public List<JsonObject> Alerts { get; } = [];
}
