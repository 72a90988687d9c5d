using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TelreRen.Agent.Core;
using TelreRen.Agent.Windows;
using TelreRen.Setup.Installation;
using TelreRen.Setup.UI;

namespace TelreRen.Setup;

internal static class Program
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string? replacement, int flags);

    [STAThread]
    private static int Main(string[] args)
    {
        var options = SetupArguments.Parse(args);
        if (options.Language is { } language)
        {
            Strings.Language = language;
        }

        if (options.SelfTest)
        {
            return SelfTest.Run(options.Output);
        }

        // An update is run by an installed helper, so it carries no window at all and logs
        // rather than shows; it has to run elevated, which the helper already is.
        if (options.Update)
        {
            return Update(new WindowsSetupSystem(), options);
        }

        ApplicationConfiguration.Initialize();

        ISetupSystem system = options.DryRun
            ? new DryRunSetupSystem(null, null)
            : new WindowsSetupSystem();

        if (!system.IsAdministrator)
        {
            MessageBox.Show(Strings.Get("error.notAdmin"), Strings.Get("app.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        if (options.Uninstall)
        {
            return Uninstall(system, options);
        }

        var repair = false;
        var maintenance = Maintenance.Detect(system);
        if (maintenance.Present)
        {
            using var dialog = new MaintenanceForm(maintenance, Maintenance.ThisVersion(), !system.IsReal);
            dialog.ShowDialog();
            switch (dialog.Choice)
            {
                case MaintenanceChoice.Cancel:
                    return 0;
                case MaintenanceChoice.Uninstall:
                    return Uninstall(system, options);
                default:
                    repair = true;
                    break;
            }
        }

        var payload = options.DryRun && options.PayloadDirectory is null
            ? DryRunPayload((DryRunSetupSystem)system)
            : Payload.Locate(options.PayloadDirectory);

        try
        {
            var context = new WizardContext
            {
                System = system,
                PayloadDirectory = payload,
                SetupExecutable = Environment.ProcessPath,
                SetupSigned = HasSignature(Environment.ProcessPath),
                Repair = repair,
            };
            if (options.ApiUrl is { } apiUrl)
            {
                context.ApiUrl = apiUrl;
            }

            if (payload is null)
            {
                MessageBox.Show(Strings.Get("error.noPayload"), Strings.Get("app.title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            Application.Run(new WizardForm(context));
            return 0;
        }
        finally
        {
            if (!options.DryRun)
            {
                Payload.Cleanup(payload);
            }
        }
    }

    internal static bool HasSignature(string? path)
    {
        if (path is null || !File.Exists(path))
        {
            return false;
        }

        try
        {
            using var certificate = X509Certificate.CreateFromSignedFile(path);
            return true;
        }
        catch (CryptographicException)
        {
            // Unsigned is not an error: development builds are unsigned, the installed copy
            // is signed and the point is to warn about the one that is not.
            return false;
        }
    }

    internal static string DryRunPayload(DryRunSetupSystem system)
    {
        var root = Path.Combine(system.DataDirectory, "payload");
        system.Files.Add(Path.Combine(root, Names.ServiceExe));
        system.Files.Add(Path.Combine(system.InstallDirectory, Names.SessionExe));
        return root;
    }

    private static int Uninstall(ISetupSystem system, SetupArguments options)
    {
        var running = Environment.ProcessPath;
        // The copy that is running lives in the folder it would delete, so the uninstaller
        // runs from a copy it removed from there, and removes itself once it is anywhere else.
        if (system.IsReal
            && !options.Relaunched
            && running is not null
            && running.StartsWith(system.InstallDirectory.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            var copy = Path.Combine(Path.GetTempPath(), $"TelreRenSetup-uninstall-{Guid.NewGuid():N}.exe");
            File.Copy(running, copy);
            var info = new ProcessStartInfo(copy) { UseShellExecute = false };
            info.ArgumentList.Add("/uninstall");
            info.ArgumentList.Add("--relaunched");
            if (options.Language is { } language)
            {
                info.ArgumentList.Add("lang=" + language);
            }

            Process.Start(info)?.Dispose();
            return 0;
        }

        Application.Run(new UninstallForm(system));
        if (system.IsReal && options.Relaunched && running is not null)
        {
            MoveFileEx(running, null, 0x4 /* MOVEFILE_DELAY_UNTIL_REBOOT */);
        }

        return 0;
    }

    /// <summary>
    /// Installs this setup's payload over an existing installation. A failure after the stop step
    /// starts the previous version again from a backup made before it, so a broken update leaves
    /// the child with the product it had rather than with nothing.
    /// </summary>
    internal static int Update(ISetupSystem system, SetupArguments options)
    {
        var log = new List<string> { $"{DateTime.Now:O} update to {Maintenance.ThisVersion()}" };
        var logPath = Path.Combine(system.DataDirectory, "update.log");

        int Finish(int code, string line)
        {
            log.Add(line);
            try
            {
                system.WriteFile(logPath, string.Join(Environment.NewLine, log) + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return code;
        }

        if (!system.IsAdministrator)
        {
            return Finish(2, "not elevated");
        }

        if (!Maintenance.Detect(system).Present)
        {
            return Finish(3, "TelreRen is not installed here; an update never installs from scratch");
        }

        var payload = Payload.Locate(options.PayloadDirectory);
        if (payload is null)
        {
            return Finish(4, "this setup carries no payload");
        }

        // A file in use fails this step cleanly; killing the service or the helper to get past it
        // would be wrong, because an update is run until the work is done and not between them.
        var installed = Path.Combine(system.InstallDirectory, Names.ServiceExe);
        var installedVersion = typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        if (system.IsReal && installedVersion is not null && File.Exists(installed))
        {
            var installedBuild = FileVersionInfo.GetVersionInfo(installed).FileVersion;
            if (installedBuild is not null && UpdateDecision.Compare(installedBuild, installedVersion) > 0)
            {
                Payload.Cleanup(payload);
                return Finish(6, $"refusing to replace {installedBuild} with older {installedVersion}");
            }
        }

        var backup = Path.Combine(system.DataDirectory, "update-backup");
        try
        {
            try
            {
                if (system.DirectoryExists(backup))
                {
                    system.DeleteDirectory(backup);
                }

                if (system.IsReal)
                {
                    if (!PrivateStore.Secure(backup) || !PrivateStore.IsPrivate(backup))
                    {
                        return Finish(8, "the backup folder could not be made private");
                    }
                }

                if (system.DirectoryExists(system.InstallDirectory))
                {
                    system.CopyDirectory(system.InstallDirectory, backup);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return Finish(8, "no backup could be made, so nothing was changed: " + error.Message);
            }

            var api = system.IsReal
                ? Environment.GetEnvironmentVariable(Names.ApiVariable, EnvironmentVariableTarget.Machine)
                : null;
            api ??= "https://telreren-api.example";

            var dnsBefore = system.FileExists(Path.Combine(system.DataDirectory, DnsBackup.FileName));
            var installer = new Installer(
                system,
                new InstallOptions(
                    api,
                    dnsBefore,
                    payload,
                    Environment.ProcessPath,
                    Maintenance.ThisVersion()),
                log.Add);

            var steps = installer.Steps.Where(step => step.Id != "models").Concat(installer.Steps.Where(step => step.Id == "models"));

            var stopped = false;
            foreach (var step in steps)
            {
                var outcome = step.Run(CancellationToken.None).GetAwaiter().GetResult();
                log.Add($"{step.Id}: {outcome.Status} {outcome.Detail}");
                stopped |= step.Id == "stop";
                if (step.Id == "stop" && outcome.Status != StepStatus.Failed)
                {
                    if (HeldFile(system) is { } held)
                    {
                        // The product is still open, and nothing has been replaced yet, so the
                        // same installation is started again before the update gives up.
                        log.Add($"{held} is held open; the installed version is started again unchanged");
                        StartAgain(installer, log);
                        return Finish(7, "an installed file is in use");
                    }
                }

                if (outcome.Status == StepStatus.Failed)
                {
                    if (stopped)
                    {
                        Restore(system, installer, backup, log);
                    }

                    return Finish(5, "stopped at " + step.Id);
                }
            }

            if (system.DirectoryExists(backup))
            {
                system.DeleteDirectory(backup);
            }

            return Finish(0, "updated");
        }
        finally
        {
            Payload.Cleanup(payload);
        }
    }

    private static void Restore(ISetupSystem system, Installer installer, string backup, List<string> log)
    {
        // The files go back first and the services last, or a product that is still open
        // rewrites the files that were just put back while they are being put back.
        foreach (var step in installer.Steps.Where(step => step.Id == "stop"))
        {
            var outcome = step.Run(CancellationToken.None).GetAwaiter().GetResult();
            log.Add($"restore stop: {outcome.Status} {outcome.Detail}");
        }

        if (!system.DirectoryExists(backup))
        {
            log.Add("restore: no backup");
        }
        else if (!system.IsReal)
        {
            system.CopyDirectory(backup, system.InstallDirectory);
        }
        else
        {
            // One file that cannot be removed must not stop the rest coming back.
            var problems = 0;
            foreach (var file in Directory.EnumerateFiles(backup, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(system.InstallDirectory, Path.GetRelativePath(backup, file));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    system.CopyFile(file, destination);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    problems++;
                    log.Add("restore " + destination + ": " + error.Message);
                }
            }

            log.Add(problems == 0 ? "previous files restored" : $"previous files restored except {problems}");
        }

        StartAgain(installer, log);
    }

    /// <summary>
    /// Starts the installed service and helper again. A failure stays in the log.
    /// </summary>
    private static void StartAgain(Installer installer, List<string> log)
    {
        foreach (var step in installer.Steps.Where(step => step.Id is "service" or "helper"))
        {
            var outcome = step.Run(CancellationToken.None).GetAwaiter().GetResult();
            log.Add($"start again {step.Id}: {outcome.Status} {outcome.Detail}");
        }
    }

    /// <summary>
    /// The first file in the installation that will not open for reading while nothing else
    /// ought to be holding the product open.
    /// </summary>
    internal static string? HeldFile(ISetupSystem system)
    {
        if (!system.IsReal || !system.DirectoryExists(system.InstallDirectory))
        {
            return null;
        }

        foreach (var file in Directory.EnumerateFiles(system.InstallDirectory, "*", SearchOption.AllDirectories))
        {
            try
            {
                using var handle = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return file;
            }
        }

        return null;
    }
}
