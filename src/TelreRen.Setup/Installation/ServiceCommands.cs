/*
 * Builds the sc.exe argument lists that create, describe, set recovery for and delete the service
 * under Names.Service. The executable path is wrapped in quotes so a path with spaces stays one
 * binPath value.
 */
namespace TelreRen.Setup.Installation;

// The arguments used to register the service with sc.exe.
internal static class ServiceCommands
{
    // Resolved from the system folder.
    public static string Sc => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");

    public static IReadOnlyList<string> Create(string serviceExe) =>
    [
        "create", Names.Service, "binPath=", "\"" + serviceExe + "\"", "start=", "auto", "DisplayName=", "TelreRen",
    ];

    public static IReadOnlyList<string> Describe() =>
    [
        "description",
        Names.Service,
        Names.ServiceDescription,
    ];

    /// <summary>
    /// reset=86400 sets the failure count back to zero after a day. The actions restart after 60 s,
    /// then 60 s, then 600 s.
    /// </summary>
    public static IReadOnlyList<string> Failure() =>
    [
        "failure",
        Names.Service,
        "reset=",
        "86400",
        "actions=",
        "restart/60000/restart/60000/restart/600000",
    ];

    public static IReadOnlyList<string> FailureFlag() => ["failureflag", Names.Service, "1"];

    public static IReadOnlyList<string> Delete() => ["delete", Names.Service];
}
