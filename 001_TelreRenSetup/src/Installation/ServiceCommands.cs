namespace TelreRen.Setup.Installation;

// The arguments used to register the service with sc.exe.
internal static class ServiceCommands
{
    // Resolved from the system folder.
    public static string Sc => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");

    public static IReadOnlyList<string> Create(string serviceExe) =>
    [
        "create", "TelreRen", "binPath=", "\"" + serviceExe + "\"", "start=", "auto", "DisplayName=", "TelreRen",
    ];

    public static IReadOnlyList<string> Describe() =>
    [
        "description",
        "TelreRen",
        "TelreRen parental supervision. Applies the rules a parent set, and reports activity to them.",
    ];

    public static IReadOnlyList<string> Failure() =>
    [
        "failure",
        "TelreRen",
        "reset=",
        "86400",
        "actions=",
        "restart/60000/restart/60000/restart/600000",
    ];

    public static IReadOnlyList<string> FailureFlag() => ["failureflag", "TelreRen", "1"];

    public static IReadOnlyList<string> Delete() => ["delete", "TelreRen"];
}
