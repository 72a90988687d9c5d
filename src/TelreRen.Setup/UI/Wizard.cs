using TelreRen.Agent.Windows;
using TelreRen.Setup.Installation;

namespace TelreRen.Setup.UI;

/// <summary>
/// The state shared by the wizard's pages, collected as the parent walks through it.
/// Every page reads the same <see cref="ISetupSystem"/> and the same context,
/// so a value entered on the first page is already there for the last one.
/// </summary>
internal sealed class WizardContext
{
    public required ISetupSystem System { get; init; }

    public string? PayloadDirectory { get; init; }

    public string? SetupExecutable { get; init; }

    public bool SetupSigned { get; init; }

    public Installer? Installer { get; set; }

    public bool Installed { get; set; }

    public bool Repair { get; init; }

    public string ApiUrl { get; set; } = "https://telreren-api.example";
    public bool Linked { get; set; }
    public bool FilterInternet { get; set; } = true;

    public List<string> Log { get; } = [];
}

internal abstract class WizardPage : UserControl
{
    protected WizardPage(WizardContext context)
    {
        Context = context;
        Dock = DockStyle.Fill;
    }

    protected WizardContext Context { get; }
    public abstract string TitleKey { get; }
    public abstract string SubtitleKey { get; }

    public virtual bool CanGoBack => true;

    /// <summary>True while "Next" (or the finish button) may proceed off this page.</summary>
    public virtual bool CanGoNext => true;

    /// <summary>The resource key of the next button's caption.</summary>
    public virtual string NextKey => "button.next";

    /// <summary>A warning to show before closing this page; <see langword="null"/> for none.</summary>
    public virtual string? ClosingWarning => null;

    /// <summary>Called when the page is about to appear; an asynchronous page overrides this rather than lean on its constructor.</summary>
    public virtual Task EnterAsync() => Task.CompletedTask;

    /// <summary>Called when the page is left.</summary>
    public virtual void LeavePage()
    {
    }

    /// <summary>
    /// Takes the page's answers before moving on; <see langword="false"/> keeps the wizard on this page.
    /// </summary>
    public virtual bool TryCommit() => true;

    public event Action? StateChanged;

    protected void Changed()
    {
        if (IsHandleCreated && InvokeRequired) BeginInvoke(() => StateChanged?.Invoke());
        else StateChanged?.Invoke();
    }

    /// <summary>
    /// Runs the action on the form's own thread.
    /// </summary>
    protected void OnUi(Action action)
    {
        if (IsHandleCreated && InvokeRequired) BeginInvoke(action);
        else action();
    }

    protected static Label Paragraph(string text, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        UseMnemonic = false,
        Margin = new Padding(0, 0, 0, 12),
        Font = bold ? new Font(SystemFonts.MessageBoxFont ?? DefaultFont, FontStyle.Bold) : SystemFonts.MessageBoxFont,
    };

    /// <summary>
    /// A page is laid out from the outside in: a flow with exactly one column of content in it,
    /// and each label inside it sized by hand from the width that is actually left, rather than
    /// by measuring to a string the way <c>AutoSize</c> would.
    /// </summary>
    protected static FlowLayoutPanel Column()
    {
        var column = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        column.AutoScroll = true;
        column.Resize += Fit;
        column.ControlAdded += (_, _) => Fit(column, EventArgs.Empty);
        return column;

        static void Fit(object? sender, EventArgs _)
        {
            if (sender is not FlowLayoutPanel column) return;
            int width = Math.Max(200, column.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8);
            foreach (Control child in column.Controls)
            {
                if (child is Label or CheckBox) child.MaximumSize = new Size(width, 0);
                else if (child is TextBox or Panel) child.Width = width;
            }
        }
    }
}

internal sealed class WelcomePage : WizardPage
{
    public WelcomePage(WizardContext context) : base(context)
    {
        var column = Column();
        if (context.Repair) column.Controls.Add(Paragraph(Strings.Get("welcome.repairNote")));
        column.Controls.Add(Paragraph(Strings.Get("welcome.body")));
        Controls.Add(column);
    }

    public override string TitleKey => "welcome.title";
    public override string SubtitleKey => "welcome.subtitle";
    public override bool CanGoBack => false;
}

internal sealed class OptionsPage : WizardPage
{
    private readonly CheckBox _filter;
    private readonly TextBox _api;
    private readonly Panel _advanced;

    public OptionsPage(WizardContext context) : base(context)
    {
        var column = Column();

        _filter = new CheckBox
        {
            Text = Strings.Get("options.filter"),
            Checked = context.FilterInternet,
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont ?? DefaultFont, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 4),
        };
        column.Controls.Add(_filter);
        var filterHelp = Paragraph(Strings.Get("options.filterHelp"));
        filterHelp.Margin = new Padding(20, 0, 0, 16);
        column.Controls.Add(filterHelp);
        column.Controls.Add(Paragraph(Strings.Get("options.phone")));

        var reveal = new LinkLabel { Text = Strings.Get("options.advanced"), AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
        column.Controls.Add(reveal);
        _advanced = new Panel { Height = 64, Visible = false, Margin = new Padding(0) };
        _api = new TextBox { Text = context.ApiUrl, Dock = DockStyle.Top };
        var help = new Label { Text = Strings.Get("options.apiHelp"), Dock = DockStyle.Top, AutoSize = true };
        _advanced.Controls.Add(help);
        _advanced.Controls.Add(_api);
        column.Controls.Add(_advanced);
        reveal.LinkClicked += (_, _) => _advanced.Visible = !_advanced.Visible;
        Controls.Add(column);
    }

    public override string TitleKey => "options.title";
    public override string SubtitleKey => "options.subtitle";
    public override string NextKey => "button.install";

    public override bool TryCommit()
    {
        string? error = Installer.ValidateApiUrl(_api.Text);
        if (error is not null)
        {
            _advanced.Visible = true;
            MessageBox.Show(this, error, Strings.Get("app.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        Context.ApiUrl = _api.Text.Trim().TrimEnd('/');
        Context.FilterInternet = _filter.Checked;
        return true;
    }
}
