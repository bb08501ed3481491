/*
 * Shows this machine's id, takes an activation code and lets a stored activation be released.
 * OnFormShown builds the shown id from SessionLog.LogFooter and calls UpdateState, which sets
 * every control from SessionLog.WriteLogFile and AppSettings.ThemeName. OK checks the typed code
 * with CheckCode, then stores it as AppSettings.UserName and clears ThemeName. Release puts a
 * label decoded from the footer into ThemeName, clears WriteLogFile and redraws through
 * UpdateState.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

public sealed class UnlockForm : Form
{
    private IContainer components;
    private Panel mainPanel;
    private Label idLabel;
    private TextBox passwordBox;
    private TextBox idBox;
    private Label passwordLabel;
    private Button okButton;
    private TextBox adviceBox;
    private Panel logoPanel;
    private TextBox statusBox;
    private Button cancelButton;
    private Button releaseButton;
    private Label releaseCodeLabel;
    private TextBox releaseCodeBox;
    private Label helpLink;

    public UnlockForm()
    {
        InitializeComponent();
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
        var resources = new ComponentResourceManager(typeof(UnlockForm));
        mainPanel = new System.Windows.Forms.Panel();
        this.helpLink = new System.Windows.Forms.Label();
        this.releaseCodeLabel = new System.Windows.Forms.Label();
        this.releaseCodeBox = new System.Windows.Forms.TextBox();
        this.releaseButton = new System.Windows.Forms.Button();
        this.cancelButton = new System.Windows.Forms.Button();
        this.statusBox = new System.Windows.Forms.TextBox();
        this.logoPanel = new System.Windows.Forms.Panel();
        this.adviceBox = new System.Windows.Forms.TextBox();
        this.okButton = new System.Windows.Forms.Button();
        this.passwordLabel = new System.Windows.Forms.Label();
        this.idLabel = new System.Windows.Forms.Label();
        this.passwordBox = new System.Windows.Forms.TextBox();
        this.idBox = new System.Windows.Forms.TextBox();
        this.mainPanel.SuspendLayout();
        this.SuspendLayout();
        this.mainPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.mainPanel.Controls.Add(this.helpLink);
        this.mainPanel.Controls.Add(this.releaseCodeLabel);
        this.mainPanel.Controls.Add(this.releaseCodeBox);
        this.mainPanel.Controls.Add(this.releaseButton);
        this.mainPanel.Controls.Add(this.cancelButton);
        this.mainPanel.Controls.Add(this.statusBox);
        this.mainPanel.Controls.Add(this.logoPanel);
        this.mainPanel.Controls.Add(this.adviceBox);
        this.mainPanel.Controls.Add(this.okButton);
        this.mainPanel.Controls.Add(this.passwordLabel);
        this.mainPanel.Controls.Add(this.idLabel);
        this.mainPanel.Controls.Add(this.passwordBox);
        this.mainPanel.Controls.Add(this.idBox);
        this.mainPanel.Location = new System.Drawing.Point(12, 12);
        this.mainPanel.Name = ResourceStringTable.LoadString(-800777159);
        this.mainPanel.Size = new System.Drawing.Size(424, 362);
        this.mainPanel.TabIndex = 0;
        this.releaseCodeLabel.AutoSize = true;
        this.releaseCodeLabel.Location = new System.Drawing.Point(13, 286);
        this.releaseCodeLabel.Name = ResourceStringTable.LoadString(-800781549);
        this.releaseCodeLabel.Size = new System.Drawing.Size(91, 17);
        this.releaseCodeLabel.TabIndex = 27;
        this.releaseCodeLabel.Text = ResourceStringTable.LoadString(-800759354);
        this.releaseCodeBox.Location = new System.Drawing.Point(116, 283);
        this.releaseCodeBox.Name = ResourceStringTable.LoadString(-800768088);
        this.releaseCodeBox.Size = new System.Drawing.Size(293, 22);
        this.releaseCodeBox.TabIndex = 26;
        this.releaseButton.Location = new System.Drawing.Point(16, 322);
        this.releaseButton.Name = ResourceStringTable.LoadString(-800768072);
        this.releaseButton.Size = new System.Drawing.Size(105, 27);
        this.releaseButton.TabIndex = 25;
        this.releaseButton.Text = ResourceStringTable.LoadString(-800768049);
        this.releaseButton.UseVisualStyleBackColor = true;
        this.releaseButton.Click += new System.EventHandler(this.OnReleaseClick);
        this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.cancelButton.Location = new System.Drawing.Point(322, 322);
        this.cancelButton.Name = ResourceStringTable.LoadString(-800768048);
        this.cancelButton.Size = new System.Drawing.Size(87, 27);
        this.cancelButton.TabIndex = 24;
        this.cancelButton.Text = ResourceStringTable.LoadString(-800783958);
        this.cancelButton.UseVisualStyleBackColor = true;
        this.cancelButton.Click += new System.EventHandler(this.OnCancelClick);
        this.statusBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left
            | System.Windows.Forms.AnchorStyles.Right;
        this.statusBox.BackColor = System.Drawing.Color.White;
        this.statusBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.statusBox.Enabled = false;
        this.statusBox.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.statusBox.ForeColor = System.Drawing.Color.Red;
        this.statusBox.Location = new System.Drawing.Point(3, 89);
        this.statusBox.Multiline = true;
        this.statusBox.Name = ResourceStringTable.LoadString(-800768031);
        this.statusBox.ReadOnly = true;
        this.statusBox.Size = new System.Drawing.Size(416, 30);
        this.statusBox.TabIndex = 23;
        this.statusBox.Text = ResourceStringTable.LoadString(-800768016);
        this.statusBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.logoPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left
            | System.Windows.Forms.AnchorStyles.Right;
        this.logoPanel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject(ResourceStringTable.LoadString(-800781010))));
        this.logoPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
        this.logoPanel.Location = new System.Drawing.Point(3, 3);
        this.logoPanel.Name = ResourceStringTable.LoadString(-800777162);
        this.logoPanel.Size = new System.Drawing.Size(416, 78);
        this.logoPanel.TabIndex = 21;
        this.adviceBox.BackColor = System.Drawing.Color.White;
        this.adviceBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.adviceBox.Enabled = false;
        this.adviceBox.Location = new System.Drawing.Point(16, 168);
        this.adviceBox.Multiline = true;
        this.adviceBox.Name = ResourceStringTable.LoadString(-800768253);
        this.adviceBox.ReadOnly = true;
        this.adviceBox.Size = new System.Drawing.Size(393, 81);
        this.adviceBox.TabIndex = 6;
        this.adviceBox.Text = ResourceStringTable.LoadString(-800768238);
        this.adviceBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.okButton.Location = new System.Drawing.Point(168, 322);
        this.okButton.Name = ResourceStringTable.LoadString(-800771898);
        this.okButton.Size = new System.Drawing.Size(87, 27);
        this.okButton.TabIndex = 4;
        this.okButton.Text = ResourceStringTable.LoadString(-800771861);
        this.okButton.UseVisualStyleBackColor = true;
        this.okButton.Click += new System.EventHandler(this.OnOkClick);
        this.passwordLabel.AutoSize = true;
        this.passwordLabel.Location = new System.Drawing.Point(13, 258);
        this.passwordLabel.Name = ResourceStringTable.LoadString(-800780051);
        this.passwordLabel.Size = new System.Drawing.Size(85, 17);
        this.passwordLabel.TabIndex = 3;
        this.passwordLabel.Text = ResourceStringTable.LoadString(-800771846);
        this.idLabel.AutoSize = true;
        this.idLabel.Location = new System.Drawing.Point(13, 132);
        this.idLabel.Name = ResourceStringTable.LoadString(-800780263);
        this.idLabel.Size = new System.Drawing.Size(97, 17);
        this.idLabel.TabIndex = 2;
        this.idLabel.Text = ResourceStringTable.LoadString(-800772084);
        this.passwordBox.Location = new System.Drawing.Point(116, 255);
        this.passwordBox.Name = ResourceStringTable.LoadString(-800772065);
        this.passwordBox.Size = new System.Drawing.Size(293, 22);
        this.passwordBox.TabIndex = 1;
        this.idBox.Location = new System.Drawing.Point(116, 129);
        this.idBox.Name = ResourceStringTable.LoadString(-800772050);
        this.idBox.ReadOnly = true;
        this.idBox.Size = new System.Drawing.Size(293, 22);
        this.idBox.TabIndex = 0;
        this.helpLink.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.helpLink.AutoSize = true;
        this.helpLink.Cursor = System.Windows.Forms.Cursors.Hand;
        this.helpLink.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.helpLink.ForeColor = System.Drawing.Color.Navy;
        this.helpLink.Location = new System.Drawing.Point(33, 227);
        this.helpLink.Name = ResourceStringTable.LoadString(-800780008);
        this.helpLink.Size = new System.Drawing.Size(351, 18);
        this.helpLink.TabIndex = 28;
        this.helpLink.Text = ResourceStringTable.LoadString(-800772038);
        this.helpLink.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnHelpLinkClick);
        this.AcceptButton = this.okButton;
        this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.White;
        this.CancelButton = this.cancelButton;
        this.ClientSize = new System.Drawing.Size(448, 386);
        this.Controls.Add(this.mainPanel);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = ResourceStringTable.LoadString(-800772000);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = ResourceStringTable.LoadString(-800771977);
        this.Shown += new System.EventHandler(this.OnFormShown);
        this.mainPanel.ResumeLayout(false);
        this.mainPanel.PerformLayout();
        this.ResumeLayout(false);
    }

    private void UpdateState()
    {
        // The help label starts hidden and is shown again only by the last branch below.
        helpLink.Visible = false;
        releaseCodeBox.Text = AppSettings.ThemeName();
        releaseCodeBox.Visible = AppSettings.ThemeName().Length > 0;
        releaseCodeLabel.Visible = releaseCodeBox.Visible;
        // With WriteLogFile set, the stored UserName is shown read-only and OK is disabled;
        // otherwise the box is emptied for a new code.
        if (SessionLog.WriteLogFile)
        {
            statusBox.Text = ResourceStringTable.LoadString(-800771686);
            statusBox.ForeColor = Color.Green;
            passwordBox.ReadOnly = true;
            passwordBox.Text = AppSettings.UserName();
            okButton.Enabled = false;
        }
        else
        {
            statusBox.Text = ResourceStringTable.LoadString(-800768016);
            statusBox.ForeColor = Color.Red;
            passwordBox.ReadOnly = false;
            passwordBox.Text = string.Empty;
            okButton.Enabled = true;
        }
        // Release is always the opposite of OK, so only one of the two actions is offered.
        releaseButton.Enabled = !okButton.Enabled;
        if (releaseButton.Enabled)
        {
            adviceBox.Text = ResourceStringTable.LoadString(-800771669);
        }
        // When OK is enabled and a release code is stored, the advice changes, the help label
        // appears and the stored UserName replaces the empty text set above.
        if ((releaseButton.Enabled == false) && (releaseCodeBox.Visible))
        {
            adviceBox.Text = ResourceStringTable.LoadString(-800771744);
            helpLink.Visible = true;
            passwordBox.Text = AppSettings.UserName();
        }
    }

    private void OnOkClick(object sender, EventArgs e)
    {
        EcuHelpers.GetMachineId().Replace('5', '-');
        // Clearing ThemeName hides the release code row the next time UpdateState runs;
        // DialogResult OK ends the modal dialog, while None keeps it open for another try.
        if (CheckCode(passwordBox.Text))
        {
            AppSettings.UserName(passwordBox.Text);
            AppSettings.ThemeName(string.Empty);
            DialogResult = DialogResult.OK;
        }
        else
        {
            MessageBox.Show(ResourceStringTable.LoadString(-800771356), ResourceStringTable.LoadString(-800757889), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            DialogResult = DialogResult.None;
        }
    }

    /// <summary>
    /// The activation check: a code is accepted only when the catalog holds an entry that begins
    /// with the hash of this machine's id and the code.
    /// </summary>
    public static bool CheckCode(string code)
    {
        var expected = EcuHelpers.ComputeKeyHash(SessionLog.LogFooter, code);
        var entry = ResourceCatalog.FindEntryByPrefix(string.Empty, expected);
        return entry.StartsWith(expected);
    }

    private void OnCancelClick(object sender, EventArgs e)
    {

    }

    private void OnFormShown(object sender, EventArgs e)
    {
        // Hex of the transformed bytes is appended after the footer and cut off by the final
        // Substring, whose start of bytes.Length * 2 matches two characters per footer byte.
        // Example: footer "4142" gives bytes 0x41, 0x42; XOR with 49 (0x31) gives 0x70, 0x73; id
        // becomes "41427073" and the box shows "7073". A separator string follows bytes 5, 9 and
        // 14.
        var id = SessionLog.LogFooter;
        var bytes = EcuHelpers.FromHexString(id);
        UpdateState();
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] ^= 49;
            id += EcuHelpers.ToHexString(bytes[i]);
            switch (i)
            {
                case 5:
                case 9:
                case 14:
                    id += ResourceStringTable.LoadString(-800783573);
                    break;
            }
        }
        idBox.Text = id.Substring(bytes.Length * 2);
    }

    private void OnReleaseClick(object sender, EventArgs e)
    {
        // Nothing changes unless the user confirms. UpdateState then re-enables OK and shows the
        // release code row.
        if (MessageBox.Show(ResourceStringTable.LoadString(-800771569), ResourceStringTable.LoadString(-800771172), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK)
        {
            AppSettings.ThemeName(EcuHelpers.DecodeLabel(SessionLog.LogFooter));
            releaseCodeBox.Text = AppSettings.ThemeName();
            SessionLog.WriteLogFile = false;
            UpdateState();
        }
    }

    private void OnHelpLinkClick(object sender, MouseEventArgs e)
    {
        Process.Start(ResourceStringTable.LoadString(-800772038));
    }
}
