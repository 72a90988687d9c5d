/*
 * Runs the uninstall as an ordered list of steps, shows each step's status in a two-column list,
 * and appends any detail a step reports to a read-only text box. Clicking uninstall builds an
 * Uninstaller through Plan, which reads the remove-link checkbox at that moment. The steps then
 * run one at a time on pool threads while the UI thread updates their rows. The _running flag
 * blocks a second run and any close until the last step finishes, and a summary line then says
 * whether any step warned or failed.
 */
using System.ComponentModel;
using TelreRen.Setup.Installation;

namespace TelreRen.Setup.UI;

/// <summary>
/// Runs the uninstall as a list of steps the user can read, each with its status, and shows
/// any detail a step reports.
/// </summary>
internal sealed class UninstallForm : Form
{
    private readonly ISetupSystem _system;
    private readonly CheckBox _removeLink;
    private readonly ListView _steps;
    private readonly TextBox _details;
    private readonly Label _result;
    private readonly Button _uninstall;
    private readonly Button _close;
    /// <summary>
    /// Set for the whole run; RunAsync and OnFormClosing both check it.
    /// </summary>
    private bool _running;

    public UninstallForm(ISetupSystem system)
    {
        _system = system;
        Text = Strings.Get("uninstall.title") + (system.IsReal ? string.Empty : " (dry run)");
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(700, 520);
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;

        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(20, 16, 20, 0),
        };
        header.Controls.Add(new Label
        {
            Text = Strings.Get("uninstall.body"),
            AutoSize = true,
            MaximumSize = new Size(650, 0),
            Margin = new Padding(0, 0, 0, 12),
        });
        _removeLink = new CheckBox
        {
            Text = Strings.Get("uninstall.removeLink"),
            AutoSize = true,
            MaximumSize = new Size(650, 0),
        };
        header.Controls.Add(_removeLink);
        header.Controls.Add(new Label
        {
            Text = Strings.Get("uninstall.removeLinkHelp"),
            AutoSize = true,
            MaximumSize = new Size(630, 0),
            Margin = new Padding(20, 0, 0, 12),
        });

        _steps = new ListView { View = View.Details, HeaderStyle = ColumnHeaderStyle.None, FullRowSelect = true, Dock = DockStyle.Top, Height = 170 };
        _steps.Columns.Add(string.Empty, 420);
        _steps.Columns.Add(string.Empty, 220);

        _result = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(20, 6, 20, 0) };
        _details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 10, 12, 8) };
        _close = new Button { Text = Strings.Get("button.close"), AutoSize = true, MinimumSize = new Size(96, 30) };
        _uninstall = new Button { Text = Strings.Get("button.uninstall"), AutoSize = true, MinimumSize = new Size(110, 30) };
        footer.Controls.AddRange([_close, _uninstall]);

        Controls.Add(_details);
        Controls.Add(_result);
        Controls.Add(_steps);
        Controls.Add(header);
        Controls.Add(footer);

        // The async handler returns to the UI thread after each await, so RunAsync can touch
        // controls directly.
        _uninstall.Click += async (_, _) => await RunAsync();
        _close.Click += (_, _) => Close();
    }

    public Uninstaller Plan() => new(_system, _removeLink.Checked, Log);

    private void Log(string line)
    {
        // Log is handed to the Uninstaller, whose steps run on a pool thread, so a call from there
        // is re-posted to the UI thread before it touches the text box.
        if (InvokeRequired) { BeginInvoke(() => Log(line)); return; }
        _details.AppendText(line + Environment.NewLine);
    }

    private async Task RunAsync()
    {
        if (_running) return;
        _running = true;
        // The uninstall button stays disabled after the run, so a finished form cannot start a
        // second uninstall.
        _uninstall.Enabled = _close.Enabled = _removeLink.Enabled = false;

        var plan = Plan();
        _steps.Items.Clear();
        foreach (var step in plan.Steps) _steps.Items.Add(new ListViewItem([Strings.Get(step.TextKey), Strings.Get("status.pending")]));

        bool notes = false;
        for (int index = 0; index < plan.Steps.Count; index++)
        {
            var step = plan.Steps[index];
            _steps.Items[index].SubItems[1].Text = Strings.Get("status.running");
            StepOutcome outcome;
            // Running the step off the UI thread keeps the window responsive. An exception is
            // turned into a warning that carries its type name, so one failing step does not stop
            // the ones after it.
            try { outcome = await Task.Run(() => step.Run(CancellationToken.None)); }
            catch (Exception error) { outcome = StepOutcome.Warn(error.GetType().Name + ": " + error.Message); }
            // Once any step warns or fails, the flag stays set for the rest of the run.
            notes |= outcome.Status is StepStatus.Warning or StepStatus.Failed;
            // The status name is lowercased to build the resource key; a Warning outcome, for
            // example, reads "status.warning".
            _steps.Items[index].SubItems[1].Text = Strings.Get("status." + outcome.Status.ToString().ToLowerInvariant());
            if (outcome.Detail is not null) Log(Strings.Get(step.TextKey) + ": " + outcome.Detail);
        }

        _result.Text = Strings.Get(notes ? "uninstall.doneWithNotes" : "uninstall.done");
        _close.Enabled = true;
        _running = false;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancels every close request, including the title-bar button, while steps are still
        // running.
        e.Cancel = _running;
        base.OnFormClosing(e);
    }
}
