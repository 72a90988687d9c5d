/*
 * Hosts five pages in one body panel and moves between them by index. Each move leaves the old
 * page, shows the new one and awaits its EnterAsync, and the buttons are set from the page's
 * CanGoBack, CanGoNext and NextKey. Pages also push changes through StateChanged. Closing early
 * asks the current page for a warning, and once closing goes ahead, every page's LeavePage runs.
 */
namespace TelreRen.Setup.UI;

// One visible page at a time, in order. There is no page-to-page registry and
// no dynamic construction: the five pages below are the whole wizard.
internal sealed class WizardForm : Form
{
    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly Panel _body;
    private readonly Button _back;
    private readonly Button _next;
    private readonly Button _cancel;
    private bool _finished;
    /// <summary>
    /// Stays -1 until Load shows the first page; at that value UpdateButtons and the closing check
    /// do nothing.
    /// </summary>
    private int _index = -1;

    public WizardForm(WizardContext context)
    {
        Context = context;
        Text = Strings.Get("app.title") + (context.System.IsReal ? string.Empty : " (dry run)");
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(780, 560);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 72,
            BackColor = Color.White,
            Padding = new Padding(20, 12, 20, 8),
        };
        _title = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 28, Font = new Font(Font.FontFamily, 13f, FontStyle.Bold) };
        _subtitle = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 22 };
        // With Dock Top, the control added last sits highest, so the title is above the subtitle.
        // The same rule puts the header at the top of the form and lets the body fill what is
        // left.
        header.Controls.Add(_subtitle);
        header.Controls.Add(_title);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 8),
        };
        _cancel = new Button { Text = Strings.Get("button.cancel"), AutoSize = true, MinimumSize = new Size(96, 30) };
        _next = new Button { AutoSize = true, MinimumSize = new Size(110, 30) };
        _back = new Button { Text = Strings.Get("button.back"), AutoSize = true, MinimumSize = new Size(96, 30) };
        // Right-to-left flow puts Cancel at the far right, then Next, then Back.
        footer.Controls.AddRange([_cancel, _next, _back]);

        _body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 8) };

        Controls.Add(_body);
        Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 1, BorderStyle = BorderStyle.Fixed3D });
        Controls.Add(footer);
        Controls.Add(header);

        Pages =
        [
            new WelcomePage(context),
            new OptionsPage(context),
            new InstallingPage(context),
            new LinkPage(context),
            new DonePage(context),
        ];
        foreach (var page in Pages)
        {
            page.StateChanged += UpdateButtons;
        }

        _next.Click += async (_, _) => await NextAsync().ConfigureAwait(true);
        // An out-of-range index, such as -1 from the first page, is ignored by ShowAsync.
        _back.Click += async (_, _) => await ShowAsync(_index - 1).ConfigureAwait(true);
        _cancel.Click += (_, _) => Close();
        AcceptButton = _next;
        Load += async (_, _) => await ShowAsync(0).ConfigureAwait(true);
    }

    public WizardContext Context { get; }
    public IReadOnlyList<WizardPage> Pages { get; }
    private WizardPage Current => Pages[_index];

    private async Task NextAsync()
    {
        // A page that refuses to commit keeps the wizard where it is.
        if (!Current.TryCommit())
        {
            return;
        }
        // Next on the last page finishes the wizard; _finished lets OnFormClosing skip the
        // warning.
        if (_index == Pages.Count - 1)
        {
            _finished = true;
            Close();
            return;
        }
        await ShowAsync(_index + 1).ConfigureAwait(true);
    }

    private async Task ShowAsync(int index)
    {
        if (index < 0 || index >= Pages.Count)
        {
            return;
        }
        if (_index >= 0)
        {
            Current.LeavePage();
        }
        _index = index;
        _body.Controls.Clear();
        _body.Controls.Add(Current);
        _title.Text = Strings.Get(Current.TitleKey);
        _subtitle.Text = Strings.Get(Current.SubtitleKey);
        UpdateButtons();
        // The buttons are set both before and after entering, because EnterAsync can run long, as
        // the install does, and change what the page allows.
        await Current.EnterAsync().ConfigureAwait(true);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (_index < 0)
        {
            return;
        }
        _back.Enabled = Current.CanGoBack;
        _next.Enabled = Current.CanGoNext;
        _next.Text = Strings.Get(Current.NextKey);
        // Cancel is hidden on the last page, so Finish is the way out.
        _cancel.Visible = _index < Pages.Count - 1;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing before the last page would leave the installation in whatever
        // state it had got to. A warning is shown rather than installer cleanup.
        if (!_finished && _index >= 0)
        {
            var warning = Current.ClosingWarning;
            // Closing is cancelled unless the user answers Yes. A null warning lets the form close
            // without asking.
            if (warning != null && MessageBox.Show(
                    this,
                    warning,
                    Strings.Get("installing.partialTitle"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }
        // Runs for every page, not just the current one, so each page can stop its own work, such
        // as link polling.
        foreach (var page in Pages)
        {
            page.LeavePage();
        }
        base.OnFormClosing(e);
    }
}
