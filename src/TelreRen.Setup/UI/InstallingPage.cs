/*
 * Runs the installer's steps one at a time on worker threads and mirrors each step into a list row
 * whose Tag holds its StepStatus. Prepare builds the rows from installer.Steps, so a row's index
 * must match its step's index. A failed step stops the run and shows the error with a retry that
 * resumes from that step. Log lines go both to Context.Log and to the details box, and
 * ClosingWarning reads the row tags to list what is unfinished.
 */
using TelreRen.Setup.Installation;

namespace TelreRen.Setup.UI;

// Install progress. Never hands a step the message loop's thread.
internal sealed class InstallingPage : WizardPage
{
    private readonly ListView _steps;
    private readonly ProgressBar _progress;
    private readonly Label _progressText;
    private readonly Button _skipModels;
    private readonly Label _error;
    private readonly Button _retry;
    private readonly TextBox _details;
    /// <summary>
    /// True while RunFromAsync is looping, so a retry click during a run is ignored instead of
    /// starting a second pass over the same steps.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Makes EnterAsync one-shot: a later entry keeps the existing installer and rows.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Index of the step that last failed; the retry button resumes from here.
    /// </summary>
    private int _failedAt = -1;

    public InstallingPage(WizardContext context) : base(context)
    {
        _steps = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.None,
            Dock = DockStyle.Top,
            Height = 250,
        };
        _steps.Columns.Add(string.Empty, 430);
        _steps.Columns.Add(string.Empty, 250);

