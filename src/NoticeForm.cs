/*
 * Shows a fixed-size notice dialog with a red header, a read-only rich-text message whose clicked
 * links are started as processes, and a checkbox, ticked by default, whose state is passed to
 * AppSettings.ShowNotice on OK.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

public sealed class NoticeForm : Form
{
	private IContainer components;

	private CheckBox showNoticeCheckBox;

	private Button okButton;

	private Panel messagePanel;

	private RichTextBox messageTextBox;

	private TextBox headerTextBox;

	public NoticeForm()
	{
		InitializeComponent();
	}

	protected override void Dispose(bool disposing)
	{
		// InitializeComponent never creates components, so it stays null here and only the base
		// disposal runs.
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		showNoticeCheckBox = new CheckBox();
		okButton = new Button();
		messagePanel = new Panel();
		messageTextBox = new RichTextBox();
		headerTextBox = new TextBox();
		messagePanel.SuspendLayout();
		base.SuspendLayout();
		showNoticeCheckBox.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
		showNoticeCheckBox.AutoSize = true;
		showNoticeCheckBox.Checked = true;
		showNoticeCheckBox.CheckState = CheckState.Checked;
		showNoticeCheckBox.Location = new Point(12, 371);
		showNoticeCheckBox.Name = ResourceStringTable.LoadString(-800776895);
		showNoticeCheckBox.Size = new Size(258, 21);
		showNoticeCheckBox.TabIndex = 0;
		showNoticeCheckBox.Text = ResourceStringTable.LoadString(-800776865);
		showNoticeCheckBox.UseVisualStyleBackColor = true;
		okButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
		okButton.DialogResult = DialogResult.OK;
		okButton.Location = new Point(465, 367);
		okButton.Name = ResourceStringTable.LoadString(-800776568);
		okButton.Size = new Size(97, 27);
		okButton.TabIndex = 1;
		okButton.Text = ResourceStringTable.LoadString(-800776569);
		okButton.UseVisualStyleBackColor = true;
		okButton.Click += okButton_Click;
		messagePanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		messagePanel.BorderStyle = BorderStyle.FixedSingle;
		messagePanel.Controls.Add(messageTextBox);
		messagePanel.Location = new Point(12, 76);
		messagePanel.Name = ResourceStringTable.LoadString(-800777159);
		messagePanel.Size = new Size(550, 273);
		messagePanel.TabIndex = 2;
		messageTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		messageTextBox.BorderStyle = BorderStyle.None;
		messageTextBox.Location = new Point(3, 3);
		messageTextBox.Name = ResourceStringTable.LoadString(-800776557);
		messageTextBox.ReadOnly = true;
		messageTextBox.Size = new Size(542, 265);
		messageTextBox.TabIndex = 1;
		messageTextBox.Text = string.Empty;
		messageTextBox.LinkClicked += messageTextBox_LinkClicked;
		headerTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		headerTextBox.BackColor = Color.Red;
		headerTextBox.BorderStyle = BorderStyle.FixedSingle;
		headerTextBox.Font = new Font(ResourceStringTable.LoadString(-800756359), 12f, FontStyle.Bold, GraphicsUnit.Point, 204);
		headerTextBox.ForeColor = Color.White;
		headerTextBox.Location = new Point(12, 12);
		headerTextBox.Multiline = true;
		headerTextBox.Name = ResourceStringTable.LoadString(-800776537);
		headerTextBox.ReadOnly = true;
		headerTextBox.Size = new Size(550, 58);
		headerTextBox.TabIndex = 3;
		headerTextBox.Text = ResourceStringTable.LoadString(-800776522);
		headerTextBox.TextAlign = HorizontalAlignment.Center;
		base.AcceptButton = okButton;
		base.AutoScaleDimensions = new SizeF(8f, 16f);
		base.AutoScaleMode = AutoScaleMode.Font;
		base.ClientSize = new Size(574, 406);
		base.Controls.Add(headerTextBox);
		base.Controls.Add(messagePanel);
		base.Controls.Add(okButton);
		base.Controls.Add(showNoticeCheckBox);
		base.FormBorderStyle = FormBorderStyle.FixedDialog;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = ResourceStringTable.LoadString(-800776646);
		base.ShowIcon = false;
		base.ShowInTaskbar = false;
		base.StartPosition = FormStartPosition.CenterParent;
		Text = ResourceStringTable.LoadString(-800776625);
		messagePanel.ResumeLayout(false);
		ResumeLayout(false);
		PerformLayout();
	}

	private void okButton_Click(object sender, EventArgs e)
	{
		// Runs only when OK is clicked, so closing the dialog another way leaves the notice
		// setting unchanged even if the box was unticked.
		AppSettings.ShowNotice(showNoticeCheckBox.Checked);
	}

	private void messageTextBox_LinkClicked(object sender, LinkClickedEventArgs e)
	{
		Process.Start(e.LinkText);
	}
}
