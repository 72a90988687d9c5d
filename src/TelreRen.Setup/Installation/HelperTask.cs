using System.Security;
using System.Text;

namespace TelreRen.Setup.Installation;

// The Task Scheduler task that launches the helper on every interactive logon.
//
// It runs as the built-in Users group, with no secrets stored and no
// scheduled account credentials. LeastPrivilege runs it with the user's
// standard (not elevated) token.
internal static class HelperTask
{
    /// <summary>
    /// Create, Run, Delete and Query all find the task by this name. A task registered under an
    /// older name is no longer reached.
    /// </summary>
    public const string Name = "TelreRen desktop helper";

    /// <summary>
    /// The full path is used so another schtasks.exe earlier on PATH is not run.
    /// </summary>
    public static string Schtasks => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");

    // The task's XML, as the Task Scheduler schema defines it. Returns the
    // contents; the file is written as UTF-16.
    public static string Xml(string helperExe) =>
        $$$"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <RegistrationInfo>
            <Description>Applies TelreRen rules on the desktop of whoever is signed in.</Description>
          </RegistrationInfo>
          <Triggers>
            <LogonTrigger>
              <Enabled>true</Enabled>
            </LogonTrigger>
          </Triggers>
          <Principals>
            <Principal id="Author">
              <GroupId>S-1-5-32-545</GroupId>
              <RunLevel>LeastPrivilege</RunLevel>
            </Principal>
          </Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <AllowStartOnDemand>true</AllowStartOnDemand>
            <Enabled>true</Enabled>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
            <RestartOnFailure>
              <Interval>PT1M</Interval>
              <Count>3</Count>
            </RestartOnFailure>
          </Settings>
          <Actions Context="Author">
            <Exec>
              <Command>{{{SecurityElement.Escape(helperExe)}}}</Command>
            </Exec>
          </Actions>
        </Task>
        """;

    /// <summary>
    /// This must match the encoding="UTF-16" declaration in Xml. The Users group SID there lets the
    /// task run for any signed-in user.
    /// </summary>
    public static Encoding FileEncoding => Encoding.Unicode; // UTF-16, as Task Scheduler expects

    // The schtasks arguments such a task is created with. /F overwrites a task
    // left over from an earlier install.
    public static IReadOnlyList<string> Create(string xmlPath) =>
    [
        "/Create", "/TN", Name, "/XML", xmlPath, "/F",
    ];

    /// <summary>
    /// This starts the helper now rather than at the next logon.
    /// </summary>
    public static IReadOnlyList<string> Run() => ["/Run", "/TN", Name];

    /// <summary>
    /// /F skips the confirmation prompt, which nothing would answer.
    /// </summary>
    public static IReadOnlyList<string> Delete() => ["/Delete", "/TN", Name, "/F"];

    /// <summary>
    /// This fails when no task by this name is registered.
    /// </summary>
    public static IReadOnlyList<string> Query() => ["/Query", "/TN", Name];
}
