/*
 * Shows one column of the current measurement sample: its name, a command and protocol line,
 * minimum and maximum labels, and four check boxes that mirror flag entries 0 to 3 of that column.
 * The constructor loads the name and flags once. The Paint handler refreshes the labels and check
 * box visibility. Each check box handler writes its state back into the sample and sets
 * SessionLog.LogToConsole. Failures are caught and passed to SessionLog.Log with level 1.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// One row of a log page, bound to column columnIndex of the sample returned by
/// SessionLog.CurrentSample(); every handler re-reads that sample rather than caching it.
/// </summary>
public sealed class PageRowPanel : Panel
{
    private Label commandLabel;
    private Label minimumLabel;
    private Label maximumLabel;
    private CheckBox firstFlagCheckBox;
    private CheckBox secondFlagCheckBox;
    private CheckBox thirdFlagCheckBox;
    private CheckBox fourthFlagCheckBox;
    private Label nameLabel;
    /// <summary>
    /// Fixed index into the sample's per-column lists: names, flags, commands, protocols, and
    /// minimum and maximum labels.
    /// </summary>
    private int columnIndex;

    public PageRowPanel(int column)
    {
        columnIndex = column;
        // This must run before the try block because it creates the controls and attaches the
        // CheckedChanged handlers. A flag loaded as true therefore fires its handler, which writes
        // the same value back.
        InitializeComponent();
        // A null sample or an index past the end lands in the catch, so the name label and check
        // boxes keep their designer values.
        try
        {
            MeasurementSet set = SessionLog.CurrentSample();
            nameLabel.Text = set.ColumnNames[columnIndex];
            firstFlagCheckBox.Checked = set.ColumnFlags[columnIndex][0];
            secondFlagCheckBox.Checked = set.ColumnFlags[columnIndex][1];
            thirdFlagCheckBox.Checked = set.ColumnFlags[columnIndex][2];
            fourthFlagCheckBox.Checked = set.ColumnFlags[columnIndex][3];
        }
        catch (Exception)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800773163), 1);
        }
        // The label is cleared here and filled only by the Paint handler while the last sample is
        // selected.
        commandLabel.Text = string.Empty;
    }

    private void OnPanelPaint(object sender, PaintEventArgs e)
    {
        MeasurementSet set = SessionLog.CurrentSample();
        if (set == null)
        {
            return;
        }
        if (set.ColumnNames.Count <= columnIndex)
        {
            return;
        }
        if (set.ColumnNames[columnIndex] == null)
        {
            return;
        }

        try
        {
            // The first box is never hidden here. Step decides how many of the others show; for
            // example, Step 3 shows three boxes and hides the fourth.
            secondFlagCheckBox.Visible = set.Step > 1;
            thirdFlagCheckBox.Visible = set.Step > 2;
            fourthFlagCheckBox.Visible = set.Step > 3;
            // This runs only when the selected sample is the newest one; otherwise the label keeps
            // the text it last had.
            if (SessionLog.SampleIndex == SessionLog.Samples.Count - 1)
            {
                commandLabel.Text = set.Commands[columnIndex].GetResult() + ResourceStringTable.LoadString(-800756651) + set.ColumnProtocols[columnIndex];
            }
            // With no records, the minimum and maximum labels are blanked rather than left showing
            // earlier values.
            if (set != null && set.Records.Count > 0)
            {
                minimumLabel.Text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800773367)) + ResourceStringTable.LoadString(-800783007) + set.MinimumLabels[columnIndex];
                maximumLabel.Text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800773372)) + ResourceStringTable.LoadString(-800783007) + set.MaximumLabels[columnIndex];
            }
            else
            {
                minimumLabel.Text = string.Empty;
                maximumLabel.Text = string.Empty;
            }
        }
        catch (Exception)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800773345), 1);
        }
    }

    private void InitializeComponent()
    {
        this.nameLabel = new System.Windows.Forms.Label();
        this.commandLabel = new System.Windows.Forms.Label();
        this.minimumLabel = new System.Windows.Forms.Label();
        this.maximumLabel = new System.Windows.Forms.Label();
        this.firstFlagCheckBox = new System.Windows.Forms.CheckBox();
        this.secondFlagCheckBox = new System.Windows.Forms.CheckBox();
        this.thirdFlagCheckBox = new System.Windows.Forms.CheckBox();
        this.fourthFlagCheckBox = new System.Windows.Forms.CheckBox();
        this.SuspendLayout();

        this.nameLabel.AutoSize = true;
        this.nameLabel.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.nameLabel.Location = new System.Drawing.Point(2, 2);
        this.nameLabel.Name = ResourceStringTable.LoadString(-800773321);
        this.nameLabel.Size = new System.Drawing.Size(208, 18);
        this.nameLabel.TabIndex = 0;
        this.nameLabel.Text = ResourceStringTable.LoadString(-800773286);

        this.commandLabel.AutoSize = true;
        this.commandLabel.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.commandLabel.Location = new System.Drawing.Point(2, 30);
        this.commandLabel.Name = ResourceStringTable.LoadString(-800773265);
        this.commandLabel.Size = new System.Drawing.Size(76, 17);
        this.commandLabel.TabIndex = 0;
        this.commandLabel.Text = ResourceStringTable.LoadString(-800773250);

        this.minimumLabel.AutoSize = true;
        this.minimumLabel.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.minimumLabel.Location = new System.Drawing.Point(122, 24);
        this.minimumLabel.Name = ResourceStringTable.LoadString(-800772979);
        this.minimumLabel.Size = new System.Drawing.Size(78, 13);
        this.minimumLabel.TabIndex = 0;
        this.minimumLabel.Text = ResourceStringTable.LoadString(-800772961);

        this.maximumLabel.AutoSize = true;
        this.maximumLabel.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.maximumLabel.Location = new System.Drawing.Point(122, 38);
        this.maximumLabel.Name = ResourceStringTable.LoadString(-800772957);
        this.maximumLabel.Size = new System.Drawing.Size(78, 13);
        this.maximumLabel.TabIndex = 0;
        this.maximumLabel.Text = ResourceStringTable.LoadString(-800772939);

        this.firstFlagCheckBox.AutoSize = true;
        this.firstFlagCheckBox.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.firstFlagCheckBox.Location = new System.Drawing.Point(5, 54);
        this.firstFlagCheckBox.Name = ResourceStringTable.LoadString(-800772903);
        this.firstFlagCheckBox.Size = new System.Drawing.Size(38, 20);
        this.firstFlagCheckBox.TabIndex = 0;
        this.firstFlagCheckBox.Text = ResourceStringTable.LoadString(-800737999);
        this.firstFlagCheckBox.UseVisualStyleBackColor = true;
        this.firstFlagCheckBox.CheckedChanged += new System.EventHandler(this.OnFirstFlagChanged);

        this.secondFlagCheckBox.AutoSize = true;
        this.secondFlagCheckBox.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.secondFlagCheckBox.Location = new System.Drawing.Point(45, 54);
        this.secondFlagCheckBox.Name = ResourceStringTable.LoadString(-800772887);
        this.secondFlagCheckBox.Size = new System.Drawing.Size(38, 20);
        this.secondFlagCheckBox.TabIndex = 0;
        this.secondFlagCheckBox.Text = ResourceStringTable.LoadString(-800738413);
        this.secondFlagCheckBox.UseVisualStyleBackColor = true;
        this.secondFlagCheckBox.CheckedChanged += new System.EventHandler(this.OnSecondFlagChanged);

        this.thirdFlagCheckBox.AutoSize = true;
        this.thirdFlagCheckBox.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.thirdFlagCheckBox.Location = new System.Drawing.Point(85, 54);
        this.thirdFlagCheckBox.Name = ResourceStringTable.LoadString(-800772871);
        this.thirdFlagCheckBox.Size = new System.Drawing.Size(38, 20);
        this.thirdFlagCheckBox.TabIndex = 0;
        this.thirdFlagCheckBox.Text = ResourceStringTable.LoadString(-800737313);
        this.thirdFlagCheckBox.UseVisualStyleBackColor = true;
        this.thirdFlagCheckBox.CheckedChanged += new System.EventHandler(this.OnThirdFlagChanged);

        this.fourthFlagCheckBox.AutoSize = true;
        this.fourthFlagCheckBox.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.fourthFlagCheckBox.Location = new System.Drawing.Point(125, 54);
        this.fourthFlagCheckBox.Name = ResourceStringTable.LoadString(-800773111);
        this.fourthFlagCheckBox.Size = new System.Drawing.Size(38, 20);
        this.fourthFlagCheckBox.TabIndex = 0;
        this.fourthFlagCheckBox.Text = ResourceStringTable.LoadString(-800781703);
        this.fourthFlagCheckBox.UseVisualStyleBackColor = true;
        this.fourthFlagCheckBox.CheckedChanged += new System.EventHandler(this.OnFourthFlagChanged);

        this.Controls.Add(this.nameLabel);
        this.Controls.Add(this.commandLabel);
        this.Controls.Add(this.minimumLabel);
        this.Controls.Add(this.maximumLabel);
        this.Controls.Add(this.firstFlagCheckBox);
        this.Controls.Add(this.secondFlagCheckBox);
        this.Controls.Add(this.thirdFlagCheckBox);
        this.Controls.Add(this.fourthFlagCheckBox);
        this.Paint += new System.Windows.Forms.PaintEventHandler(this.OnPanelPaint);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private void OnFirstFlagChanged(object sender, EventArgs e)
    {
        try
        {
            MeasurementSet set = SessionLog.CurrentSample();
            if (set == null) { return; }
            if (set.ColumnNames.Count <= columnIndex) { return; }
            // This writes index 0 of the column's flag array. The other three handlers write
            // indexes 1, 2 and 3 in the same way, so the inner array needs at least four entries.
            set.ColumnFlags[columnIndex][0] = firstFlagCheckBox.Checked;
            // This is set after every successful write, including those fired while the
            // constructor loads the flags.
            SessionLog.LogToConsole = true;
        }
        catch (Exception)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800773095), 1);
        }
    }

    private void OnSecondFlagChanged(object sender, EventArgs e)
    {
        try
        {
            MeasurementSet set = SessionLog.CurrentSample();
            if (set == null) { return; }
            if (set.ColumnNames.Count <= columnIndex) { return; }
            set.ColumnFlags[columnIndex][1] = secondFlagCheckBox.Checked;
            SessionLog.LogToConsole = true;
        }
        catch (Exception)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800773071), 1);
        }
    }

    private void OnThirdFlagChanged(object sender, EventArgs e)
    {
        try
        {
            MeasurementSet set = SessionLog.CurrentSample();
            if (set == null) { return; }
            if (set.ColumnNames.Count <= columnIndex) { return; }
            set.ColumnFlags[columnIndex][2] = thirdFlagCheckBox.Checked;
            SessionLog.LogToConsole = true;
        }
        catch (Exception)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800773015), 1);
        }
    }

    private void OnFourthFlagChanged(object sender, EventArgs e)
    {
        try
        {
            MeasurementSet set = SessionLog.CurrentSample();
            if (set == null) { return; }
            if (set.ColumnNames.Count <= columnIndex) { return; }
            set.ColumnFlags[columnIndex][3] = fourthFlagCheckBox.Checked;
            SessionLog.LogToConsole = true;
        }
        catch (Exception)
        {
            SessionLog.Log(ResourceStringTable.LoadString(-800772735), 1);
        }
    }
}
