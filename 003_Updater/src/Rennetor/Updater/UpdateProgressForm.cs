/*
 * Shows a fixed-size, always-on-top dialog with a header, a thin progress bar and a file-name
 * line, and lets worker threads drive it. Report and SetComplete re-post themselves to the UI
 * thread with BeginInvoke when called from elsewhere. They then resize the fill panel inside the
 * track panel and change the label text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Rennetor.Updater;

/// <summary>
/// Dark progress window shown by the updater while applying a staged update.
/// Owns no files — simply decorates the copy loop.
/// </summary>
internal class UpdateProgressForm : Form
{
    private readonly Label _fileLabel;
    private readonly Panel _track;
    private readonly Panel _fill;

    private static readonly Color BgColor        = Color.FromArgb(15, 15, 20);
    private static readonly Color AccentColor    = Color.FromArgb(99, 102, 241);
    private static readonly Color TrackColor     = Color.FromArgb(38, 38, 50);
    private static readonly Color TextColor      = Color.FromArgb(200, 200, 210);
    private static readonly Color DimColor       = Color.FromArgb(110, 110, 130);

    public UpdateProgressForm()
    {
        // Layout is batched until ResumeLayout(false) at the end, which does not force an
        // immediate layout pass.
        SuspendLayout();
        BackColor = BgColor;
        ForeColor = TextColor;
        Text = "Rennetor Update";
        ClientSize = new Size(460, 120);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // With no control box, the title bar shows no close button.
        ControlBox = false;
        TopMost = true;
        Font = new Font("Segoe UI", 9.5f);

        var header = new Label
        {
            Text = "Applying update — please wait",
            ForeColor = TextColor,
            Font = new Font("Segoe UI", 10.5f),
            Location = new Point(20, 16),
            Size = new Size(420, 22),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };

        _track = new Panel
        {
            Location = new Point(20, 50),
            Size = new Size(420, 10),
            BackColor = TrackColor,
        };

        _fill = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(0, 10),
            BackColor = AccentColor,
        };
        // The fill is a child of the track, so its (0,0) origin is the bar's left edge and
        // widening it grows the bar rightward.
        _track.Controls.Add(_fill);

        _fileLabel = new Label
        {
            Text = "Preparing…",
            ForeColor = DimColor,
            Font = new Font("Segoe UI", 8.5f),
            Location = new Point(20, 72),
            Size = new Size(420, 18),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };

        Controls.AddRange([header, _track, _fileLabel]);
        ResumeLayout(false);
    }

    public void Report(int current, int total, string fileName)
    {
        // BeginInvoke queues the call without waiting, so the worker keeps copying while the
        // repaint happens later.
        if (InvokeRequired) { BeginInvoke(() => Report(current, total, fileName)); return; }
        // The double cast avoids integer division, e.g. width 420, 3 of 12 gives 420 × 0.25 = 105
        // pixels; a total of zero or less leaves the bar empty.
        _fill.Width = total > 0 ? (int)(_track.Width * (current / (double)total)) : 0;
        _fileLabel.Text = Path.GetFileName(fileName);
    }

    public void SetComplete()
    {
        if (InvokeRequired) { BeginInvoke(SetComplete); return; }
        // Fills the whole bar whatever Report last set.
        _fill.Width = _track.Width;
        _fileLabel.Text = "Done.";
    }
}
