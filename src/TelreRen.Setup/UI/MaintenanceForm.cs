/*
 * Shows a fixed-size dialog, when a copy is already installed, that describes that copy next to
 * this setup's version and lets the user repair it, uninstall it or cancel. The constructor builds
 * a heading and three wrapped lines above a button footer. Repair and Uninstall both go through
 * Finish, which records Choice and closes with OK. Cancel closes with DialogResult.Cancel and
 * leaves Choice untouched, so a caller should read Choice only after an OK result.
 */
using TelreRen.Setup.Installation;

namespace TelreRen.Setup.UI;

/// <summary>
/// Offered when this machine already has a copy installed: repair it or uninstall it.
/// </summary>
internal sealed class MaintenanceForm : Form
{
    /// <summary>
    /// Keeps its default value unless Repair or Uninstall was clicked.
    /// </summary>
    public MaintenanceChoice Choice { get; private set; }

    public MaintenanceForm(InstalledCopy installed, string thisVersion, bool dryRun = false)
    {
        Text = Strings.Get("app.title") + (dryRun ? " (dry run)" : string.Empty);
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 330);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20, 18, 20, 0),
        };
        body.Controls.Add(new Label
        {
            Text = Strings.Get("maintenance.heading"),
            AutoSize = true,
            Font = new Font(Font.FontFamily, Font.Size + 3, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 10),
        });
        body.Controls.Add(Line(Describe(installed, thisVersion)));
        body.Controls.Add(Line(Strings.Get("maintenance.repairHelp")));
        body.Controls.Add(Line(Strings.Get("maintenance.uninstallHelp")));

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 12, 12, 8) };
        var cancel = new Button { Text = Strings.Get("button.cancel"), AutoSize = true, MinimumSize = new Size(96, 30), DialogResult = DialogResult.Cancel };
        var uninstall = new Button { Text = Strings.Get("button.uninstall"), AutoSize = true, MinimumSize = new Size(110, 30) };
        var repair = new Button { Text = Strings.Get("maintenance.repair"), AutoSize = true, MinimumSize = new Size(150, 30) };
        // The footer flows right to left, so cancel sits at the far right and repair at the far
        // left.
        footer.Controls.AddRange([cancel, uninstall, repair]);
        repair.Click += (_, _) => Finish(MaintenanceChoice.Repair);
        uninstall.Click += (_, _) => Finish(MaintenanceChoice.Uninstall);
        // Enter triggers repair and Escape triggers cancel.
        AcceptButton = repair;
        CancelButton = cancel;

        Controls.Add(body);
        // The footer is added after the filling body, so it docks first and takes the bottom 56
        // pixels, and the body fills what is left.
        Controls.Add(footer);
    }

    /// <summary>What this machine has, in the wording the user sees.</summary>
    internal static string Describe(InstalledCopy installed, string thisVersion)
    {
        var parts = new List<string>();
        if (installed.Version is { } version) parts.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Get("maintenance.version"), version));
        // A stamp is shown only when it has exactly eight characters and parses as yyyyMMdd;
        // anything else is dropped without an error.
        if (installed.InstalledOn is { Length: 8 } stamp &&
            DateTime.TryParseExact(stamp, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var on))
            parts.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Get("maintenance.installedOn"), on.ToShortDateString()));
        parts.Add(Strings.Get(installed.ServiceRunning ? "maintenance.running" : "maintenance.notRunning"));
        parts.Add(Strings.Get(installed.Linked ? "maintenance.linked" : "maintenance.notLinked"));
        // Parts are joined with a middle dot, and this setup's version goes on a second line; with
        // no version and no valid stamp, only the service and link parts remain on the first line.
        return string.Join(" · ", parts) + Environment.NewLine + string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Get("maintenance.thisSetup"), thisVersion);
    }

    /// <summary>
    /// A maximum height of zero leaves the height free, so text wraps at 515 pixels, inside the 520
    /// left from the 560-wide client after 20 pixels of padding on each side.
    /// </summary>
    private static Label Line(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(515, 0),
        Margin = new Padding(0, 0, 0, 10),
    };

    private void Finish(MaintenanceChoice choice)
    {
        Choice = choice;
        DialogResult = DialogResult.OK;
        Close();
    }
}
