/*
 * Runs a series of named checks against the setup's strings, wizard pages, uninstall window, QR
 * rendering and the install and uninstall plans, using dry-run systems, and collects a PASS or
 * FAIL line for each in one report. A check is a function that returns null on success or a
 * failure message. The install and uninstall plan checks share one DryRunSetupSystem, so the
 * uninstall runs against the state the install left behind. The report goes to the console and,
 * when a path is given, to a file, and the exit code is 0 only when no check failed.
 */
using System.Runtime.InteropServices;
using System.Text;
using TelreRen.Setup.Installation;
using TelreRen.Setup.UI;

namespace TelreRen.Setup;

/// <summary>
/// `--self-test`: runs the complete setup against a dry-run system (nothing on this computer is changed) and
/// writes the log to the console and, when given, to a file.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Passing -1 to the Win32 AttachConsole attaches to the parent process's console; its return
    /// value is ignored here.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    public static int Run(string? outputFile)
    {
        // Everything is buffered here and written only at the end, so step lines logged inside a
        // check appear before that check's own PASS or FAIL line.
        var report = new StringBuilder();
        var failures = 0;
        if (!Console.IsOutputRedirected && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // A GUI-subsystem executable has no console of its own; attach to the parent process so `--self-test`
            // prints to the terminal the test runner reads. Redirected output (CI) still goes to the file alone.
            AttachConsole(-1);
        }

        void Line(string text)
        {
            report.AppendLine(text);
        }

        // An exception thrown by a check is caught and its type name and message become the
        // failure text, so a throwing check counts as a failure and the remaining checks still
        // run.
        void Check(string name, Func<string?> check)
        {
            string? failure;
            try
            {
                failure = check();
            }
            catch (Exception exception)
            {
                failure = exception.GetType().Name + ": " + exception.Message;
            }

            if (failure is null)
            {
                Line("PASS  " + name);
                return;
            }

            failures++;
            Line("FAIL  " + name + ": " + failure);
        }

        Line("TelreRen setup self-test (dry run: nothing on this computer is changed)");
        Line("  payload embedded in this build: " + (Payload.Embedded ? "yes" : "no (development build)"));
        Line(string.Empty);

        Check("strings: English and Turkish have the same keys", () =>
        {
            // Builds the keys missing from either side: if English has "a", "b" and Turkish has
            // "a", "c", the failure text is "b, c".
            var missing = Strings.English.Keys.Except(Strings.Turkish.Keys).Concat(Strings.Turkish.Keys.Except(Strings.English.Keys)).ToArray();
            return missing.Length == 0 ? null : string.Join(", ", missing);
        });

        // Strings.Language is shared state that each loop pass overwrites, so it is saved here and
        // restored after the loop.
        var previousLanguage = Strings.Language;
        foreach (var language in new[] { "en", "tr" })
        {
            Strings.Language = language;
            Check("wizard pages build (" + language + ")", () =>
            {
                var system = new DryRunSetupSystem();
                var context = new WizardContext { System = system, PayloadDirectory = Program.DryRunPayload(system) };
                using var wizard = new WizardForm(context);
                // Reading Handle forces the native window to be created.
                _ = wizard.Handle;
                foreach (var page in wizard.Pages)
                {
                    _ = page.Handle; // creating each page proves its layout has no bad control values
                    // A lookup that returns the key itself is treated as having no text for that
                    // key.
                    if (Strings.Get(page.TitleKey) == page.TitleKey)
                    {
                        return "page " + page.GetType().Name + " has no title text";
                    }
                }

                // The step list is drawn from the plan, the QR code from a sample token.
                var installing = wizard.Pages.OfType<InstallingPage>().Single();
                // The options use placeholder values; only the number of steps drawn from the plan
                // is checked, which must be exactly 12.
                installing.Prepare(new Installer(system, new InstallOptions("https://example.invalid", true, "x", null, "1.0.0")));
                if (installing.StepCount != 12)
                {
                    return $"expected 12 install steps on the page, saw {installing.StepCount}";
                }

                var linking = wizard.Pages.OfType<LinkPage>().Single();
                linking.ShowSample();
                return linking.ShowsCode ? null : "the QR code did not render";
            });
        }

        Strings.Language = previousLanguage;

        Check("uninstall window builds", () =>
        {
            using var window = new UninstallForm(new DryRunSetupSystem());
            _ = window.Handle;
            return window.Plan().Steps.Count == 7 ? null : "expected 7 uninstall steps";
        });

        Check("QR code renders as a picture", () =>
        {
            using var picture = QrImage.Render(LinkPage.SampleToken, 6);
            // Passes only when the bitmap is at least 150 pixels wide and its top-left pixel is
            // white.
            return picture.Width >= 150 && picture.GetPixel(0, 0).ToArgb() == System.Drawing.Color.White.ToArgb() ? null : "unexpected bitmap";
        });

        // This single system is used by both plan checks, and the finally block deletes its data
        // directory.
        var system = new DryRunSetupSystem();
        try
        {
            var payload = Program.DryRunPayload(system);

            Check("install plan runs start to finish (dry run)", () =>
            {
                var installer = new Installer(system, new InstallOptions("https://telreren-api.example", FilterInternet: true, payload, SetupExecutable: @"C:\Downloads\TelreRenSetup.exe", "1.0.0"));
                foreach (var step in installer.Steps)
                {
                    // Blocks on each asynchronous step, and the first Failed status ends the
                    // check.
                    var outcome = step.Run(CancellationToken.None).GetAwaiter().GetResult();
                    Line($"        {step.Id,-16} {outcome.Status}{(outcome.Detail is null ? string.Empty : " - " + outcome.Detail)}");
                    if (outcome.Status == StepStatus.Failed)
                    {
                        return "step " + step.Id + " failed";
                    }
                }

                // The plan must have carried through to the site filter.
                return installer.SitesFiltered ? null : "the dry run did not reach the site filter";
            });

            Line("      what the install would do:");
            Line(Installer.Describe(system.Operations));
            // Clearing the recorded operations keeps the uninstall description limited to
            // uninstall work, and marking the service Running gives the uninstall a running
            // service to handle.
            system.Operations.Clear();
            system.Service = ServiceState.Running;

            Check("uninstall plan runs start to finish (dry run, link kept)", () =>
            {
                var uninstaller = new Uninstaller(system, removeLink: false);
                foreach (var step in uninstaller.Steps)
                {
                    // Unlike the install check, a Failed step here does not end the check; the
                    // only conditions checked are the ones after the loop.
                    var outcome = step.Run(CancellationToken.None).GetAwaiter().GetResult();
                    Line($"        {step.Id,-16} {outcome.Status}{(outcome.Detail is null ? string.Empty : " - " + outcome.Detail)}");
                }

                // No adapter may still point at the local resolver after uninstall.
                if (system.Adapters.Any(adapter => adapter.PointsAtLocal))
                {
                    return "an adapter still points at the local resolver after uninstall";
                }

                // Keeping the link means keeping its data directory too.
                return system.Operations.Any(operation => operation.StartsWith("delete directory " + system.DataDirectory, StringComparison.OrdinalIgnoreCase))
                    ? "the data directory was removed although the link was kept"
                    : null;
            });

            Line("      what the uninstall would do:");
            Line(Installer.Describe(system.Operations));
        }
        finally
        {
            try
            {
                // Only IO and access errors during cleanup are ignored; any other exception
                // propagates.
                Directory.Delete(system.DataDirectory, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        Line(failures == 0 ? "self-test PASSED" : $"self-test FAILED ({failures})");

        var text = report.ToString();
        // The console always receives the report, even when an output file is also written.
        Console.Out.Write(text);
        Console.Out.Flush();
        if (outputFile is not null)
        {
            File.WriteAllText(outputFile, text);
        }

        // Any failed check, whatever the count, makes the process exit with 1.
        return failures == 0 ? 0 : 1;
    }
}
