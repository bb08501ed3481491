/*
 * Probes a fixed list of control units one by one on a worker thread and logs each one that
 * answers, while the form shows the log and a progress bar. The constructor fills scanTable with
 * one row per probe (name, interface text, address, init text) and starts ScanEcus. For each row,
 * ScanEcus builds a session with SerialDevice4.Create, reads its identification, looks the code up
 * in ConfigTables and appends a block to logText. The worker and the UI share plain fields: the
 * timer copies logText and progressValue into the controls every 800 ms, and FormClosing sets
 * cancelRequested and waits for scanFinished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

public sealed class MainForm : Form
{
	private IContainer components;

	private TextBox logTextBox;

	private System.Windows.Forms.Timer refreshTimer;

	private Button closeButton;

	private ProgressBar progressBar;

	/// <summary>
	/// Built only by the worker thread; the timer copies it into logTextBox whenever logShown is
	/// false.
	/// </summary>
	private string logText = string.Empty;

	private bool logShown = true;

	private DataTable scanTable = new DataTable();

	/// <summary>
	/// Set by FormClosing; the worker checks it before each slow step and stops.
	/// </summary>
	private bool cancelRequested;

	/// <summary>
	/// Set on every exit of ScanEcus, whether by cancel or at the end, so FormClosing can stop
	/// waiting.
	/// </summary>
	private bool scanFinished;

	/// <summary>
	/// Index of the row being probed; after a full pass it equals the row count, which fills the
	/// bar.
	/// </summary>
	private int progressValue;

	public MainForm()
	{
		// Must run first, because progressBar and the other controls are created there.
		InitializeComponent();
		scanTable.Columns.Add(ResourceStringTable.LoadString(-800756979), typeof(string));
		scanTable.Columns.Add(ResourceStringTable.LoadString(-800776624), typeof(string));
		scanTable.Columns.Add(ResourceStringTable.LoadString(-800756572), typeof(byte));
		scanTable.Columns.Add(ResourceStringTable.LoadString(-800756555), typeof(string));
		// Values follow the column order above; the third is stored in the byte column and becomes
		// the address passed to SerialDevice4.Create. Rows may repeat a name or interface with a
		// different address.
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756976)), ResourceStringTable.LoadString(-800760107), 16, string.Empty);
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756976)), ResourceStringTable.LoadString(-800760107), 10, string.Empty);
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756949)), ResourceStringTable.LoadString(-800760107), 32, string.Empty);
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756943)), ResourceStringTable.LoadString(-800760107), 233, string.Empty);
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756943)), ResourceStringTable.LoadString(-800759904), 233, ResourceStringTable.LoadString(-800776593));
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756954)), ResourceStringTable.LoadString(-800759904), 1, ResourceStringTable.LoadString(-800776583));
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756916)), ResourceStringTable.LoadString(-800760107), 2, string.Empty);
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756910)), ResourceStringTable.LoadString(-800759904), 4, ResourceStringTable.LoadString(-800756845));
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756921)), ResourceStringTable.LoadString(-800759904), 133, ResourceStringTable.LoadString(-800759884));
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756872)), ResourceStringTable.LoadString(-800759904), 14, ResourceStringTable.LoadString(-800776589));
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756872)), ResourceStringTable.LoadString(-800759904), 13, ResourceStringTable.LoadString(-800776307));
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756872)), ResourceStringTable.LoadString(-800759904), 138, ResourceStringTable.LoadString(-800776313));
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756872)), ResourceStringTable.LoadString(-800759904), 134, ResourceStringTable.LoadString(-800776303));
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756954)), ResourceStringTable.LoadString(-800760172), 0, string.Empty);
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756976)), ResourceStringTable.LoadString(-800760199), 16, string.Empty);
		scanTable.Rows.Add(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756949)), ResourceStringTable.LoadString(-800760199), 32, string.Empty);
		// With the 16 rows above, Maximum is 16, and ScanEcus reaches it only after its final
		// increment.
		progressBar.Maximum = scanTable.Rows.Count;
		progressBar.Value = 0;
		// On interface 4 a failed connection test only warns; the scan still starts.
		if (AppSettings.InterfaceNumber() == 4 && !EcuSerialSession.TestConnection())
		{
			WarningDialog dialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756713)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756702)), true, 0);
			dialog.ShowDialog();
		}
		// A foreground thread, so the process does not end while a probe is still running.
		new Thread(ScanEcus).Start();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		components = new Container();
		logTextBox = new TextBox();
		refreshTimer = new System.Windows.Forms.Timer(components);
		closeButton = new Button();
		progressBar = new ProgressBar();
		SuspendLayout();
		logTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		logTextBox.BorderStyle = BorderStyle.FixedSingle;
		logTextBox.Font = new Font(ResourceStringTable.LoadString(-800756359), 12f, FontStyle.Regular, GraphicsUnit.Point, 204);
		logTextBox.ForeColor = Color.Navy;
		logTextBox.Location = new Point(12, 12);
		logTextBox.Multiline = true;
		logTextBox.Name = ResourceStringTable.LoadString(-800776537);
		logTextBox.ScrollBars = ScrollBars.Vertical;
		logTextBox.Size = new Size(557, 389);
		logTextBox.TabIndex = 0;
		refreshTimer.Enabled = true;
		refreshTimer.Interval = 800;
		refreshTimer.Tick += new EventHandler(RefreshTimer_Tick);
		closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		closeButton.AutoSize = true;
		closeButton.DialogResult = DialogResult.OK;
		closeButton.Font = new Font(ResourceStringTable.LoadString(-800756359), 12f, FontStyle.Bold, GraphicsUnit.Point, 204);
		closeButton.ForeColor = Color.Navy;
		closeButton.ImageKey = ResourceStringTable.LoadString(-800776277);
		closeButton.Location = new Point(452, 407);
		closeButton.Name = ResourceStringTable.LoadString(-800776264);
		closeButton.Size = new Size(117, 37);
		closeButton.TabIndex = 10;
		closeButton.Tag = ResourceStringTable.LoadString(-800776949);
		closeButton.Text = ResourceStringTable.LoadString(-800777995);
		closeButton.UseVisualStyleBackColor = true;
		closeButton.Click += new EventHandler(CloseButton_Click);
		progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		progressBar.Location = new Point(12, 407);
		progressBar.Name = ResourceStringTable.LoadString(-800776241);
		progressBar.Size = new Size(434, 37);
		progressBar.TabIndex = 11;
		base.AutoScaleDimensions = new SizeF(8f, 16f);
		base.AutoScaleMode = AutoScaleMode.Font;
		base.ClientSize = new Size(582, 456);
		base.ControlBox = false;
		base.Controls.Add(progressBar);
		base.Controls.Add(closeButton);
		base.Controls.Add(logTextBox);
		base.Name = ResourceStringTable.LoadString(-800776238);
		base.ShowInTaskbar = false;
		base.StartPosition = FormStartPosition.CenterScreen;
		Text = ResourceStringTable.LoadString(-800776198);
		FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
		ResumeLayout(performLayout: false);
		PerformLayout();
	}

	/// <summary>
	/// Doubles each single quote, the escape used inside a quoted string in a DataTable.Select
	/// filter expression, so a code holding a quote cannot end the literal; null passes through.
	/// </summary>
	private static string EscapeFilterValue(string value)
	{
		return value == null ? null : value.Replace("'", "''");
	}

	private void ScanEcus()
	{
		if (AppSettings.InterfaceNumber() == 4)
		{
			// Runs the interface's init once before the loop, not once per row.
			EcuSerialSession.RunInit(false);
		}
		Thread.Sleep(500);
		logText = logText + ResourceStringTable.LoadString(-800776435) + Environment.NewLine + Environment.NewLine;
		logShown = false;
		ConfigTables tables = new ConfigTables();
		for (int i = 0; i < scanTable.Rows.Count; i++)
		{
			if (cancelRequested)
			{
				scanFinished = true;
				return;
			}
			// Reset on every row before the session is made.
			SessionLog.SimulationMode = false;
			List<DeviceCommand> infoCommands = new List<DeviceCommand>();
			List<DeviceCommand> pollCommands = new List<DeviceCommand>();
			// infoCommands carries this single identification command and pollCommands stays
			// empty; both lists go to SerialDevice4.Create.
			infoCommands.Add(new DeviceCommand
			{
				Frames = new byte[1][] { new byte[3] { 2, 26, 151 } },
				SkipBytes = 1,
				MaxLength = 5,
				Title = ResourceStringTable.LoadString(-800776432),
				Options = ResourceStringTable.LoadString(-800794219),
				Protocol = string.Empty,
				Note = string.Empty,
				Keys = new string[1] { string.Empty },
				Label = string.Empty,
				ResultCode = 1770
			});
			// These casts depend on the column types set in the constructor.
			byte address = (byte)scanTable.Rows[i][ResourceStringTable.LoadString(-800756572)];
			string protocol = (string)scanTable.Rows[i][ResourceStringTable.LoadString(-800776624)];
			string initString = (string)scanTable.Rows[i][ResourceStringTable.LoadString(-800756555)];
			string ecuName = (string)scanTable.Rows[i][ResourceStringTable.LoadString(-800756979)];
			SerialDevice4 device = SerialDevice4.Create(protocol, initString, address, infoCommands, pollCommands);
			// Set before the null check, so rows with no session class still move the bar.
			progressValue = i;
			// Create returns null for an interface text it does not know, and the row is skipped
			// silently.
			if (device == null)
			{
				continue;
			}
			if (cancelRequested)
			{
				scanFinished = true;
				return;
			}
			// For these three interfaces, waits 2 s in 20 steps of 100 ms, so a cancel is seen
			// within about 100 ms.
			if (protocol == ResourceStringTable.LoadString(-800760107) || protocol == ResourceStringTable.LoadString(-800760172) || protocol == ResourceStringTable.LoadString(-800760199))
			{
				for (int j = 0; j < 20; j++)
				{
					Thread.Sleep(100);
					if (cancelRequested)
					{
						scanFinished = true;
						return;
					}
				}
			}
			if (AppSettings.InterfaceNumber() == 3)
			{
				// Interface 3 waits 6.5 seconds per answering unit and is not interruptible by cancel.
				Thread.Sleep(6500);
			}
			// Runs Connect(null, true) on this thread, which sets the code that GetEcuCode
			// returns.
			device.ReadIdentification();
			if (cancelRequested)
			{
				scanFinished = true;
				return;
			}
			// An empty code means the unit did not answer, and nothing is logged for it.
			if (device.GetEcuCode() == string.Empty)
			{
				continue;
			}
			// This text is kept if either lookup below finds no row.
			string description = ResourceStringTable.LoadString(-800776401);
			// Two-step lookup: the code gives a channel key in IdentifierTable, and that key gives
			// the description in DescriptionTable; only the first match of each is used.
			DataRow[] rows = tables.IdentifierTable.Select(ResourceStringTable.LoadString(-800776375) + EscapeFilterValue(device.GetEcuCode()) + ResourceStringTable.LoadString(-800776359));
			if (rows.Length > 0)
			{
				string channelKey = (string)rows[0][ResourceStringTable.LoadString(-800794470)];
				rows = tables.DescriptionTable.Select(ResourceStringTable.LoadString(-800776367) + EscapeFilterValue(channelKey) + ResourceStringTable.LoadString(-800776359));
				if (rows.Length > 0)
				{
					description = (string)rows[0][ResourceStringTable.LoadString(-800756606)];
				}
			}
			logText = logText + ecuName + Environment.NewLine + description + Environment.NewLine + ResourceStringTable.LoadString(-800776350) + device.GetEcuCode() + Environment.NewLine + Environment.NewLine;
			logShown = false;
		}
		logText = logText + ResourceStringTable.LoadString(-800776333) + Environment.NewLine;
		logShown = false;
		// The last loop index is Rows.Count - 1, for example 15 of 16 rows, so this makes
		// progressValue 16 and fills the bar.
		progressValue++;
		scanFinished = true;
	}

	/// <summary>
	/// Runs on the UI thread. The log is copied only when it has changed, and the caret moves to
	/// the end so the newest lines scroll into view.
	/// </summary>
	private void RefreshTimer_Tick(object sender, EventArgs e)
	{
		if (!logShown)
		{
			logShown = true;
			logTextBox.Text = logText;
			logTextBox.SelectionStart = logTextBox.Text.Length;
			logTextBox.ScrollToCaret();
		}
		// The bar only moves forward and never exceeds progressValue.
		if (progressBar.Value < progressValue)
		{
			progressBar.Value = progressValue;
		}
	}

	/// <summary>
	/// Blocks the UI thread for up to 50 × 100 ms = 5 s waiting for the worker; after that the form
	/// closes even if scanFinished is still false.
	/// </summary>
	private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
	{
		cancelRequested = true;
		for (int remaining = 50; remaining > 0 && !scanFinished; remaining--)
		{
			Thread.Sleep(100);
		}
	}

	/// <summary>
	/// Empty handler; when the form is shown as a dialog, the button's DialogResult of OK closes it
	/// and raises FormClosing.
	/// </summary>
	private void CloseButton_Click(object sender, EventArgs e)
	{
	}
}
