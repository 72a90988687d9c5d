using System.Text.Json;
using Microsoft.Win32;

namespace TelreRen.Agent.Windows;

/// <summary>Machine policy values under HKLM: a value is a string or a number, and null when it is not set.</summary>
public interface IPolicyRegistry
{
    object? Get(string key, string name);
    void Set(string key, string name, object value);
    void Delete(string key, string name);
}

public sealed class InMemoryPolicyRegistry : IPolicyRegistry
{
    public Dictionary<(string Key, string Name), object> Values { get; } = new();
    public object? Get(string key, string name) => Values.TryGetValue((key, name), out var value) ? value : null;
    public void Set(string key, string name, object value) => Values[(key, name)] = value;
    public void Delete(string key, string name) => Values.Remove((key, name));
}

/// <summary>The real policy store: HKEY_LOCAL_MACHINE, where the browsers read their machine policies.</summary>
public sealed class RegistryPolicyRegistry : IPolicyRegistry
{
    public object? Get(string key, string name)
    {
        using var opened = Registry.LocalMachine.OpenSubKey(key);
        return opened?.GetValue(name);
    }

    public void Set(string key, string name, object value)
    {
        using var opened = Registry.LocalMachine.CreateSubKey(key);
        opened.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
    }

    public void Delete(string key, string name)
    {
        using var opened = Registry.LocalMachine.OpenSubKey(key, writable: true);
        opened?.DeleteValue(name, throwOnMissingValue: false);
    }
}

public sealed record PolicyValue(string Browser, string Key, string Name, object Value);

/// <summary>
/// Sets the browsers' machine policies that the filter needs, and records each value it replaced: the
/// installer's changes in one file, the service's in another, so that uninstall can put both back.
/// </summary>
public sealed class BrowserPolicyManager(IPolicyRegistry registry, string installerRecord, string serviceRecord, Action<string>? log = null)
{
    private const string Chrome = @"SOFTWARE\Policies\Google\Chrome";
    private const string Edge = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string Firefox = @"SOFTWARE\Policies\Mozilla\Firefox";

    /// <summary>The browsers' own encrypted DNS, which would go around the site filter.</summary>
    public static readonly IReadOnlyList<PolicyValue> EncryptedDnsPolicies =
    [
        new("chrome", Chrome, "DnsOverHttpsMode", "off"),
        new("edge", Edge, "DnsOverHttpsMode", "off"),
        new("firefox", Firefox + @"\DNSOverHTTPS", "Enabled", 0),
        new("firefox", Firefox + @"\DNSOverHTTPS", "Locked", 1),
    ];

    /// <summary>Private windows, which the plan's block_private_browsing turns off.</summary>
    public static readonly IReadOnlyList<PolicyValue> PrivateWindowPolicies =
    [
        new("chrome", Chrome, "IncognitoModeAvailability", 1),
        new("edge", Edge, "InPrivateModeAvailability", 1),
        new("firefox", Firefox, "DisablePrivateBrowsing", 1),
    ];

    private sealed record Recorded(string Browser, string Key, string Name, string? Text, int? Number);

    /// <summary>The browsers whose private-window policy the service holds set.</summary>
    public IReadOnlyList<string> Current => Read(serviceRecord).Select(item => item.Browser).Distinct().ToList();

    public void ApplyForInstaller(IReadOnlyList<PolicyValue> policies) => Apply(installerRecord, policies);

    /// <summary>The plan's rule: true turns private windows off, false puts back what the service replaced, and a
    /// plan without the rule leaves the browsers as they are.</summary>
    public void ApplyPrivateBrowsing(bool? block)
    {
        if (block == true) Apply(serviceRecord, PrivateWindowPolicies);
        else if (block == false) Restore(serviceRecord);
    }

    /// <summary>Puts back every value either record holds; returns how many.</summary>
    public int RestoreEverythingRecorded() => Restore(serviceRecord) + Restore(installerRecord);

    private void Apply(string recordPath, IReadOnlyList<PolicyValue> policies)
    {
        var record = Read(recordPath);
        foreach (var policy in policies)
        {
            // The first value recorded is what was there before TelreRen; a later run must not record its own.
            if (!record.Any(item => item.Key == policy.Key && item.Name == policy.Name))
            {
                var before = registry.Get(policy.Key, policy.Name);
                record.Add(new Recorded(policy.Browser, policy.Key, policy.Name, before as string, before as int?));
            }
            registry.Set(policy.Key, policy.Name, policy.Value);
            log?.Invoke($"{policy.Browser}: {policy.Name} set to {policy.Value}.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(recordPath)!);
        File.WriteAllText(recordPath, JsonSerializer.Serialize(record));
    }

    private int Restore(string recordPath)
    {
        var record = Read(recordPath);
        foreach (var item in record)
        {
            if (item.Text is not null) registry.Set(item.Key, item.Name, item.Text);
            else if (item.Number is { } number) registry.Set(item.Key, item.Name, number);
            else registry.Delete(item.Key, item.Name);
            log?.Invoke($"{item.Browser}: {item.Name} put back.");
        }
        if (File.Exists(recordPath)) File.Delete(recordPath);
        return record.Count;
    }

    private static List<Recorded> Read(string recordPath) =>
        File.Exists(recordPath) ? JsonSerializer.Deserialize<List<Recorded>>(File.ReadAllText(recordPath)) ?? [] : [];
}
