/*
 * Builds the final summary each time the page is entered. It asks the system for the service state
 * and the model check on worker threads, reads what the shared installer and context recorded, and
 * turns each into a localized bullet. The same lines are kept in Summary and shown, followed by
 * four numbered next steps and, for an unsigned setup, a notice. The setup and agent paths go into
 * the messages that tell the user how to finish a part that was not done.
 */
using TelreRen.Setup.Installation;

namespace TelreRen.Setup.UI;

// What was done, and what comes next.
internal sealed class DonePage : WizardPage
{
    private readonly FlowLayoutPanel _column;

    /// <summary>
    /// Filled by EnterAsync; it stays empty until the page has been entered.
    /// </summary>
    public IReadOnlyList<string> Summary { get; private set; } = [];

    public DonePage(WizardContext context) : base(context)
    {
        _column = Column();
        Controls.Add(_column);
    }

    public override string TitleKey => "done.title";
    public override string SubtitleKey => "done.subtitle";
    public override bool CanGoBack => false;
    public override string NextKey => "button.finish";

    public override async Task EnterAsync()
    {
        var system = Context.System;
        var installer = Context.Installer;
        // Reading the service state opens the service manager, so it is done
        // off the message loop's thread.
        var running = await Task.Run(system.QueryService).ConfigureAwait(true)
            == ServiceState.Running;
        // A true ModelsReady from this run's installer skips the slower check. With no installer,
        // or not ready, ModelsVerified runs on a worker thread.
        var models = installer?.ModelsReady == true
            || await Task.Run(system.ModelsVerified).ConfigureAwait(true);
        var setupPath = Path.Combine(system.InstallDirectory, Names.SetupExe);
        var agentPath = Path.Combine(system.InstallDirectory, Names.AgentExe);

        var lines = new List<string>
        {
            "• " + (running ? Strings.Get("done.service.ok") : Strings.Format("done.service.no", setupPath)),
            "• " + Sites(installer, setupPath, agentPath),
            "• " + Strings.Get(models ? "done.models.ok" : "done.models.background"),
            "• " + (Context.Linked ? Strings.Get("done.linked.ok") : Strings.Format("done.linked.no", setupPath, agentPath)),
        };
        Summary = lines;

        // Each entry rebuilds the column, so the lines are not added a second time on a later
        // visit.
        _column.Controls.Clear();
        foreach (var text in lines)
        {
            _column.Controls.Add(Paragraph(text, bold: false));
        }
        _column.Controls.Add(Paragraph(Strings.Get("done.next"), bold: true));
        for (var i = 1; i <= 4; i++)
        {
            _column.Controls.Add(Paragraph($"{i}. {Strings.Get($"done.next.{i}")}", bold: false));
        }
        if (!Context.SetupSigned)
        {
            _column.Controls.Add(Paragraph(Strings.Get("done.unsigned"), bold: false));
        }
    }

    /// <summary>
    /// Chooses the filtering bullet in a fixed order: filtering not chosen, then filtering
    /// confirmed, then the recorded problem. With no installer or an unrecognised problem it falls
    /// to the not-listening text, and a missing detail shows as "?".
    /// </summary>
    private string Sites(
        Installer? installer,
        string setupPath,
        string agentPath)
    {
        if (!Context.FilterInternet)
        {
            return Strings.Format("done.sites.off", setupPath);
        }
        if (installer?.SitesFiltered == true)
        {
            return Strings.Get("done.sites.ok");
        }
        return installer?.SitesProblem switch
        {
            FilterProblem.OtherPort => Strings.Format(
                "done.sites.otherPort",
                installer.SitesProblemDetail ?? "?",
                agentPath,
                setupPath),
            FilterProblem.SomeAdapters => Strings.Format(
                "done.sites.adapters",
                installer.SitesProblemDetail ?? "?",
                setupPath),
            _ => Strings.Format("done.sites.notListening", setupPath),
        };
    }
}
