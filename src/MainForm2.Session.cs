using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenviNor;

public sealed partial class MainForm2 : Form
{
    /// <summary>
    /// Runs on the session's thread. Invoke marshals the call to the UI thread and blocks until
    /// ShowWarning returns.
    /// </summary>
    private void HandleCommandStarted(object sender, ResultEventArgs e)
    {
        ShowWarningHandler handler = new ShowWarningHandler(ShowWarning);
        object[] args = new object[5];
        args[0] = e.GetMessage();
        // Passing this subtitle makes the dialog treat the message as waiting, so the subtitle
        // gets the animated suffix.
        args[1] = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783759));
        args[2] = string.Empty;
        args[3] = false;
        // A timeout of 0 turns off auto-close, so the error stays up until it is closed elsewhere.
        args[4] = 0;
        this.Invoke(handler, args);
    }

    private void HandleCommandResult(object sender, ResultEventArgs e)
    {
        // The three entries are logged in the session's thread before the UI update, and the empty
        // entry separates records.
        SessionLog.Log(e.GetMessage(), 2);
        SessionLog.Log(e.GetDetails(), 2);
        SessionLog.Log(string.Empty, 2);
        ShowWarningHandler handler = new ShowWarningHandler(ShowWarning);
        object[] args = new object[5];
        args[0] = e.GetMessage();
        args[1] = e.GetDetails();
        string detail;
        // The answer flag controls three arguments: the extra detail text, whether Y/N closes the
        // dialog, and the timeout.
        if (e.NeedsAnswer())
        {
            detail = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782787));
        }
        else
        {
            detail = string.Empty;
        }
        args[2] = detail;
        args[3] = e.NeedsAnswer();
        // A status that waits for an answer never times out. Other statuses close after 2000 ms,
        // which is about five 400 ms blink ticks.
        args[4] = (e.NeedsAnswer() ? 0 : 2000);
        this.Invoke(handler, args);
    }

    /// <summary>
    /// This does nothing when no overlay is open, so a late session event after CloseWarningDialog
    /// is dropped.
    /// </summary>
    private void ShowWarning(string title, string subtitle, string detail, bool closeOnAnswer, int timeout)
    {
        if (progressDialog != null)
        {
            progressDialog.UpdateContent(title, subtitle, detail, closeOnAnswer, timeout);
        }
    }

    private void HandleConnected(object sender, EventArgs e)
    {
        // Closing must happen on the UI thread, because the form was created there.
        this.Invoke(new CloseHandler(CloseWarningDialog));
    }

    private void CloseWarningDialog()
    {
        if (progressDialog != null)
        {
            progressDialog.Close();
        }
        // The field is cleared even if it was already null, so later calls see "no dialog".
        progressDialog = null;
    }

    /// <summary>
    /// Arrives on the session's thread. Only the confirmed flag is passed across to the UI thread.
    /// </summary>
    private void HandleDisconnected(object sender, ScanEventArgs2 e)
    {
        SetStateHandler handler = new SetStateHandler(ApplySessionClosed);
        object[] args = new object[1];
        args[0] = e.IsConfirmed();
        this.Invoke(handler, args);
    }

    private void ApplySessionClosed(bool confirmed)
    {
        connectButton.Enabled = true;
        settingsButton.Enabled = true;
        disconnectButton.Enabled = false;
        scanButton.Enabled = true;
        statusLabel.Text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800769071));
        // The selection tab is inserted at the front only once, so repeated closings do not add
        // it twice.
        if (!mainTabs.TabPages.Contains(selectionTab))
        {
            mainTabs.TabPages.Insert(0, selectionTab);
            mainTabs.SelectedTab = selectionTab;
        }

        // In simulation mode, the diagnostic tabs and the timers change only when the result is
        // confirmed. Otherwise they are always applied.
        if (!SessionLog.SimulationMode || confirmed)
        {
            HideDiagnosticTabs(true);
        }

        EnsureTabVisible(resultsTab);
        EnsureTabVisible(logTab);
        if (!SessionLog.SimulationMode || confirmed)
        {
            faultRefreshTimer.Enabled = false;
            uiTimer.Enabled = false;
        }

        // The report is taken before session is set to null below. Swapping these two steps
        // would fail.
        reportText = session.GetFailureReason();
        // The export button is shown only when the log has more than 20 entries.
        exportButton.Visible = SessionLog.GetLogLength() > 20;
        SessionLog.FlushLogToFile();
        // Simulation mode ends after every result, so the next scan starts in normal mode.
        SessionLog.SimulationMode = false;
        session = null;
        if (progressDialog != null)
        {
            progressDialog.Close();
        }
        progressDialog = null;
    }
    
    private void OpenScanWindow(object sender, EventArgs e)
    {
        using (MainForm scanWindow = new MainForm())
        {
            scanWindow.ShowDialog();
        }
    }

    private static int CompareByName(TableDataRowP first, TableDataRowP second)
    {
        return first.Name.CompareTo(second.Name);
    }

    /// <summary>
    /// Items with an empty category sort under a fixed resource label instead of the empty string.
    /// Ties are broken by name.
    /// </summary>
    private static int CompareByCategory(TableDataRowP first, TableDataRowP second)
    {
        string firstCategory = first.getDataItem().Note;
        string secondCategory = second.getDataItem().Note;
        if (first.getDataItem().Note == string.Empty)
        {
            firstCategory = ResourceStringTable.LoadString(-800769044);
        }
        if (second.getDataItem().Note == string.Empty)
        {
            secondCategory = ResourceStringTable.LoadString(-800769044);
        }
        if (firstCategory == secondCategory)
        {
            return first.Name.CompareTo(second.Name);
        }
        return firstCategory.CompareTo(secondCategory);
    }

    private sealed class SelectionState
    {
        public string label;
        public MainForm2 owner;

        /// <summary>
        /// Loads the unit's identifiers and fault descriptions. A failure is logged and the
        /// session goes on without them.
        /// </summary>
        public void Run()
        {
            try
            {
                owner.LoadTableRows(label);
            }
            catch (Exception ex)
            {
                SessionLog.Log(ex.Message, 1);
            }
        }
    }

    private delegate void ShowWarningHandler(string title, string subtitle, string detail, bool closeOnAnswer, int timeout);

    private delegate void RefreshHandler();

    private delegate void SetStateHandler(bool confirmed);

    private delegate void CloseHandler();

    private delegate void NotifyHandler();

    /// <summary>
    /// The clear worker's end on the UI thread: the fault text is updated and the clear dialog,
    /// which has no timeout, is closed.
    /// </summary>
    private void UpdateSelectedRecordText()
    {
        UpdateSelectedRecordText(null, null);
        CloseWarningDialog();
    }

    /// <summary>
    /// Rebinds the parameter list, sorted by name or by category; with the check box ticked it
    /// lists only the selected parameters.
    /// </summary>
    private void RefreshParamList(object sender, EventArgs e)
    {
        List<TableDataRowP> rows = EcuHelpers.ToTableRows(paramCommands);
        if (selectedOnlyCheckBox.Checked)
        {
            rows = rows.FindAll(row => row.Selected);
        }
        rows.Sort(sortByCategory ? new Comparison<TableDataRowP>(CompareByCategory) : new Comparison<TableDataRowP>(CompareByName));
        paramGrid.DataSource = rows;
    }

    private void OnSortClicked(object sender, EventArgs e)
    {
        sortByCategory = !sortByCategory;
        RefreshParamList(sender, e);
    }

    /// <summary>
    /// Samples are recorded only while live mode is on.
    /// </summary>
    private void SetLiveMode(bool live)
    {
        SessionLog.AdaptivePolling = live;
    }

    /// <summary>
    /// During a session a new measurement set over the selected parameters is recorded; without
    /// one, the last recording is shown. Each column gets a row panel, and each of the set's
    /// steps a chart.
    /// </summary>
    private void StartLiveView()
    {
        if (session != null)
        {
            SessionLog.Samples.Add(new MeasurementSet(SessionLog.VehicleName, paramCommands.FindAll(command => command.Enabled)));
            SessionLog.SampleIndex = SessionLog.Samples.Count - 1;
        }
        foreach (Control control in new List<Control>(liveRowsPanel.Controls.Cast<Control>().Concat(liveChartsPanel.Controls.Cast<Control>())))
        {
            control.Dispose();
        }
        MeasurementSet set = SessionLog.CurrentSample();
        if (set == null)
        {
            return;
        }
        for (int column = 0; column < set.ColumnNames.Count; column++)
        {
            PageRowPanel row = new PageRowPanel(column);
            row.Size = new Size(220, 80);
            liveRowsPanel.Controls.Add(row);
        }
        for (int step = set.Step - 1; step >= 0; step--)
        {
            ChartPanel chart = new ChartPanel(step);
            chart.Dock = set.Step == 1 ? DockStyle.Fill : DockStyle.Top;
            chart.Height = liveChartsPanel.Height / set.Step;
            liveChartsPanel.Controls.Add(chart);
        }
        liveTimer.Enabled = true;
    }

    private void StopLiveView()
    {
        liveTimer.Enabled = false;
        SetLiveMode(false);
    }

    /// <summary>
    /// Repaints the row panels and the charts with the newest samples.
    /// </summary>
    private void RefreshLiveView(object sender, EventArgs e)
    {
        liveRowsPanel.Invalidate(true);
        liveChartsPanel.Invalidate(true);
    }

    /// <summary>
    /// Translates every control whose tag the catalog knows, as the settings dialog does, and
    /// applies the title and subtitle fonts.
    /// </summary>
    private void ApplyLocalization()
    {
        List<Control> controls = SettingsForm.CollectControls(this, 1);
        controls.AddRange(new Control[] { selectionTab, identificationTab, faultsTab, parametersTab, resultsTab, routinesTab, adjustmentsTab, logTab });
        foreach (Control control in controls)
        {
            string text = control.Tag == null ? null : ResourceCatalog.GetValue(control.Tag.ToString());
            if (text != null)
            {
                control.Text = text;
            }
        }
        vehicleLabel.Font = AppSettings.TitleFont();
        moduleLabel.Font = AppSettings.SubtitleFont();
    }

    private void OnVehicleSelected(object sender, EventArgs e)
    {
        modelGrid.DataSource = RowsWith(selectionTables.ModelTable, "Vehicle", SelectedCell(vehicleGrid, "Id"));
    }

    private void OnModelSelected(object sender, EventArgs e)
    {
        unitGrid.DataSource = RowsWith(selectionTables.UnitTable, "Model", SelectedCell(modelGrid, "Id"));
    }

    private static object SelectedCell(DataGridView grid, string column)
    {
        return grid.SelectedRows.Count == 0 ? null : ((DataRowView)grid.SelectedRows[0].DataBoundItem)[column];
    }

    private static DataTable RowsWith(DataTable table, string column, object value)
    {
        DataTable rows = table.Clone();
        foreach (DataRow row in table.Rows)
        {
            if (row[column].Equals(value))
            {
                rows.ImportRow(row);
            }
        }
        return rows;
    }

    /// <summary>
    /// Selects the last unit chosen (AppSettings.LastUnitId), its model and its vehicle; each
    /// selection narrows the next grid.
    /// </summary>
    private void SelectRelatedRows()
    {
        foreach (DataRow unit in selectionTables.UnitTable.Rows)
        {
            if ((int)unit["Id"] != AppSettings.LastUnitId())
            {
                continue;
            }
            foreach (DataRow model in selectionTables.ModelTable.Rows)
            {
                if (model["Id"].Equals(unit["Model"]))
                {
                    SelectRow(vehicleGrid, "Id", model["Vehicle"]);
                }
            }
            SelectRow(modelGrid, "Id", unit["Model"]);
            SelectRow(unitGrid, "Id", unit["Id"]);
        }
    }

    private static void SelectRow(DataGridView grid, string column, object value)
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (((DataRowView)row.DataBoundItem)[column].Equals(value))
            {
                grid.CurrentCell = row.Cells[0];
                row.Selected = true;
                return;
            }
        }
    }

    /// <summary>
    /// Runs the clear or adjust command that was double-clicked. Where it offers choices, the
    /// user picks one first: the command then goes out with that key alone, its value written
    /// into the last byte of its last frame.
    /// </summary>
    private void RunSelectedCommand(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || session == null || progressDialog != null)
        {
            return;
        }
        DeviceCommand command = ((TableDataRowP)((DataGridView)sender).Rows[e.RowIndex].DataBoundItem).getDataItem();
        if (command.Keys.Length > 0)
        {
            SelectionDialog selection = new SelectionDialog(command.Title, command.GetResult(), Array.ConvertAll(command.Keys, key => key.Substring(4)), 1);
            int choice = selection.ShowDialog() == DialogResult.OK ? selection.GetSelectedIndices()[0] : -1;
            if (choice < 0)
            {
                return;
            }
            byte[][] frames = Array.ConvertAll(command.Frames, frame => (byte[])frame.Clone());
            byte[] last = frames[frames.Length - 1];
            last[last.Length - 1] = byte.Parse(command.Keys[choice].Substring(2, 2), NumberStyles.HexNumber);
            command = new DeviceCommand(frames, command.SkipBytes, command.MaxLength, command.Title, command.Options, command.Protocol, command.Note, new string[] { command.Keys[choice] }, command.Label);
        }
        progressDialog = new WarningDialog(command.Title, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783759)), string.Empty, false, 0);
        session.StartCommand(command);
        progressDialog.ShowDialog();
        progressDialog = null;
    }

    private void OnExportClicked(object sender, EventArgs e)
    {
        using (SaveFileDialog dialog = new SaveFileDialog())
        {
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                File.WriteAllText(dialog.FileName, SessionLog.GetLogText());
            }
        }
    }

    /// <summary>
    /// Closing the window ends an open session and saves the settings that the program changed
    /// outside the settings dialog (the notice's choice, the last unit, the activation codes).
    /// </summary>
    private void EndSession(object sender, FormClosingEventArgs e)
    {
        StopLiveView();
        if (session != null)
        {
            session.Disconnect(false, true);
        }
        AppSettings.SaveToRegistry();
    }
}
