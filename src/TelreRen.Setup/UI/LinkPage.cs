/*
 * Runs device linking for the page: on entry, unless already linked, it starts an AgentHost that
 * polls the API every two seconds. Observer callbacks fill in the QR image, the code text and the
 * status line through OnUi. Success sets Context.Linked and, for a fresh pairing, restarts the
 * service. A failure or a stopped agent shows a message and a try-again button. Each attempt has
 * its own CancellationTokenSource, which is cancelled when the page is left, a new attempt starts
 * or pairing is confirmed.
 */
using TelreRen.Agent.Windows;

namespace TelreRen.Setup.UI;

// Linking. The code is also shown as text for anyone who cannot scan it.
internal sealed class LinkPage : WizardPage
{
    // The dry run shows a local test code, never a real one.
    public const string SampleToken = "dry-run-sample-code-not-a-real-claim-token-0000";

    private readonly PictureBox _qr;
    private readonly TextBox _code;
    private readonly Label _status;
    private readonly Button _again;
    /// <summary>
    /// Belongs to the current attempt only; each StartAsync cancels it and then replaces it.
    /// </summary>
    private CancellationTokenSource? _polling;

    public LinkPage(WizardContext context) : base(context)
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _qr = new PictureBox
        {
            Width = 250,
            Height = 250,
            SizeMode = PictureBoxSizeMode.CenterImage,
            BackColor = Color.White,
        };
        layout.Controls.Add(_qr, 0, 0);

        var right = Column();
        right.Controls.Add(Paragraph(Strings.Get("link.scan"), bold: true));
        right.Controls.Add(Paragraph(Strings.Get("link.code"), bold: false));
        _code = new TextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Font = new Font(FontFamily.GenericMonospace, 10f),
            Margin = new Padding(0, 0, 0, 16),
        };
        right.Controls.Add(_code);
        _status = Paragraph(Strings.Get("link.starting"), bold: false);
        right.Controls.Add(_status);
        _again = new Button { Text = Strings.Get("button.tryAgain"), AutoSize = true, Visible = false };
        right.Controls.Add(_again);
        right.Controls.Add(Paragraph(Strings.Get("link.consent"), bold: false));
        layout.Controls.Add(right, 1, 0);

        Controls.Add(layout);

        _again.Click += async (_, _) => await StartAsync().ConfigureAwait(true);
    }

    public override string TitleKey => "link.title";
    public override string SubtitleKey => "link.subtitle";
    public override bool CanGoBack => false;
    public override string NextKey => Context.Linked ? "button.next" : "button.linkLater";

    /// <summary>
    /// True while any QR image is set, whether a real one or the dry-run sample; it is false after
    /// linking clears the card.
    /// </summary>
    public bool ShowsCode => _qr.Image != null;

    public override Task EnterAsync()
    {
        return Context.Linked ? Task.CompletedTask : StartAsync();
    }

    public override void LeavePage()
    {
        _polling?.Cancel();
    }

    // The dry run shows the card with a sample code, without asking the
    // handler for a real one.
    public void ShowSample()
    {
        _qr.Image = QrImage.Render(SampleToken, 6);
        _code.Text = SampleToken;
        _status.Text = Strings.Get("link.dryRun");
    }

    /// <summary>
    /// Cancelling first tells an earlier attempt to stop before a new one begins, and the card is
    /// reset to its starting text before the host is created.
    /// </summary>
    private async Task StartAsync()
    {
        _polling?.Cancel();
        _polling = new CancellationTokenSource();
        var token = _polling.Token;
        _qr.Image = null;
        _code.Text = string.Empty;
        _status.Text = Strings.Get("link.starting");
        _again.Visible = false;
        // Disposed when this method ends, which is after LinkAsync returns. Each request is
        // limited to 15 seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var host = new AgentHost(Context.ApiUrl, http: http, pollIntervalSeconds: 2,
            settings: AgentSettings.Load(Path.Combine(Context.System.DataDirectory, "settings.json")));
        var observer = new ActionObserver
        {
            OnCodeIssued = (start, _) => OnUi(() =>
            {
                // The link is drawn as a QR code, shown as copyable text, and kept in the picture
                // box's Tag.
                var link = start.QrUrl;
                _qr.Image = QrImage.Render(link);
                _qr.Tag = link;
                _code.Text = link;
                _status.Text = Strings.Get("link.waiting");
            }),
            OnPairingConfirmed = () => OnUi(() =>
            {
                // A fresh pairing restarts the service and ends polling for this attempt.
                Linked(Strings.Get("link.linked"), restart: true);
                _polling.Cancel();
            }),
            OnActivated = () => OnUi(() => Linked(Strings.Get("link.already"), restart: false)),
            OnStatus = status =>
            {
                // Only Waiting, Stopped and Released change the page; any other state is ignored.
                if (status.State == AgentState.Waiting)
                {
                    OnUi(() => _status.Text = Strings.Get("link.waiting"));
                }
                else if (status.State is AgentState.Stopped or AgentState.Released)
                {
                    OnUi(() => Stopped(status));
                }
            },
        };
        try
        {
            await host.LinkAsync(observer, token).ConfigureAwait(true);
        }
        catch (Exception ex) when ((ex is TaskCanceledException or OperationCanceledException) && token.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // A cancellation raised after this attempt's token was cancelled shows nothing. Any
            // other error shows the offline message with the API URL, unless the attempt had
            // already been cancelled.
            if (!token.IsCancellationRequested)
            {
                OnUi(() => Failed(Strings.Format("link.offline", Context.ApiUrl)));
            }
        }
    }

    private void Stopped(AgentStatus status)
    {
        // Released wins first. Otherwise LastError is matched against the host's two known
        // messages. Any other error, or "-" when there is none, goes into the generic stopped
        // text.
        var text = status.State == AgentState.Released
            ? Strings.Get("link.released")
            : status.LastError == AgentHost.CodeExpiredMessage
                ? Strings.Get("link.expired")
                : status.LastError == AgentHost.NotRecognisedMessage
                    ? Strings.Get("link.notRecognised")
                    : Strings.Format("link.stopped", status.LastError ?? "-");
        Failed(text);
    }

    private void Linked(string message, bool restart)
    {
        // With Linked set, NextKey yields "button.next" instead of "button.linkLater", and
        // EnterAsync no longer starts an attempt.
        Context.Linked = true;
        _status.Text = message;
        _qr.Image = null;
        _code.Text = string.Empty;
        Changed();
        if (restart)
        {
            // The service is restarted off the message loop's thread.
            _ = Task.Run(() =>
            {
                try
                {
                    // Stop gets 30 seconds and must return before start is tried with a 60 second
                    // limit. If either throws one of the two caught exceptions, the error is only
                    // logged and the link still stands.
                    Context.System.StopService(TimeSpan.FromSeconds(30));
                    Context.System.StartService(TimeSpan.FromSeconds(60));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
                {
                    Context.Log.Add("Service restart after linking: " + ex.Message);
                }
            });
        }
    }

    private void Failed(string text)
    {
        // Keeps the failure text and offers a new attempt through StartAsync.
        _status.Text = text;
        _again.Visible = true;
        Changed();
    }
}
