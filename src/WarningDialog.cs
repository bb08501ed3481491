/*
 * A borderless overlay, a black panel inside a red border, shows a title, subtitle and detail line
 * and records Y, N and Escape answers. A 400 ms timer drives it: it counts toward an optional
 * timeout, animates the subtitle in the waiting state, and copies text queued by SetTitle,
 * SetSubtitle and SetDetail into the labels, recentring them. UpdateContent instead rewrites all
 * labels at once and resets the timeout and answers for a new message. Y and N are mirrored in the
 * static SessionLog.YesPressed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed class WarningDialog : Form
{
    private IContainer components;
    private Panel panel;
    private Label subtitleLabel;
    private Label titleLabel;
    private Label detailLabel;
    private Timer blinkTimer;
    /// <summary>
    /// Answer flags; Y and N clear each other, and Escape only sets its own flag.
    /// </summary>
    private bool escapePressed;
    private bool yesPressed;
    private bool noPressed;
    private bool autoClose;
    private string titleText;
    /// <summary>
    /// A change flag marks text that the next timer tick must copy into its label.
    /// </summary>
    private bool titleChanged;
    private string subtitleText;
    private bool subtitleChanged;
    /// <summary>
    /// True while the subtitle equals the catalog's waiting text; the tick handler then animates
    /// it.
    /// </summary>
    private bool isWaiting;
    private string detailText;
    private bool detailChanged;
    private int elapsedMs;
    /// <summary>
    /// A value of 0 or less disables the timeout.
    /// </summary>
    private int timeoutMs;

    public WarningDialog(string title, string subtitle, string detail, bool closeOnAnswer, int timeout)
    {
        InitializeComponent();
        // The shared answer is cleared so a previous dialog's Y is not read as this one's.
        SessionLog.YesPressed = false;
        titleText = title;
        subtitleText = subtitle;
        detailText = detail;
        // Compared with the same catalog entry the main form passes as the subtitle when a command
        // starts.
        isWaiting = subtitle.Equals(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783759)));
        subtitleLabel.Font = AppSettings.TitleFont();
        detailLabel.Font = AppSettings.TitleFont();
        titleLabel.Text = title;
        subtitleLabel.Text = subtitle + (isWaiting ? ResourceStringTable.LoadString(-800769038) : string.Empty);
        detailLabel.Text = detail;
        autoClose = closeOnAnswer;
        timeoutMs = timeout;
        // Width is the widest label plus 80, at least 800: labels of 300, 650 and 200 give 730, so
        // 800; a 900 label gives 980.
        var width = titleLabel.Width;
        if (subtitleLabel.Width > width)
        {
            width = subtitleLabel.Width;
        }
        if (detailLabel.Width > width)
        {
            width = detailLabel.Width;
        }
        width += 80;
        Width = (width < 800) ? 800 : width;
        // The panel is anchored on all sides and has widened with the form; each label is centred
        // at (panel.Width - label.Width) / 2, e.g. (821 - 221) / 2 = 300.
        titleLabel.Location = new Point((panel.Width - titleLabel.Width) / 2, titleLabel.Location.Y);
        subtitleLabel.Location = new Point((panel.Width - subtitleLabel.Width) / 2, subtitleLabel.Location.Y);
        detailLabel.Location = new Point((panel.Width - detailLabel.Width) / 2, detailLabel.Location.Y);
    }

    protected override void Dispose(bool disposing)
    {
        if ((disposing) && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    
    private void InitializeComponent()
    {
        components = new Container();
        this.panel = new System.Windows.Forms.Panel();
        this.detailLabel = new System.Windows.Forms.Label();
        this.subtitleLabel = new System.Windows.Forms.Label();
        this.titleLabel = new System.Windows.Forms.Label();
        this.blinkTimer = new System.Windows.Forms.Timer(this.components);
        this.panel.SuspendLayout();
        this.SuspendLayout();
        this.panel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
            | System.Windows.Forms.AnchorStyles.Left
            | System.Windows.Forms.AnchorStyles.Right;
        this.panel.BackColor = System.Drawing.Color.Black;
        this.panel.Controls.Add(this.detailLabel);
        this.panel.Controls.Add(this.subtitleLabel);
        this.panel.Controls.Add(this.titleLabel);
        this.panel.ForeColor = System.Drawing.Color.Red;
        this.panel.Location = new System.Drawing.Point(12, 12);
        this.panel.Name = ResourceStringTable.LoadString(-800777159);
        this.panel.Size = new System.Drawing.Size(821, 160);
        this.panel.TabIndex = 0;
        this.detailLabel.AutoSize = true;
        this.detailLabel.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 16.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.detailLabel.ForeColor = System.Drawing.Color.White;
        this.detailLabel.Location = new System.Drawing.Point(76, 113);
        this.detailLabel.Name = ResourceStringTable.LoadString(-800769267);
        this.detailLabel.Size = new System.Drawing.Size(226, 33);
        this.detailLabel.TabIndex = 2;
        this.detailLabel.Text = ResourceStringTable.LoadString(-800769249);
        this.subtitleLabel.AutoSize = true;
        this.subtitleLabel.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 16.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.subtitleLabel.ForeColor = System.Drawing.Color.White;
        this.subtitleLabel.Location = new System.Drawing.Point(76, 76);
        this.subtitleLabel.Name = ResourceStringTable.LoadString(-800769244);
        this.subtitleLabel.Size = new System.Drawing.Size(226, 33);
        this.subtitleLabel.TabIndex = 1;
        this.subtitleLabel.Text = ResourceStringTable.LoadString(-800769226);
        this.titleLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left
            | System.Windows.Forms.AnchorStyles.Right;
        this.titleLabel.AutoSize = true;
        this.titleLabel.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 28.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.titleLabel.Location = new System.Drawing.Point(35, 17);
        this.titleLabel.Name = ResourceStringTable.LoadString(-800776954);
        this.titleLabel.Size = new System.Drawing.Size(384, 56);
        this.titleLabel.TabIndex = 0;
        this.titleLabel.Text = ResourceStringTable.LoadString(-800776920);
        this.titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.blinkTimer.Enabled = true;
        this.blinkTimer.Interval = 400;
        this.blinkTimer.Tick += new System.EventHandler(this.OnBlinkTimerTick);
        this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.Red;
        this.ClientSize = new System.Drawing.Size(845, 184);
        this.ControlBox = false;
        this.Controls.Add(this.panel);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = ResourceStringTable.LoadString(-800769189);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.OnDialogKeyUp);
        this.panel.ResumeLayout(false);
        this.panel.PerformLayout();
        this.ResumeLayout(false);

    }
    
    private void OnDialogKeyUp(object sender, KeyEventArgs e)
    {
        // Keys pressed with Alt or Control are ignored.
        if ((e.KeyCode == Keys.Escape) && (!e.Alt) && (!e.Control))
        {
            e.Handled = true;
            escapePressed = true;
        }
        else if ((e.KeyCode == Keys.Y) && (!e.Alt) && (!e.Control))
        {
            e.Handled = true;
            yesPressed = true;
            noPressed = false;
            SessionLog.YesPressed = true;
            // An answer closes the dialog only when autoClose is set.
            if (autoClose)
            {
                DialogResult = DialogResult.OK;
            }
        }
        else if ((e.KeyCode == Keys.N) && (!e.Alt) && (!e.Control))
        {
            e.Handled = true;
            noPressed = true;
            yesPressed = false;
            SessionLog.YesPressed = false;
            if (autoClose)
            {
                DialogResult = DialogResult.OK;
            }
        }
    }

    public bool IsEscapePressed()
    {
        return escapePressed;
    }

    public bool IsYesPressed()
    {
        return yesPressed;
    }

    public bool IsNoPressed()
    {
        return noPressed;
    }
   
    public void SetTitle(string title)
    {
        this.titleText = title;
        this.titleChanged = true;
    }

    public void SetSubtitle(string subtitle)
    {
        this.subtitleText = subtitle;
        this.subtitleChanged = true;
    }

    public string GetSubtitle()
    {
        return subtitleText;
    }

    public void SetDetail(string detail)
    {
        this.detailText = detail;
        this.detailChanged = true;
    }

    public void UpdateContent(string title, string subtitle, string detail, bool closeOnAnswer, int timeout)
    {
        titleText = title;
        subtitleText = subtitle;
        detailText = detail;
        isWaiting = subtitle.Equals(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783759)));
        titleLabel.Text = title;
        subtitleLabel.Text = subtitle + (isWaiting ? ResourceStringTable.LoadString(-800769038) : string.Empty);
        detailLabel.Text = detail;
        autoClose = closeOnAnswer;
        // The new timeout counts from this call; 2000 ms with 400 ms ticks closes on the sixth
        // tick, at 2400 ms, since 2000 is not greater than 2000.
        elapsedMs = 0;
        timeoutMs = timeout;
        escapePressed = false;
        yesPressed = false;
        noPressed = false;
        SessionLog.YesPressed = false;
        var width = titleLabel.Width;
        if (subtitleLabel.Width > width)
        {
            width = subtitleLabel.Width;
        }
        if (detailLabel.Width > width)
        {
            width = detailLabel.Width;
        }
        width += 80;
        // Unlike the constructor, this only widens the form, so a shorter message keeps the
        // current width.
        if (Width < width)
        {
            Width = (width < 800) ? 800 : width;
        }
        titleLabel.Location = new Point((panel.Width - titleLabel.Width) / 2, titleLabel.Location.Y);
        subtitleLabel.Location = new Point((panel.Width - subtitleLabel.Width) / 2, subtitleLabel.Location.Y);
        detailLabel.Location = new Point((panel.Width - detailLabel.Width) / 2, detailLabel.Location.Y);
    }

    private void OnBlinkTimerTick(object sender, EventArgs e)
    {
        elapsedMs += blinkTimer.Interval;
        if ((timeoutMs > 0) && (elapsedMs > timeoutMs))
        {
            // Close does not leave the handler; the rest of this tick still runs.
            Close();
        }
        if (isWaiting)
        {
            // Each tick appends a fixed string; once the text exceeds subtitleText by more than
            // six characters it restarts from subtitleText with another suffix.
            subtitleLabel.Text += ResourceStringTable.LoadString(-800756268);
            if (subtitleLabel.Text.Length > subtitleText.Length + 6)
            {
                subtitleLabel.Text = subtitleText + ResourceStringTable.LoadString(-800769172);
            }
        }
        // Each change flag is cleared once its label is rewritten and recentred.
        if (titleChanged)
        {
            titleChanged = false;
            titleLabel.Text = titleText;
            titleLabel.Location = new Point((panel.Width - titleLabel.Width) / 2, titleLabel.Location.Y);
        }
        if (subtitleChanged)
        {
            subtitleChanged = false;
            subtitleLabel.Text = subtitleText;
            subtitleLabel.Location = new Point((panel.Width - subtitleLabel.Width) / 2, subtitleLabel.Location.Y);
        }
        if (!detailChanged)
        {
            return;
        }
        detailChanged = false;
        detailLabel.Text = detailText;
        detailLabel.Location = new Point((panel.Width - detailLabel.Width) / 2, detailLabel.Location.Y);
    }
}
