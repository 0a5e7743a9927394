/*
 * A fixed-size launcher window that runs PatchClient.Sync once it is first shown and then lets the
 * player start the client. LoadUpdates feeds the progress reports and the final result into the
 * labels, the notes box and the progress bar, and Play is enabled only when InstallPaths.Client
 * exists. A restart result calls PatchClient.RestartIntoNewLauncher and closes the form, and
 * closing the form cancels the sync's token.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Quaririx.Launcher;

internal sealed class LauncherForm : Form
{
    private static readonly Color Paper = Color.FromArgb(0xE4, 0xCE, 0xA0);
    private static readonly Color PaperDark = Color.FromArgb(0xC4, 0xA4, 0x70);
    private static readonly Color Ink = Color.FromArgb(0x3D, 0x21, 0x0D);
    private static readonly Color DimInk = Color.FromArgb(0x66, 0x3D, 0x1A);
    private static readonly Color Frame = Color.FromArgb(0x5C, 0x3A, 0x18);
    private readonly Label _title = new();
    private readonly Label _version = new();
    private readonly TextBox _notes = new();
    private readonly Label _status = new();
    private readonly ProgressBar _bar = new();
    private readonly Button _play = new();
    /// <summary>
    /// Cancelled from FormClosed; its token is the one passed to PatchClient.Sync.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    public LauncherForm()
    {
        Text = "Quaririx";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 540);
        BackColor = Paper;
        Font = new Font("Georgia", 9f);
        DoubleBuffered = true;
        _title.Text = "Quaririx";
        _title.AutoSize = false;
        _title.TextAlign = ContentAlignment.MiddleCenter;
        _title.Bounds = new Rectangle(40, 28, 560, 64);
        _title.ForeColor = Ink;
        _title.Font = new Font("Georgia", 26f, FontStyle.Bold);
        _title.BackColor = Paper;
        _version.Text = "Version " + Installer.VersionLabel();
        _version.AutoSize = false;
        _version.TextAlign = ContentAlignment.MiddleCenter;
        _version.Bounds = new Rectangle(40, 108, 560, 26);
        _version.ForeColor = DimInk;
        _version.Font = new Font("Georgia", 10f, FontStyle.Italic);
        _version.BackColor = Paper;
        _notes.Multiline = true;
        _notes.ReadOnly = true;
        _notes.ScrollBars = ScrollBars.Vertical;
        _notes.Location = new Point(64, 168);
        _notes.Size = new Size(512, 188);
        _notes.BackColor = Color.FromArgb(0xD6, 0xBA, 0x8A);
        _notes.ForeColor = Ink;
        _notes.BorderStyle = BorderStyle.None;
        _notes.Font = new Font("Georgia", 10f);
        _notes.Text = "Checking for updates...";
        _status.Text = "Checking for updates...";
        _status.Location = new Point(48, 376);
        _status.Size = new Size(544, 44);
        _status.ForeColor = Ink;
        _status.BackColor = Paper;
        _bar.Location = new Point(48, 428);
        _bar.Size = new Size(544, 14);
        _bar.ForeColor = Frame;
        _play.Text = "Play";
        // Stays disabled until LoadUpdates finds the client executable.
        _play.Enabled = false;
        _play.Location = new Point(48, 458);
        _play.Size = new Size(544, 42);
        _play.FlatStyle = FlatStyle.Flat;
        _play.Font = new Font("Georgia", 12f, FontStyle.Bold);
        _play.BackColor = Frame;
        _play.ForeColor = Color.FromArgb(0xF4, 0xE4, 0xC4);
        _play.FlatAppearance.BorderColor = Ink;
        _play.Click += (_, _) => Play();
        Controls.Add(_title);
        Controls.Add(_version);
        Controls.Add(_notes);
        Controls.Add(_status);
        Controls.Add(_bar);
        Controls.Add(_play);
        // Shown fires once, after the window first appears, so the sync starts with the form
        // already visible.
        Shown += async (_, _) => await LoadUpdates();
        FormClosed += (_, _) => _cancel.Cancel();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using var backdrop = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Paper, PaperDark, 90f);
        g.FillRectangle(backdrop, ClientRectangle);
        using var border = new Pen(Frame, 8f);
        // With the 640×540 client area, this outline starts at (8,8) and is 623×523; the 8-pixel
        // pen straddles it, so the visible band runs from about 4 to 12 pixels in.
        g.DrawRectangle(border, 8, 8, ClientSize.Width - 17, ClientSize.Height - 17);
        using var inner = new Pen(Color.FromArgb(0xA8, 0x7C, 0x30), 1f);
        g.DrawRectangle(inner, 16, 16, ClientSize.Width - 33, ClientSize.Height - 33);
        using var rule = new Pen(Frame, 1f);
        g.DrawLine(rule, 200, 148, ClientSize.Width - 200, 148);
        using var panel = new Pen(Color.FromArgb(0x78, 0x4E, 0x24), 1f);
        // This panel, 544×212 at (48,156), frames the notes box at (64,168) with 16 pixels on each
        // side and 12 above and below.
        g.DrawRectangle(panel, 48, 156, ClientSize.Width - 96, 212);
    }

    private async Task LoadUpdates()
    {
        // Progress<T> posts each report to the UI context, so a report can arrive after Sync has
        // returned; clearing this flag makes such late reports get ignored instead of overwriting
        // the final result.
        var syncing = 1;
        var progress = new Progress<SyncProgress>(report =>
        {
            if (Volatile.Read(ref syncing) == 0)
            {
                return;
            }
            // An empty string means no change, so the earlier text stays.
            if (report.Status.Length > 0)
            {
                _status.Text = report.Status;
            }
            if (report.Notes.Length > 0)
            {
                _notes.Text = report.Notes;
            }
            if (report.Version.Length > 0)
            {
                _version.Text = "Version " + report.Version;
            }
            // ProgressBar throws outside its 0–100 range, so a report of 120 becomes 100 and -5
            // becomes 0.
            _bar.Value = Math.Clamp(report.Percent, 0, 100);
        });
        try
        {
            var result = await PatchClient.Sync(progress, _cancel.Token);
            Volatile.Write(ref syncing, 0);
            if (result.Notes.Length > 0)
            {
                _notes.Text = result.Notes;
            }
            if (result.Version.Length > 0)
            {
                _version.Text = "Version " + result.Version;
                // Also refreshes DisplayVersion in the uninstall entry.
                Installer.Register(result.Version);
            }
            // Shows "Ready to play" only when no restart is pending and the client exists;
            // otherwise the result's message is shown.
            _status.Text = !result.Restart && File.Exists(InstallPaths.Client) ? "Ready to play" : result.Message;
            // Ready or Restart fills the bar; otherwise it keeps the last reported percent.
            _bar.Value = result.Ready || result.Restart ? 100 : _bar.Value;
            if (result.Restart)
            {
                // Returning here skips enabling Play and recreating shortcuts, since the form is
                // closing.
                PatchClient.RestartIntoNewLauncher();
                Close();
                return;
            }
            _play.Enabled = !result.Restart && File.Exists(InstallPaths.Client);
            Installer.CreateShortcuts();
        }
        catch (OperationCanceledException)
        {
            // Only stops further reports; no control is updated here.
            Volatile.Write(ref syncing, 0);
        }
        catch (Exception error)
        {
            Volatile.Write(ref syncing, 0);
            _status.Text = error.Message;
            // A failed sync still allows playing a client that is already installed.
            _play.Enabled = File.Exists(InstallPaths.Client);
        }
    }

    private void Play()
    {
        // Rechecked because the file may have gone since Play was enabled.
        if (!File.Exists(InstallPaths.Client))
        {
            return;
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = InstallPaths.Client,
            WorkingDirectory = InstallPaths.Dir,
            UseShellExecute = true
        });
        Close();
    }
}
