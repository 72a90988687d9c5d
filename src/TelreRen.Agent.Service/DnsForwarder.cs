using System.Net;
using System.Net.Sockets;
using TelreRen.Agent.Core;
using TelreRen.Setup.Installation;

namespace TelreRen.Agent.Windows;

/// <summary>
/// The site filter: a DNS resolver on 127.0.0.1 (and [::1] when it can) that answers each query from the plan's
/// web rules. Blocked names get a refusal, rewritten ones a CNAME with the target's addresses, and the rest the
/// upstream's own reply. Without a plan (not linked) every query goes upstream unchanged.
/// </summary>
public sealed class DnsForwarder(AgentHost host, IReadOnlyList<IPEndPoint> upstreams) : IAsyncDisposable
{
    private static readonly TimeSpan UpstreamTimeout = TimeSpan.FromSeconds(2);
    private readonly List<UdpClient> _sockets = [];
    private readonly CancellationTokenSource _stop = new();

    public int Port { get; private set; }

    public bool ListeningIPv6 { get; private set; }

    /// <summary>The servers the computer used before TelreRen: the non-loopback addresses in dns-before-telreren.json.</summary>
    public static IReadOnlyList<IPEndPoint> RecordedUpstreams(string dataDirectory) =>
        DnsBackup.Read(Path.Combine(dataDirectory, DnsBackup.FileName))
            .SelectMany(adapter => adapter.Servers)
            .Select(server => IPAddress.TryParse(server, out var address) ? address : null)
            .Where(address => address is not null && !IPAddress.IsLoopback(address))
            .Distinct()
            .Select(address => new IPEndPoint(address!, 53))
            .ToList();

    public int Start(int port)
    {
        var first = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _sockets.Add(first);
        Port = ((IPEndPoint)first.Client.LocalEndPoint!).Port;
        try
        {
            _sockets.Add(new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, Port)));
            ListeningIPv6 = true;
        }
        catch (SocketException)
        {
            ListeningIPv6 = false;
        }

        foreach (var socket in _sockets) _ = ServeAsync(socket);
        return Port;
    }

    private async Task ServeAsync(UdpClient socket)
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try { request = await socket.ReceiveAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException) { return; }
            catch (SocketException) { continue; }

            _ = Task.Run(async () =>
            {
                var reply = await AnswerAsync(request.Buffer).ConfigureAwait(false);
                if (reply is not null) await socket.SendAsync(reply, request.RemoteEndPoint, _stop.Token).ConfigureAwait(false);
            });
        }
    }

    /// <summary>The reply to one message, or null when it deserves none.</summary>
    public async Task<byte[]?> AnswerAsync(byte[] message)
    {
        var query = DnsWire.ParseQuery(message);
        if (query is null || !query.IsStandardQuery) return null;
        if (query.Question is null) return DnsWire.BuildRefusal(query, DnsWire.RcodeFormErr);
        if (host.Plan is not { } plan) return await UpstreamAsync(message).ConfigureAwait(false) ?? DnsWire.BuildRefusal(query, DnsWire.RcodeServFail);

        var verdict = DomainPolicy.Evaluate(query.Question.Name, plan.Web);
        switch (verdict.Action)
        {
            case DomainAction.Block:
                return DnsWire.BuildRefusal(query);
            case DomainAction.Rewrite:
                var target = await UpstreamAsync(DnsWire.BuildQuestion(query.TransactionId, verdict.Target!, query.Question.QType)).ConfigureAwait(false);
                return target is null
                    ? DnsWire.BuildCname(query, verdict.Target!)
                    : DnsWire.BuildCnameWithAddresses(query, verdict.Target!, target);
            default:
                var relayed = await UpstreamAsync(message).ConfigureAwait(false);
                return relayed ?? DnsWire.BuildRefusal(query, DnsWire.RcodeServFail);
        }
    }

    /// <summary>The first upstream reply to the message, or null when no upstream answers in time.</summary>
    private async Task<byte[]?> UpstreamAsync(byte[] message)
    {
        foreach (var upstream in upstreams)
        {
            using var client = new UdpClient(upstream.AddressFamily);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(UpstreamTimeout);
            try
            {
                await client.SendAsync(message, upstream, timeout.Token).ConfigureAwait(false);
                return (await client.ReceiveAsync(timeout.Token).ConfigureAwait(false)).Buffer;
            }
            catch (Exception error) when (error is OperationCanceledException or SocketException)
            {
            }
        }

        return null;
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        foreach (var socket in _sockets) socket.Dispose();
        _sockets.Clear();
        return ValueTask.CompletedTask;
    }
}
