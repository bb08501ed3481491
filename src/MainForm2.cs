/*
 * Connects the form to the unit picked in the unit grid, loads that unit's command and record
 * tables, and keeps the diagnostic tabs, grids and log in step with the live session.
 * OnConnectClicked checks the interface number, calls LoadSelectedRowData to fill the four command
 * lists and assign session, attaches handlers and blocks on a modal progress dialog, then rebuilds
 * the tabs and runs the identifier and error-count checks. Once connected, uiTimer polls the
 * connection, flashes the adapter warning and redraws parameter values. The tab, grid and button
 * handlers share session, progressDialog, the command lists, faultDescriptions and
 * knownIdentifiers. A non-null progressDialog also makes OnConnectClicked return at once.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Management;
using System.Data;
using System.Globalization;
using FenviNor;

public sealed partial class MainForm2 : Form
{
        /// <summary>
        /// Needs a selected row in unitGrid, because SelectedRows[0] throws on an empty selection.
        /// Reads the row's cells, rebuilds the four command lists from the command table, binds
        /// them to their grids and assigns session. OnConnectClicked attaches its handlers only
        /// after this returns.
        /// </summary>
        private void LoadSelectedRowData()
        {
          SelectionState state = new SelectionState();
          state.owner = this;
          // state.label holds the module column text. The prefix checks at the end of this method
          // read it to pick the session type.
          state.label = this.unitGrid.SelectedRows[0].Cells[this.moduleColumn.Name].Value.ToString();
          string interfaceName = this.unitGrid.SelectedRows[0].Cells[this.interfaceColumn.Name].Value.ToString();
          string addressText = this.unitGrid.SelectedRows[0].Cells[this.addressColumn.Name].Value.ToString();
          string variant = this.unitGrid.SelectedRows[0].Cells[this.variantColumn.Name].Value.ToString();
          string support = this.unitGrid.SelectedRows[0].Cells[this.supportColumn.Name].Value.ToString();
          // LogEnabled is true only when the support cell matches the resource string exactly.
          // Simulation mode can still force it on further down.
          SessionLog.LogEnabled = support == ResourceStringTable.LoadString(-800737999);
          // The lists are cleared, not replaced, so the same instances fill the grids and go to
          // the session constructor. Clearing them keeps the commands of a previously selected
          // unit from building up.
          this.infoCommands.Clear();
          this.paramCommands.Clear();
          this.routineCommands.Clear();
          this.adjustCommands.Clear();
          ReadingTables commandTables = new ReadingTables();
          DataView view = new DataView(commandTables.CommandTable);
          foreach (DataRowView dataRowView in view)
          {
            // The type column picks the target list in the switch below. A value outside 1 to 4
            // matches no case, so that command is built but added to no list.
            int commandType = EcuHelpers.ToIntOrZero(dataRowView[ResourceStringTable.LoadString(-800794484)]);
            DeviceCommand command = new DeviceCommand();
            command.Frames = EcuHelpers.ParseHexGroups(EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794455)]));
            command.SkipBytes = EcuHelpers.ToIntOrZero(dataRowView[ResourceStringTable.LoadString(-800794440)]);
            command.MaxLength = EcuHelpers.ToIntOrZero(dataRowView[ResourceStringTable.LoadString(-800794424)]);
            // The title is looked up in the catalog by the same numeric column that also fills
            // ResultCode. When the lookup gives nothing, the text column is used as the fallback.
            command.Title = ResourceCatalog.GetMessageOrDefault(EcuHelpers.ToIntOrZero(dataRowView[ResourceStringTable.LoadString(-800794567)]), EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794407)]));
            command.Options = EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794391)]);
            // The protocol text is both the lookup key and the default, so a value with no catalog
            // entry passes through unchanged.
            command.Protocol = ResourceCatalog.GetValueOrDefault(EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794372)]), EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794372)]));
            command.Note = EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794616)]);
            command.Keys = EcuHelpers.ParseRecords(EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794618)]));
            command.Label = EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794601)]);
            command.ResultCode = EcuHelpers.ToIntOrZero(dataRowView[ResourceStringTable.LoadString(-800794567)]);
            // Example: a row whose type is 2 goes only to paramCommands, which later feeds the
            // parameters grid, the routines tab's selected list and the session.
            switch (commandType)
            {
              case 1:
                this.infoCommands.Add(command);
                break;
              case 2:
                this.paramCommands.Add(command);
                break;
              case 3:
                this.routineCommands.Add(command);
                break;
              case 4:
                this.adjustCommands.Add(command);
                break;
            }
          }
          // The address cell is read as hex, so "1A" gives 26. Non-hex text throws FormatException
          // and "100" throws OverflowException. In either case the lists are already filled, but
          // the grids are not rebound and session is not assigned.
          byte address = byte.Parse(addressText, NumberStyles.HexNumber);
          // Each grid gets row wrappers built from its list. The wrappers expose the underlying
          // DeviceCommand through getDataItem.
          this.paramGrid.DataSource = EcuHelpers.ToTableRows(this.paramCommands);
          this.infoGrid.DataSource = EcuHelpers.ToTableRows(this.infoCommands);
          this.routineGrid.DataSource = EcuHelpers.ToTableRows(this.routineCommands);
          this.adjustGrid.DataSource = EcuHelpers.ToTableRows(this.adjustCommands);
          // The worker thread starts before session is assigned below, so state.Run runs
          // alongside the rest of this method and must not rely on session being set yet.
          new Thread(new ThreadStart(state.Run)).Start();
          // This runs after the support check, so in simulation an unsupported unit still passes
          // the logging checks in OnConnectClicked.
          if (SessionLog.SimulationMode)
            SessionLog.LogEnabled = true;
          // Both prefixes build an FtpSyncJob, and every other module goes through
          // SerialDevice4.Create with the interface name. OnConnectClicked casts session to
          // FtpSyncJob for the same two prefixes, and that cast depends on this choice.
          if (state.label.StartsWith(ResourceStringTable.LoadString(-800794503)))
            this.session = new FtpSyncJob(address, variant, this.infoCommands, this.paramCommands);
          else if (state.label.StartsWith(ResourceStringTable.LoadString(-800783347)))
            this.session = new FtpSyncJob(address, variant, this.infoCommands, this.paramCommands);
          else
            this.session = SerialDevice4.Create(interfaceName, variant, address, this.infoCommands, this.paramCommands);
        }
        
        /// <summary>
        /// Fills knownIdentifiers for the module name, then fills faultDescriptions with the record
        /// descriptions from that module's scan tables. OnConnectClicked uses both lists after a
        /// connect.
        /// </summary>
        private void LoadTableRows(string name)
        {
          this.knownIdentifiers = new List<string>();
          ConfigTables config = new ConfigTables();
          // The filter expression is built by putting name between two fixed strings. Each
          // matching row adds one identifier string.
          foreach (DataRow dataRow in config.IdentifierTable.Select(ResourceStringTable.LoadString(-800776367) + name + ResourceStringTable.LoadString(-800776359)))
            this.knownIdentifiers.Add(EcuHelpers.FormatValue(dataRow[ResourceStringTable.LoadString(-800756523)]));

          EcuHelpers.RefreshCheckTime();
          // The list is reset before the prefix check, so the three excluded prefixes leave it
          // empty. An empty list keeps the faults tab hidden and faultRefreshTimer off in
          // OnConnectClicked.
          this.faultDescriptions = new List<PageRecord>();
          if (name.StartsWith(ResourceStringTable.LoadString(-800783335)) || name.StartsWith(ResourceStringTable.LoadString(-800783338)) || name.StartsWith(ResourceStringTable.LoadString(-800783347)))
            return;
          ScanTables faultTables = new ScanTables(name);
          DataView view = new DataView(faultTables.FaultTable);
          foreach (DataRowView dataRowView in view)
          {
            PageRecord record = new PageRecord();
            record.Label = EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800735380)]);
            record.Note = EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800735364)]);
            // Size holds the numeric catalog key that RefreshRecordList passes to
            // GetMessageOrDefault, with Note as the fallback text.
            record.Size = EcuHelpers.ToIntOrZero(dataRowView[ResourceStringTable.LoadString(-800794567)]);
            record.Tag = EcuHelpers.FormatValue(dataRowView[ResourceStringTable.LoadString(-800794601)]);
            this.faultDescriptions.Add(record);
          }
        }
        
        /// <summary>
        /// A row is painted red only when WriteLogFile is off and its support cell differs from the
        /// resource string. With WriteLogFile on, every row is navy.
        /// </summary>
        private void ColorUnitRow(object sender, DataGridViewRowPrePaintEventArgs e)
        {
          string text = this.unitGrid.Rows[e.RowIndex].Cells[this.supportColumn.Name].Value.ToString();
          if (!SessionLog.WriteLogFile && !(text == ResourceStringTable.LoadString(-800737999)))
          {
            this.unitGrid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Red;
            this.unitGrid.Rows[e.RowIndex].DefaultCellStyle.SelectionForeColor = Color.Red;
          }
          else
          {
            this.unitGrid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Navy;
            this.unitGrid.Rows[e.RowIndex].DefaultCellStyle.SelectionForeColor = Color.Navy;
          }
        }

        /// <summary>
        /// A page that is missing gets appended at the end, so the final tab order follows the
        /// order of these calls.
        /// </summary>
        private void EnsureTabVisible(TabPage page)
        {
          if (!this.mainTabs.TabPages.Contains(page))
            this.mainTabs.TabPages.Add(page);
        }

        /// <summary>
        /// Removes every diagnostic tab. The log tab is removed as well only when includeLog is
        /// true.
        /// </summary>
        private void HideDiagnosticTabs(bool includeLog)
        {
          this.mainTabs.TabPages.Remove(this.identificationTab);
          this.mainTabs.TabPages.Remove(this.faultsTab);
          this.mainTabs.TabPages.Remove(this.parametersTab);
          this.mainTabs.TabPages.Remove(this.resultsTab);
          this.mainTabs.TabPages.Remove(this.routinesTab);
          this.mainTabs.TabPages.Remove(this.adjustmentsTab);
          if (!includeLog)
            return;
          this.mainTabs.TabPages.Remove(this.logTab);
        }

        /// <summary>
        /// Gives each tab its own focus or refresh action. It then starts or stops the live view
        /// and fills the routines tab's list, and it always sets SendPollCommands for the tab now
        /// selected.
        /// </summary>
        private void OnTabSelectedChanged(object sender, EventArgs e)
        {
          if (this.mainTabs.SelectedTab == this.selectionTab)
          {
            this.unitGrid.Focus();
            this.SelectRelatedRows();
          }
          else if (this.mainTabs.SelectedTab == this.logTab)
            this.logTextBox.Text = SessionLog.GetLogText();
          else if (this.mainTabs.SelectedTab == this.faultsTab)
            this.faultListGrid.Focus();
          else if (this.mainTabs.SelectedTab == this.parametersTab)
          {
            // Sorting and the selected-only filter can be used only while WriteLogFile is on.
            this.sortButton.Enabled = SessionLog.WriteLogFile;
            this.selectedOnlyCheckBox.Enabled = SessionLog.WriteLogFile;
            this.paramGrid.Focus();
          }
          else if (this.mainTabs.SelectedTab == this.routinesTab)
            this.routineGrid.Focus();
          else if (this.mainTabs.SelectedTab == this.adjustmentsTab)
            this.adjustGrid.Focus();
          // Entering the results tab switches to live mode and flags the session so fresh values
          // are pushed.
          if (this.mainTabs.SelectedTab == this.resultsTab)
          {
            this.SetLiveMode(true);
            if (this.session != null)
              this.session.SetUpdated(true);
          }
          // Leaving the results tab for any other tab reaches StopLiveView. Only the results tab
          // starts the live view.
          if (this.mainTabs.SelectedTab == this.resultsTab)
            this.StartLiveView();
          if (this.mainTabs.SelectedTab != this.resultsTab)
            this.StopLiveView();
          if (this.mainTabs.SelectedTab == this.routinesTab)
          {
            // Collects the enabled parameter commands for the routines tab. When WriteLogFile is
            // off, the loop breaks at once and the list stays empty. The count check runs after
            // each add, so at most nine rows are collected: the ninth add gives Count 9, which is
            // above 8.
            List<TableDataRowP> list = new List<TableDataRowP>();
            for (int index = 0; index < this.paramCommands.Count; ++index)
            {
              if (!SessionLog.WriteLogFile)
                break;
              DeviceCommand obj = this.paramCommands[index];
              if (obj.Enabled)
              {
                list.Add(new TableDataRowP(obj));
                if (list.Count > 8)
                  break;
              }
            }
            this.selectedParamGrid.DataSource = list;
            // session is used without a null check. These tabs are shown only after a successful
            // connect.
            this.session.SetUpdated(true);
          }
          // Poll commands go out only while the parameters, results or routines tab is selected.
          // Every other tab turns them off.
          SessionLog.SendPollCommands = this.mainTabs.SelectedTab == this.parametersTab || this.mainTabs.SelectedTab == this.resultsTab || this.mainTabs.SelectedTab == this.routinesTab;
        }

        /// <summary>
        /// Paints white on navy the info rows whose command Options equal the resource string.
        /// Other rows keep their current style.
        /// </summary>
        private void ColorHeaderRow(object sender, DataGridViewRowPrePaintEventArgs e)
        {
          if (((TableDataRowP) this.infoGrid.Rows[e.RowIndex].DataBoundItem).getDataItem().Options != ResourceStringTable.LoadString(-800783324))
            return;
          this.infoGrid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.White;
          this.infoGrid.Rows[e.RowIndex].DefaultCellStyle.SelectionForeColor = Color.White;
          this.infoGrid.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.Navy;
          this.infoGrid.Rows[e.RowIndex].DefaultCellStyle.SelectionBackColor = Color.Navy;
        }

        /// <summary>
        /// Returns when a session already exists or a dialog is open, so a second click during a
        /// modal dialog does nothing.
        /// </summary>
        private void OnConnectClicked(object sender, EventArgs e)
        {
          if (this.session != null || this.progressDialog != null)
            return;
          string interfaceName = this.unitGrid.SelectedRows[0].Cells[this.interfaceColumn.Name].Value.ToString();
          string module = this.unitGrid.SelectedRows[0].Cells[this.moduleColumn.Name].Value.ToString();
          string warning = string.Empty;

          // Each interface type allows only certain interface numbers. A non-empty warning blocks the
          // connect and shows the dialog instead.
          if (interfaceName == ResourceStringTable.LoadString(-800759904) && (AppSettings.InterfaceNumber() != 2 && AppSettings.InterfaceNumber() != 3 && AppSettings.InterfaceNumber() != 4))
            warning = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783311));
          // The warning from the first check can be replaced here. Any non-empty warning stops the
          // connect below.
          if ((interfaceName == ResourceStringTable.LoadString(-800760199) || interfaceName == ResourceStringTable.LoadString(-800760172)) && (AppSettings.InterfaceNumber() != 1 && AppSettings.InterfaceNumber() != 4))
            warning = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783284));

          if (warning != string.Empty)
          {
            this.EnsureTabVisible(this.logTab);
            this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783289)), string.Empty, warning, false, 4000);
            this.progressDialog.ShowDialog();
            this.progressDialog = null;
          }
          else
          {
            // The buttons are switched before the session exists. From here the disconnect button
            // is enabled, even though session is assigned only later in this method.
            this.connectButton.Enabled = false;
            this.settingsButton.Enabled = false;
            this.disconnectButton.Enabled = true;
            this.scanButton.Enabled = false;
            this.clearFaultsButton.Enabled = false;
            this.adapterWarningLabel.Visible = false;
            // The start switch --simulate runs every connect in simulation, which each session's
            // end switches off again.
            SessionLog.SimulationMode = Program.SimulateConnects;
            SessionLog.ResetErrorBuffer();
            EcuSerialSession.ReadEcuIdentifier();
            // The cell value is cast straight to int, so it must hold a boxed int.
            AppSettings.LastUnitId((int) this.unitGrid.SelectedRows[0].Cells[this.unitIdColumn.Name].Value);
            // Also needs selected rows in vehicleGrid and modelGrid. The two names are joined with
            // the same separator that the parameter log lines use.
            SessionLog.VehicleName = this.vehicleGrid.SelectedRows[0].Cells[this.vehicleNameColumn.Name].Value.ToString() + ResourceStringTable.LoadString(-800756651) + this.modelGrid.SelectedRows[0].Cells[this.modelNameColumn.Name].Value.ToString();
            SessionLog.ModuleName = this.unitGrid.SelectedRows[0].Cells[this.moduleNameColumn.Name].Value.ToString();
            this.statusLabel.Text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783278));
            // Interface numbers 1, 2 and 3 each map to their own text. Any other number, 4
            // included, falls to the last text.
            SessionLog.Log(ResourceStringTable.LoadString(-800783251) + (AppSettings.InterfaceNumber() == 1 ? ResourceStringTable.LoadString(-800782937) : (AppSettings.InterfaceNumber() == 2 ? ResourceStringTable.LoadString(-800782935) : (AppSettings.InterfaceNumber() == 3 ? ResourceStringTable.LoadString(-800782975) : ResourceStringTable.LoadString(-800783244)))), 0);
            SessionLog.Log(ResourceStringTable.LoadString(-800782924), 0);
            // This assigns session. It must run before the Attach calls below.
            this.LoadSelectedRowData();
            SessionLog.Log(ResourceStringTable.LoadString(-800782906), 0);
            // The handlers are attached before the dialog is shown, so events raised while
            // ShowDialog blocks reach the form.
            this.session.Attach(new ProgressHandler(this.HandleDisconnected));
            this.session.Attach(new ScanStatusHandler(this.HandleConnected));
            this.session.Attach(new RowChangedHandler(this.HandleCommandStarted));
            this.session.AttachStatusHandler(new RowChangedHandler(this.HandleCommandResult));
            this.reportText = string.Empty;
            // With buffering on, the later checks on LogEnabled or LogBufferingEnabled pass,
            // unless something clears the flag during the dialog.
            SessionLog.LogBufferingEnabled = true;
            this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782872)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783759)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782877)), false, 0);
            // The session receives the dialog before ShowDialog blocks. This method continues only
            // after the dialog closes.
            this.session.Attach(this.progressDialog);
            this.progressDialog.ShowDialog();
            this.progressDialog = null;
            // Failure is counted when there is no session or the session reports it is not
            // connected. reportText, reset above, is then shown as the dialog's second text.
            if (this.session == null || !this.session.IsConnected())
            {
              this.EnsureTabVisible(this.logTab);
              this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783289)), this.reportText, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782781)), false, 4000);
              this.progressDialog.ShowDialog();
              this.progressDialog = null;
            }
            else
            {
              // For this module prefix, the info grid is rebound to the current list and column 2
              // is hidden. Every other module shows column 2.
              if (module.StartsWith(ResourceStringTable.LoadString(-800783347)))
              {
                this.infoGrid.DataSource = EcuHelpers.ToTableRows(this.infoCommands);
                this.infoGrid.Columns[2].Visible = false;
              }
              else
                this.infoGrid.Columns[2].Visible = true;
              this.infoGrid.Refresh();
              this.vehicleLabel.Text = SessionLog.VehicleName;
              this.moduleLabel.Text = SessionLog.ModuleName;
              // The tabs are rebuilt only when connecting from the selection tab. That tab is
              // removed and each diagnostic tab is added only if it has commands.
              if (this.mainTabs.SelectedTab == this.selectionTab)
              {
                this.HideDiagnosticTabs(true);
                this.mainTabs.TabPages.Remove(this.selectionTab);
                this.EnsureTabVisible(this.identificationTab);
                // The faults grid gets an empty row list so that records from an earlier
                // connection are not shown before the first read.
                if (this.faultDescriptions.Count > 0 && (SessionLog.LogEnabled || SessionLog.LogBufferingEnabled))
                {
                  this.EnsureTabVisible(this.faultsTab);
                  this.faultListGrid.DataSource = EcuHelpers.ToTableRows(new List<PageRecord>());
                  this.faultListGrid.Invalidate();
                }
                if (this.paramCommands.Count > 0 && (SessionLog.LogEnabled || SessionLog.LogBufferingEnabled))
                  this.EnsureTabVisible(this.parametersTab);
                this.EnsureTabVisible(this.resultsTab);
                if (this.routineCommands.Count > 0 && (SessionLog.LogEnabled || SessionLog.LogBufferingEnabled))
                  this.EnsureTabVisible(this.routinesTab);
                if (this.adjustCommands.Count > 0 && (SessionLog.LogEnabled || SessionLog.LogBufferingEnabled))
                  this.EnsureTabVisible(this.adjustmentsTab);
                this.EnsureTabVisible(this.logTab);
                this.statusLabel.Text = SessionLog.VehicleName + ResourceStringTable.LoadString(-800777085) + SessionLog.ModuleName;
                SessionLog.Log(System.DateTime.Now.ToString(), 2);
                SessionLog.Log(ResourceStringTable.LoadString(-800782850), 2);
                SessionLog.Log(SessionLog.VehicleName, 2);
                SessionLog.Log(SessionLog.ModuleName, 2);
                if (SessionLog.SimulationMode)
                  SessionLog.Log(ResourceStringTable.LoadString(-800783101), 2);
                SessionLog.Log(ResourceStringTable.LoadString(-800783060), 2);
                SessionLog.Log(string.Empty, 2);
              }
              // Every info command's title and result is logged, whether or not the tabs were
              // rebuilt.
              for (int i = 0; i < this.infoCommands.Count; ++i)
                SessionLog.Log(this.infoCommands[i].Title + ResourceStringTable.LoadString(-800783007) + this.infoCommands[i].GetResult(), 2);
              // knownIdentifier is set when the unit's identifier matches one loaded for this module.
              bool knownIdentifier = false;
              // The unit counts as known if any loaded identifier equals the session's identifier.
              // The loop stops at the first match.
              for (int i = 0; i < this.knownIdentifiers.Count; ++i)
              {
                if (this.knownIdentifiers[i] == this.session.GetEcuCode())
                {
                  knownIdentifier = true;
                  break;
                }
              }
              // These two prefixes count as known whatever the identifier is.
              if (module.StartsWith(ResourceStringTable.LoadString(-800783338)) || module.StartsWith(ResourceStringTable.LoadString(-800783347)))
                knownIdentifier = true;
              // faultRefreshTimer starts only when descriptions were loaded for this module.
              this.uiTimer.Enabled = true;
              if (this.faultDescriptions.Count > 0)
                this.faultRefreshTimer.Enabled = true;
              this.unknownIdLabel.Visible = !knownIdentifier;
              if (!knownIdentifier)
                SessionLog.Log(this.unknownIdLabel.Text, 2);
              SessionLog.Log(string.Empty, 2);
              if (!knownIdentifier)
              {
                // The true flag gives the dialog a yes/no choice. Pressing no logs the answer and
                // closes the device.
                this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782982)), string.Empty, ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782987)), true, 0);
                this.progressDialog.ShowDialog();
                if (this.progressDialog != null && this.progressDialog.IsNoPressed())
                {
                  SessionLog.Log(ResourceStringTable.LoadString(-800782720), 1);
                  this.session.CloseDevice(false);
                }
                this.progressDialog = null;
                // In simulation, a countdown of 25 makes OnUiTimerTick flash the adapter warning
                // label for 25 ticks. The label switches between red and white on each tick and is
                // hidden once the countdown reaches 0.
                if (SessionLog.SimulationMode)
                  this.session.SetWarningCountdown(25);
              }
              // When both logging flags are off, the dialog is shown and the device is closed.
              if (!SessionLog.LogEnabled && !SessionLog.LogBufferingEnabled)
              {
                this.progressDialog = new WarningDialog(ResourceStringTable.LoadString(-800782702), ResourceStringTable.LoadString(-800782671), ResourceStringTable.LoadString(-800782624), true, 4000);
                this.progressDialog.ShowDialog();
                SessionLog.Log(ResourceStringTable.LoadString(-800782832), 1);
                this.session.CloseDevice(false);
                this.progressDialog = null;
              }
              else if (module.StartsWith(ResourceStringTable.LoadString(-800794503)))
              {
                // The cast works because LoadSelectedRowData creates an FtpSyncJob for this
                // prefix, which it reads from the same module column. The warning needs a count of
                // 3 or more: 3 shows it, 2 does not.
                if (((FtpSyncJob) this.session).CanErrorCount > 2)
                {
                  SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)) + ResourceStringTable.LoadString(-800783007) + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782814)), 2);
                  this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782814)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782787)), true, 0);
                  this.progressDialog.ShowDialog();
                  this.progressDialog = null;
                }
                // This is the end of the method, so the early return only skips the second
                // warning.
                if (((FtpSyncJob) this.session).InternalErrorCount <= 2)
                  return;
                SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)) + ResourceStringTable.LoadString(-800783007) + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782776)), 2);
                this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782776)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782787)), true, 0);
                this.progressDialog.ShowDialog();
                this.progressDialog = null;
              }
              else if (module.StartsWith(ResourceStringTable.LoadString(-800783347)))
              {
                // Same pair of error-count checks as the branch above, for the other module
                // prefix.
                if (((FtpSyncJob) this.session).CanErrorCount > 2)
                {
                  SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)) + ResourceStringTable.LoadString(-800783007) + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782814)), 2);
                  this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782814)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782787)), true, 0);
                  this.progressDialog.ShowDialog();
                  this.progressDialog = null;
                }
                if (((FtpSyncJob) this.session).InternalErrorCount <= 2)
                  return;
                SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)) + ResourceStringTable.LoadString(-800783007) + ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782776)), 2);
                this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782776)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782787)), true, 0);
                this.progressDialog.ShowDialog();
                this.progressDialog = null;
              }
            }
          }
        }
        
        /// <summary>
        /// Uses session without a null check. It depends on the disconnect button being usable only
        /// after OnConnectClicked has assigned a session.
        /// </summary>
        private void OnDisconnectClicked(object sender, EventArgs e)
        {
          SessionLog.Log(ResourceStringTable.LoadString(-800782754), 1);
          this.session.Disconnect(false, true);
          this.statusLabel.Text = string.Empty;
        }
        
        /// <summary>
        /// The form is localized again only when the settings dialog returns OK and either the
        /// language or one of the two font names changed.
        /// </summary>
        private void OnSettingsClicked(object sender, EventArgs e)
        {
          string language = AppSettings.Language();
          // Both formatted font names are joined into one string, so a single comparison detects a
          // change in either font.
          string fontsBefore = EcuHelpers.FormatFontName(AppSettings.TitleFont()) + EcuHelpers.FormatFontName(AppSettings.SubtitleFont());
          if (new SettingsForm().ShowDialog() != DialogResult.OK)
            return;
          string fontsAfter = EcuHelpers.FormatFontName(AppSettings.TitleFont()) + EcuHelpers.FormatFontName(AppSettings.SubtitleFont());
          if (language == AppSettings.Language() && fontsBefore == fontsAfter)
            return;
          this.ApplyLocalization();
        }
        
        /// <summary>
        /// Runs only while the faults tab is selected and the session is connected. A null result
        /// from ReadRecords disables clearing and logs a line, and the grid is left unchanged.
        /// </summary>
        private void RefreshRecordList(object sender, EventArgs e)
        {
          if (this.mainTabs.SelectedTab != this.faultsTab || this.session == null || !this.session.IsConnected())
            return;
          List<PageRecord> list = this.session.ReadRecords();
          if (list == null)
          {
            this.clearFaultsButton.Enabled = false;
            SessionLog.Log(ResourceStringTable.LoadString(-800782752), 0);
          }
          else if (this.faultListGrid.Rows.Count != list.Count || this.faultListGrid.Rows.Count == 0 || !((TableDataRowE) this.faultListGrid.Rows[0].DataBoundItem).Name.StartsWith(list[0].Note))
          {
            // Each record takes its text from the first description with the same Label. The
            // catalog message is appended to Note and the description tag is put before Tag. A
            // record with no match keeps its own text.
            foreach (PageRecord record in list)
            {
              foreach (PageRecord description in this.faultDescriptions)
              {
                if (description.Label == record.Label)
                {
                  record.Note = record.Note + ResourceStringTable.LoadString(-800782450) + ResourceCatalog.GetMessageOrDefault(description.Size, description.Note);
                  record.Tag = description.Tag + ResourceStringTable.LoadString(-800777345) + record.Tag;
                  break;
                }
              }
            }
            if (list.Count == 0)
            {
              // A placeholder row stands in for an empty list, so the grid always shows at least
              // one line.
              list.Add(new PageRecord(ResourceStringTable.LoadString(-800781195), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782440)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782445))));
              this.clearFaultsButton.Enabled = false;
              // noFaultsLogged limits the log to one empty-list entry, while the repeated rebuilds
              // keep returning empty lists.
              if (!this.noFaultsLogged)
              {
                SessionLog.Log(ResourceStringTable.LoadString(-800782418), 2);
                SessionLog.Log(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782440)), 2);
                SessionLog.Log(string.Empty, 2);
                this.noFaultsLogged = true;
              }
            }
            else
            {
              this.clearFaultsButton.Enabled = true;
              SessionLog.Log(ResourceStringTable.LoadString(-800782418), 2);
              for (int index = 0; index < list.Count; ++index)
              {
                // Numbering starts at 1, so the record at index 0 is logged as "1" plus the
                // separator and its note.
                SessionLog.Log(string.Concat(index + 1, ResourceStringTable.LoadString(-800783007), list[index].GetNote()), 2);
                SessionLog.Log(list[index].Tag, 2);
              }
              SessionLog.Log(string.Empty, 2);
              // Clearing the flag means the next empty read is logged again.
              this.noFaultsLogged = false;
            }
            this.faultListGrid.DataSource = EcuHelpers.ToTableRows(list);
            this.faultListGrid.Invalidate();
          }
          else
            this.clearFaultsButton.Enabled = list.Count > 0;
        }
        
        /// <summary>
        /// The dialog is created before the worker starts, and ShowDialog blocks this method while
        /// the worker runs.
        /// </summary>
        private void OnClearFaultsClicked(object sender, EventArgs e)
        {
          this.clearFaultsButton.Enabled = false;
          this.progressDialog = new WarningDialog(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782391)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783759)), string.Empty, false, 0);
          SessionLog.Log(ResourceStringTable.LoadString(-800782396), 2);
          SessionLog.Log(string.Empty, 2);
          this.noFaultsLogged = false;
          new Thread(new ThreadStart(this.RunClearFaultsWorker)).Start();
          this.progressDialog.ShowDialog();
          this.progressDialog = null;
        }
        
        /// <summary>
        /// Runs on a background thread. It waits 500 ms, clears the records through the session,
        /// and waits 900 ms more. Then it uses Invoke to run the text update on the UI thread,
        /// because that update touches form controls.
        /// </summary>
        private void RunClearFaultsWorker()
        {
          Thread.Sleep(500);
          this.session.ClearFaults();
          Thread.Sleep(900);
          this.Invoke(new RefreshHandler(this.UpdateSelectedRecordText));
        }
        
        /// <summary>
        /// Shows the tag of the selected record, or empty text when no record is selected.
        /// </summary>
        private void UpdateSelectedRecordText(object sender, EventArgs e)
        {
          this.faultDetailText.Text = this.faultListGrid.SelectedRows.Count <= 0 ? string.Empty : ((TableDataRowE) this.faultListGrid.SelectedRows[0].DataBoundItem).getDataItem().GetTag();
        }
        
        /// <summary>
        /// Only clicks on column 0 of data rows toggle a row. The header row has index -1 and is
        /// ignored.
        /// </summary>
        private void OnPidCellClick(object sender, DataGridViewCellEventArgs e)
        {
          if (e.ColumnIndex != 0 || e.RowIndex < 0)
            return;
          TableDataRowP dataRow = (TableDataRowP) this.paramGrid.Rows[e.RowIndex].DataBoundItem;
          // Deselecting is always allowed, and with WriteLogFile on there is no limit. Otherwise
          // the enabled commands are counted, and the loop stops once the count passes 4.
          if (dataRow.Selected || SessionLog.WriteLogFile)
          {
            dataRow.Selected = !dataRow.Selected;
          }
          else
          {
            int num = 0;
            for (int index = 0; index < this.paramCommands.Count; ++index)
            {
              if (this.paramCommands[index].Enabled)
              {
                ++num;
                if (num > 4)
                  break;
              }
            }
            // Example: with 3 enabled commands, num is 3, which is below 4, so the toggle happens.
            // With 4 or more enabled, the limit message is shown and the row stays as it was.
            if (num < 4)
              dataRow.Selected = !dataRow.Selected;
            else
              MessageBox.Show(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782366)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)), MessageBoxButtons.OK, MessageBoxIcon.Hand);
          }
          // With the selected-only filter on, the list is rebuilt and can shrink. The old row
          // index and scroll position are restored only if that row still exists.
          if (this.selectedOnlyCheckBox.Enabled && this.selectedOnlyCheckBox.Checked)
          {
            int rowIndex = this.paramGrid.FirstDisplayedScrollingRowIndex;
            this.RefreshParamList(null, null);
            if (this.paramGrid.Rows.Count <= e.RowIndex)
              return;
            this.paramGrid.Rows[e.RowIndex].Selected = true;
            this.paramGrid.FirstDisplayedScrollingRowIndex = rowIndex;
            this.paramGrid.CurrentCell = this.paramGrid.Rows[e.RowIndex].Cells[0];
          }
          else
            this.paramGrid.Refresh();
        }
        
        /// <summary>
        /// Applies the same selection rule as a click, for the space key with no Alt or Control. It
        /// needs a selected row in paramGrid.
        /// </summary>
        private void OnPidKeyDown(object sender, KeyEventArgs e)
        {
          if (e.Alt || e.Control || e.KeyCode != Keys.Space)
            return;
          TableDataRowP tableDataRowP = (TableDataRowP) this.paramGrid.SelectedRows[0].DataBoundItem;
          if (tableDataRowP.Selected || SessionLog.WriteLogFile)
          {
            tableDataRowP.Selected = !tableDataRowP.Selected;
          }
          else
          {
            int num = 0;
            for (int index = 0; index < this.paramCommands.Count; ++index)
            {
              if (this.paramCommands[index].Enabled)
              {
                ++num;
                if (num > 4)
                  break;
              }
            }
            if (num < 4)
              tableDataRowP.Selected = !tableDataRowP.Selected;
            else
              MessageBox.Show(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782366)), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)), MessageBoxButtons.OK, MessageBoxIcon.Hand);
          }
          if (this.selectedOnlyCheckBox.Enabled && this.selectedOnlyCheckBox.Checked)
          {
            int rowIndex = this.paramGrid.FirstDisplayedScrollingRowIndex;
            // The row index is saved before RefreshParamList replaces the rows.
            int index = this.paramGrid.SelectedRows[0].Index;
            this.RefreshParamList(null, null);
            if (this.paramGrid.Rows.Count > index)
            {
              this.paramGrid.Rows[index].Selected = true;
              this.paramGrid.FirstDisplayedScrollingRowIndex = rowIndex;
              this.paramGrid.CurrentCell = this.paramGrid.Rows[index].Cells[0];
            }
          }
          else
            this.paramGrid.Refresh();
          // Marking the key as handled stops the grid from also acting on the space key.
          e.Handled = true;
        }
        
        /// <summary>
        /// Runs once per uiTimer tick. When the session is gone or disconnected, both timers stop
        /// and the method returns before any grid or status update.
        /// </summary>
        private void OnUiTimerTick(object sender, EventArgs e)
        {
          if (this.session == null || !this.session.IsConnected())
          {
            this.uiTimer.Enabled = false;
            this.faultRefreshTimer.Enabled = false;
            SessionLog.Log(ResourceStringTable.LoadString(-800782339), 1);
            return;
          }
          // Each tick with a positive countdown shows the label, swaps its color between red and
          // white, and lowers the countdown by one.
          if (this.session.GetWarningCountdown() > 0)
          {
            if (!this.adapterWarningLabel.Visible)
              this.adapterWarningLabel.Visible = true;
            if (this.adapterWarningLabel.ForeColor == Color.Red)
              this.adapterWarningLabel.ForeColor = Color.White;
            else
              this.adapterWarningLabel.ForeColor = Color.Red;
            this.session.SetWarningCountdown(this.session.GetWarningCountdown() - 1);
          }
          else if (this.adapterWarningLabel.Visible)
            this.adapterWarningLabel.Visible = false;
          // The updated flag is cleared first, so each update is handled once. Column 2 is redrawn
          // for selected rows only, and the enabled commands are logged only when at least one row
          // is selected.
          if (this.mainTabs.SelectedTab == this.parametersTab && this.session.IsUpdated())
          {
            this.session.SetUpdated(false);
            bool anySelected = false;
            for (int rowIndex = 0; rowIndex < this.paramGrid.Rows.Count; ++rowIndex)
            {
              if (((TableDataRowP) this.paramGrid.Rows[rowIndex].DataBoundItem).Selected)
              {
                this.paramGrid.UpdateCellValue(2, rowIndex);
                anySelected = true;
              }
            }
            if (anySelected)
            {
              SessionLog.Log(ResourceStringTable.LoadString(-800782561), 2);
              for (int index = 0; index < this.paramCommands.Count; ++index)
              {
                if (this.paramCommands[index].Enabled)
                  SessionLog.Log(this.paramCommands[index].Title + ResourceStringTable.LoadString(-800783007) + this.paramCommands[index].GetResult() + ResourceStringTable.LoadString(-800756651) + this.paramCommands[index].Protocol, 2);
              }
              SessionLog.Log(string.Empty, 2);
            }
          }
          // The routines tab redraws its selected list once for each update flag.
          if (this.mainTabs.SelectedTab == this.routinesTab && this.session.IsUpdated())
          {
            this.session.SetUpdated(false);
            this.selectedParamGrid.Invalidate();
          }

          // The timer is disabled before the message box opens, so no other tick runs this check
          // again while the box is waiting.
          if (!SessionLog.LogBufferingEnabled && SessionLog.ElapsedMilliseconds() > 1552051)
          {
            this.uiTimer.Enabled = false;
            MessageBox.Show(ResourceCatalog.GetValue("1072"), ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800756708)), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            this.Close();
          }

          this.UpdateStatusText();
        }
        
        /// <summary>
        /// Moves the label through three texts in turn: the first text becomes the second, the
        /// second becomes the third, and any other text, the third included, becomes the first.
        /// </summary>
        private void UpdateStatusText()
        {
          this.activityLabel.Text = this.activityLabel.Text == ResourceStringTable.LoadString(-800759328) ? ResourceStringTable.LoadString(-800756670) : (this.activityLabel.Text == ResourceStringTable.LoadString(-800756670) ? ResourceStringTable.LoadString(-800783911) : ResourceStringTable.LoadString(-800759328));
        }
        
        /// <summary>
        /// Shows the selected parameter command's Label, or empty text when no row is selected.
        /// </summary>
        private void UpdateSelectedParamText(object sender, EventArgs e)
        {
          this.paramDetailText.Text = this.paramGrid.SelectedRows.Count <= 0 ? string.Empty : ((TableDataRowP) this.paramGrid.SelectedRows[0].DataBoundItem).getDataItem().Label;
        }
        
        /// <summary>
        /// Selected parameter rows are painted red and all others navy, so the colors follow each
        /// row's Selected flag on every repaint.
        /// </summary>
        private void ColorParamRow(object sender, DataGridViewRowPrePaintEventArgs e)
        {
          if (((TableDataRowP) this.paramGrid.Rows[e.RowIndex].DataBoundItem).Selected)
          {
            this.paramGrid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Red;
            this.paramGrid.Rows[e.RowIndex].DefaultCellStyle.SelectionForeColor = Color.Red;
          }
          else
          {
            this.paramGrid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Navy;
            this.paramGrid.Rows[e.RowIndex].DefaultCellStyle.SelectionForeColor = Color.Navy;
          }
        }
}