        var progressRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 34,
            WrapContents = false,
        };
        _progress = new ProgressBar
        {
            Width = 300,
            Height = 20,
            Minimum = 0,
            Maximum = 1000,
            Margin = new Padding(0, 6, 8, 0),
        };
        _progressText = new Label { AutoSize = true, Margin = new Padding(0, 8, 8, 0) };
        _skipModels = new Button { Text = Strings.Get("button.skipModels"), AutoSize = true, Visible = false };
        progressRow.Controls.AddRange([_progress, _progressText, _skipModels]);
        _progress.Visible = false;

        var failureRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        _error = new Label
        {
            AutoSize = true,
            ForeColor = Color.DarkRed,
            MaximumSize = new Size(560, 0),
            Visible = false,
        };
        _retry = new Button { Text = Strings.Get("button.retry"), AutoSize = true, Visible = false };
        failureRow.Controls.AddRange([_error, _retry]);

        _details = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
        };

        // Added in reverse so the details box takes what room is left.
        Controls.Add(_details);
        Controls.Add(failureRow);
        Controls.Add(progressRow);
        Controls.Add(_steps);

        // Only signals the installer's SkipModels source and does not wait for the step. The loop
        // hides the button once the step returns.
        _skipModels.Click += (_, _) => Context.Installer?.SkipModels.Cancel();
        _retry.Click += async (_, _) => await RunFromAsync(_failedAt).ConfigureAwait(true);
    }

    public override string TitleKey => "installing.title";
    public override string SubtitleKey => "installing.subtitle";
    public override bool CanGoBack => false;
    public override bool CanGoNext => Context.Installed;
    public int StepCount => _steps.Items.Count;

    /// <summary>
    /// Null once installation is done or before any installer exists. Otherwise it names the rows
    /// still marked Failed, Pending or Running, joined by "; ". For example, a failure at step
    /// three with two pending steps after it names all three. Rows marked Done or Warning are left
    /// out.
    /// </summary>
    public override string? ClosingWarning =>
        Context.Installed || Context.Installer == null
            ? null
            : (_steps.Items.Cast<ListViewItem>()
                      .Where(item => item.Tag is StepStatus.Failed or StepStatus.Pending or StepStatus.Running)
                      .Select(item => item.Text)
                      .ToArray() is { Length: > 0 } missing
                ? Strings.Format("installing.partial", string.Join("; ", missing))
                : null);

    public override async Task EnterAsync()
    {
        if (_started)
        {
            return;
        }
        _started = true;
        var installer = new Installer(Context.System,
            new InstallOptions(Context.ApiUrl, Context.FilterInternet, Context.PayloadDirectory,
                Context.SetupExecutable, Maintenance.ThisVersion()),
            Log);
        // Progress is reported from the worker and applied through OnUi. For example, 250,000,000
        // of 1,000,000,000 bytes gives 250,000,000*1000/1,000,000,000 = 250 on the 0–1000 bar. A
        // Total of zero or less shows 0, so there is no division by zero.
        installer.ModelProgress += progress => OnUi(() =>
        {
            _progress.Visible = true;
            _progress.Value = progress.Total <= 0
                ? 0
                : (int)Math.Clamp(progress.Done * 1000 / progress.Total, 0, 1000);
            _progressText.Text = Strings.Format("installing.models", Mb(progress.Done), Mb(progress.Total));
        });
        // Stored before Prepare and the run, because the skip button, ClosingWarning and
        // RunFromAsync all reach the installer through the context.
        Context.Installer = installer;
        Prepare(installer);
        await RunFromAsync(0).ConfigureAwait(true);
    }

    /// <summary>
    /// Adds one Pending row per step, in step order, which RunFromAsync relies on when it indexes
    /// rows by step index.
    /// </summary>
    public void Prepare(Installer installer)
    {
        _steps.Items.Clear();
        foreach (var step in installer.Steps)
        {
            _steps.Items.Add(new ListViewItem([Strings.Get(step.TextKey), Strings.Get("status.pending")])
            {
                Tag = StepStatus.Pending,
            });
        }
    }

    /// <summary>
    /// Divides by one million and rounds to a whole number: 2,400,000 bytes gives "2 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1_000_000.0:0} MB";

    private void Log(string line) => OnUi(() =>
    {
        Context.Log.Add(line);
        _details.AppendText(line + Environment.NewLine);
    });

    /// <summary>
    /// Returns quietly if a run is already active or no installer exists. Otherwise it runs the
    /// steps from start to the last one.
    /// </summary>
    private async Task RunFromAsync(int start)
    {
        if (_running || Context.Installer is not { } installer)
        {
            return;
        }
        _running = true;
        _error.Visible = _retry.Visible = false;
        try
        {
            for (var index = start; index < installer.Steps.Count; index++)
            {
                var step = installer.Steps[index];
                var item = _steps.Items[index];
                Show(item, StepStatus.Running, null);
                // Only the models download can run long and be skipped.
                _skipModels.Visible = step.Id == "models";
                StepOutcome outcome;
                try
                {
                    // No cancellation token is passed, so a step that has started runs until it
                    // returns on its own.
                    outcome = await Task.Run(() => step.Run(CancellationToken.None)).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // A step reports outcomes, but code is code. This records
                    // the failure and offers a retry rather than closing the
                    // installation form.
                    outcome = StepOutcome.Fail(ex.GetType().Name + ": " + ex.Message);
                }
                _skipModels.Visible = false;
                Show(item, outcome.Status, outcome.Detail);
                // Only outcomes that carry detail write a log line, prefixed with the step's
                // localized name.
                if (outcome.Detail != null)
                {
                    Log($"{Strings.Get(step.TextKey)}: {outcome.Detail}");
                }
                if (outcome.Status == StepStatus.Failed)
                {
                    _failedAt = index;
                    _error.Text = Strings.Format("installing.failed", Strings.Get(step.TextKey), outcome.Detail ?? string.Empty);
                    _error.Visible = _retry.Visible = true;
                    return;
                }
            }
            // Reached only when every step from start onward ended without Failed; Warning
            // outcomes still count as finished.
            Context.Installed = true;
            Log(Strings.Get("installing.done"));
        }
        finally
        {
            // Runs after completion, after a failure return, or when an exception escapes, so the
            // page's new CanGoNext is reported in each case.
            _running = false;
            Changed();
        }
    }

    /// <summary>
    /// Stores the status in Tag for ClosingWarning and builds the label key from it:
    /// StepStatus.Done becomes "status.done".
    /// </summary>
    private static void Show(ListViewItem item, StepStatus status, string? detail)
    {
        item.Tag = status;
        item.SubItems[1].Text = Strings.Get("status." + status.ToString().ToLowerInvariant());
        item.ToolTipText = detail ?? string.Empty;
        item.ForeColor = status switch
        {
            StepStatus.Failed => Color.DarkRed,
            StepStatus.Warning => Color.DarkGoldenrod,
            StepStatus.Done => Color.DarkGreen,
            _ => SystemColors.WindowText,
        };
    }
}
