using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelreRen.Tests;

/// <summary>Runs the stand-in server (stubs/TelreRenApi, built beside the tests) on a free loopback port.</summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent!;
        // Takes the first TelreRenApi.dll found under bin, whatever configuration built it.
        var dll = Directory.GetFiles(Path.Combine(directory.FullName, "stubs", "TelreRenApi", "bin"), "TelreRenApi.dll", SearchOption.AllDirectories)[0];
        // Port 0 lets the system pick a free port. The listener is stopped so the server can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --files \"{Files}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        // Waits up to about 10 seconds (100 tries, 100 ms apart) for /health. Refused connections
        // during start-up arrive wrapped in AggregateException.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                if (http.GetAsync(Url + "/health").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException)
            {
            }

            Thread.Sleep(100);
        }

        throw new InvalidOperationException("the stub server did not start");
    }

    public string Url { get; }

    /// <summary>The folder the stub serves under /files.</summary>
    public string Files { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telreren-files-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Plays the parent: confirms a claim token and returns the device id.</summary>
    public string Confirm(string claimToken) => Call(HttpMethod.Post, "/parent/pairing/" + claimToken + "/confirm").Split('"')[3];

    public string Call(HttpMethod method, string path, string? json = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(method, Url + path) { Content = json is null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
        using var response = http.SendAsync(request).Result;
        // Throws on any status that is not a success.
        return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
