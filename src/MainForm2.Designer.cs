using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FenviNor;

/// <summary>
/// The main window: unit selection, the session tabs, the log, and the buttons that connect,
/// disconnect and open the settings and the scan window.
/// </summary>
public sealed partial class MainForm2 : Form
{
    private IContainer components;
    private Panel headerPanel;
    private Label vehicleLabel;
    private Label moduleLabel;
    private Panel buttonPanel;
    private Button connectButton;
    private Button disconnectButton;
    private Button settingsButton;
    private Button scanButton;
    private Label statusLabel;
    private Label adapterWarningLabel;
    private Label unknownIdLabel;
    private Label activityLabel;
    private TabControl mainTabs;
    private TabPage selectionTab;
    private TabPage identificationTab;
    private TabPage faultsTab;
    private TabPage parametersTab;
    private TabPage resultsTab;
    private TabPage routinesTab;
    private TabPage adjustmentsTab;
    private TabPage logTab;
    private DataGridView vehicleGrid;
    private DataGridViewTextBoxColumn vehicleNameColumn;
    private DataGridView modelGrid;
    private DataGridViewTextBoxColumn modelNameColumn;
    private DataGridView unitGrid;
    private DataGridViewTextBoxColumn moduleNameColumn;
    private DataGridViewTextBoxColumn moduleColumn;
    private DataGridViewTextBoxColumn interfaceColumn;
    private DataGridViewTextBoxColumn addressColumn;
    private DataGridViewTextBoxColumn variantColumn;
    private DataGridViewTextBoxColumn supportColumn;
    private DataGridViewTextBoxColumn unitIdColumn;
    private DataGridView infoGrid;
    private DataGridView faultListGrid;
    private TextBox faultDetailText;
    private Button clearFaultsButton;
    private DataGridView paramGrid;
    private TextBox paramDetailText;
    private Button sortButton;
    private CheckBox selectedOnlyCheckBox;
    private FlowLayoutPanel liveRowsPanel;
    private Panel liveChartsPanel;
    private DataGridView routineGrid;
    private DataGridView selectedParamGrid;
    private DataGridView adjustGrid;
    private TextBox logTextBox;
    private Button exportButton;
    private Timer uiTimer;
    private Timer faultRefreshTimer;
    private Timer liveTimer;

    /// <summary>
    /// The session; null while there is none.
    /// </summary>
    private SerialDevice4 session;
    private WarningDialog progressDialog;
    private List<DeviceCommand> infoCommands = new List<DeviceCommand>();
    private List<DeviceCommand> paramCommands = new List<DeviceCommand>();
    private List<DeviceCommand> routineCommands = new List<DeviceCommand>();
    private List<DeviceCommand> adjustCommands = new List<DeviceCommand>();
    private List<string> knownIdentifiers = new List<string>();
    private List<PageRecord> faultDescriptions = new List<PageRecord>();
    private string reportText = string.Empty;
    private bool noFaultsLogged;
    /// <summary>
    /// The vehicles, models and units that the selection grids show.
    /// </summary>
    private ConfigTables selectionTables;
    /// <summary>
    /// Set by the toggle button: the parameter list sorts by category instead of by name.
    /// </summary>
    private bool sortByCategory;

    public MainForm2()
    {
        InitializeComponent();
        selectionTables = new ConfigTables();
        vehicleGrid.DataSource = selectionTables.VehicleTable;
        // Before the first session only the selection and the log are shown.
        HideDiagnosticTabs(false);
        ApplyLocalization();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private static DataGridView NewGrid(string name)
    {
        DataGridView grid = new DataGridView();
        grid.Name = name;
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.MultiSelect = false;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.BackgroundColor = Color.White;
        return grid;
    }

    private static DataGridViewTextBoxColumn NewColumn(string name, string property, string header, bool visible)
    {
        DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
        column.Name = name;
        column.DataPropertyName = property;
        column.HeaderText = header;
        column.Visible = visible;
        return column;
    }

    private static TabPage NewTab(string name, string text, params Control[] controls)
    {
        TabPage page = new TabPage(text);
        page.Name = name;
        page.Tag = text;
        page.Padding = new Padding(4);
        page.Controls.AddRange(controls);
        return page;
    }

    private static Button NewButton(string name, string text, int x, int width)
    {
        Button button = new Button();
        button.Name = name;
        button.Text = text;
        button.Tag = text;
        button.Location = new Point(x, 8);
        button.Size = new Size(width, 28);
        return button;
    }

    private void InitializeComponent()
    {
        components = new Container();
        SuspendLayout();

        vehicleLabel = new Label();
        vehicleLabel.AutoSize = true;
        vehicleLabel.Location = new Point(8, 4);
        vehicleLabel.ForeColor = Color.Navy;
        moduleLabel = new Label();
        moduleLabel.AutoSize = true;
        moduleLabel.Location = new Point(8, 34);
        moduleLabel.ForeColor = Color.Navy;
        headerPanel = new Panel();
        headerPanel.Dock = DockStyle.Top;
        headerPanel.Height = 64;

        connectButton = NewButton("connectButton", "Connect", 8, 100);
        connectButton.Click += new EventHandler(OnConnectClicked);
        disconnectButton = NewButton("disconnectButton", "Disconnect", 114, 100);
        disconnectButton.Enabled = false;
        disconnectButton.Click += new EventHandler(OnDisconnectClicked);
        settingsButton = NewButton("settingsButton", "Settings", 220, 100);
        settingsButton.Click += new EventHandler(OnSettingsClicked);
        scanButton = NewButton("scanButton", "Scan units", 326, 100);
        scanButton.Click += new EventHandler(OpenScanWindow);
        statusLabel = new Label();
        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(440, 14);
        adapterWarningLabel = new Label();
        adapterWarningLabel.AutoSize = true;
        adapterWarningLabel.Location = new Point(640, 36);
        adapterWarningLabel.Text = "Check the adapter";
        adapterWarningLabel.Tag = adapterWarningLabel.Text;
        adapterWarningLabel.Visible = false;
        unknownIdLabel = new Label();
        unknownIdLabel.AutoSize = true;
        unknownIdLabel.Location = new Point(640, 8);
        unknownIdLabel.ForeColor = Color.Red;
        unknownIdLabel.Text = "Unknown unit identifier";
        unknownIdLabel.Tag = unknownIdLabel.Text;
        unknownIdLabel.Visible = false;
        activityLabel = new Label();
        activityLabel.AutoSize = true;
        activityLabel.Dock = DockStyle.Right;
        buttonPanel = new Panel();
        buttonPanel.Dock = DockStyle.Bottom;
        buttonPanel.Height = 44;
        buttonPanel.Controls.AddRange(new Control[] { connectButton, disconnectButton, settingsButton, scanButton, statusLabel, activityLabel });
        headerPanel.Controls.AddRange(new Control[] { vehicleLabel, moduleLabel, unknownIdLabel, adapterWarningLabel });

        vehicleGrid = NewGrid("vehicleGrid");
        vehicleNameColumn = NewColumn("vehicleNameColumn", "Name", "Vehicle", true);
        vehicleGrid.Columns.Add(vehicleNameColumn);
        vehicleGrid.AutoGenerateColumns = false;
        vehicleGrid.SelectionChanged += new EventHandler(OnVehicleSelected);
        modelGrid = NewGrid("modelGrid");
        modelNameColumn = NewColumn("modelNameColumn", "Name", "Model", true);
        modelGrid.Columns.Add(modelNameColumn);
        modelGrid.AutoGenerateColumns = false;
        modelGrid.SelectionChanged += new EventHandler(OnModelSelected);
        unitGrid = NewGrid("unitGrid");
        moduleNameColumn = NewColumn("moduleNameColumn", "ModuleName", "Unit", true);
        moduleColumn = NewColumn("moduleColumn", "Module", "Module", true);
        interfaceColumn = NewColumn("interfaceColumn", "Interface", "Interface", true);
        addressColumn = NewColumn("addressColumn", "Address", "Address", true);
        variantColumn = NewColumn("variantColumn", "Variant", "Variant", false);
        supportColumn = NewColumn("supportColumn", "Support", "Support", false);
        unitIdColumn = NewColumn("unitIdColumn", "Id", "Id", false);
        unitGrid.Columns.AddRange(new DataGridViewColumn[] { moduleNameColumn, moduleColumn, interfaceColumn, addressColumn, variantColumn, supportColumn, unitIdColumn });
        unitGrid.AutoGenerateColumns = false;
        unitGrid.RowPrePaint += new DataGridViewRowPrePaintEventHandler(ColorUnitRow);
        TableLayoutPanel selection = new TableLayoutPanel();
        selection.Dock = DockStyle.Fill;
        selection.ColumnCount = 3;
        selection.RowCount = 1;
        selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        selection.Controls.Add(vehicleGrid, 0, 0);
        selection.Controls.Add(modelGrid, 1, 0);
        selection.Controls.Add(unitGrid, 2, 0);
        selectionTab = NewTab("selectionTab", "Selection", selection);

        infoGrid = NewGrid("infoGrid");
        infoGrid.RowPrePaint += new DataGridViewRowPrePaintEventHandler(ColorHeaderRow);
        identificationTab = NewTab("identificationTab", "Identification", infoGrid);

        faultListGrid = NewGrid("faultListGrid");
        faultListGrid.SelectionChanged += new EventHandler(UpdateSelectedRecordText);
        faultDetailText = new TextBox();
        faultDetailText.Dock = DockStyle.Bottom;
        faultDetailText.Multiline = true;
        faultDetailText.ReadOnly = true;
        faultDetailText.Height = 80;
        clearFaultsButton = NewButton("clearFaultsButton", "Clear faults", 0, 120);
        clearFaultsButton.Dock = DockStyle.Bottom;
        clearFaultsButton.Enabled = false;
        clearFaultsButton.Click += new EventHandler(OnClearFaultsClicked);
        faultsTab = NewTab("faultsTab", "Faults", faultListGrid, faultDetailText, clearFaultsButton);

        paramGrid = NewGrid("paramGrid");
        paramGrid.CellClick += new DataGridViewCellEventHandler(OnPidCellClick);
        paramGrid.KeyDown += new KeyEventHandler(OnPidKeyDown);
        paramGrid.SelectionChanged += new EventHandler(UpdateSelectedParamText);
        paramGrid.RowPrePaint += new DataGridViewRowPrePaintEventHandler(ColorParamRow);
        paramDetailText = new TextBox();
        paramDetailText.Dock = DockStyle.Bottom;
        paramDetailText.ReadOnly = true;
        sortButton = NewButton("sortButton", "Sort by category", 4, 150);
        sortButton.Click += new EventHandler(OnSortClicked);
        selectedOnlyCheckBox = new CheckBox();
        selectedOnlyCheckBox.Text = "Selected only";
        selectedOnlyCheckBox.Tag = selectedOnlyCheckBox.Text;
        selectedOnlyCheckBox.AutoSize = true;
        selectedOnlyCheckBox.Location = new Point(170, 12);
        selectedOnlyCheckBox.CheckedChanged += new EventHandler(RefreshParamList);
        Panel paramButtons = new Panel();
        paramButtons.Dock = DockStyle.Bottom;
        paramButtons.Height = 40;
        paramButtons.Controls.Add(sortButton);
        paramButtons.Controls.Add(selectedOnlyCheckBox);
        parametersTab = NewTab("parametersTab", "Parameters", paramGrid, paramDetailText, paramButtons);

        liveRowsPanel = new FlowLayoutPanel();
        liveRowsPanel.Dock = DockStyle.Top;
        liveRowsPanel.Height = 90;
        liveChartsPanel = new Panel();
        liveChartsPanel.Dock = DockStyle.Fill;
        resultsTab = NewTab("resultsTab", "Results", liveChartsPanel, liveRowsPanel);

        routineGrid = NewGrid("routineGrid");
        routineGrid.CellDoubleClick += new DataGridViewCellEventHandler(RunSelectedCommand);
        selectedParamGrid = NewGrid("selectedParamGrid");
        selectedParamGrid.Dock = DockStyle.Bottom;
        selectedParamGrid.Height = 160;
        routinesTab = NewTab("routinesTab", "Routines", routineGrid, selectedParamGrid);

        adjustGrid = NewGrid("adjustGrid");
        adjustGrid.CellDoubleClick += new DataGridViewCellEventHandler(RunSelectedCommand);
        adjustmentsTab = NewTab("adjustmentsTab", "Adjustments", adjustGrid);

        logTextBox = new TextBox();
        logTextBox.Dock = DockStyle.Fill;
        logTextBox.Multiline = true;
        logTextBox.ReadOnly = true;
        logTextBox.ScrollBars = ScrollBars.Both;
        exportButton = NewButton("exportButton", "Export log", 0, 120);
        exportButton.Dock = DockStyle.Bottom;
        exportButton.Visible = false;
        exportButton.Click += new EventHandler(OnExportClicked);
        logTab = NewTab("logTab", "Log", logTextBox, exportButton);

        mainTabs = new TabControl();
        mainTabs.Dock = DockStyle.Fill;
        mainTabs.TabPages.AddRange(new TabPage[] { selectionTab, identificationTab, faultsTab, parametersTab, resultsTab, routinesTab, adjustmentsTab, logTab });
        mainTabs.SelectedIndexChanged += new EventHandler(OnTabSelectedChanged);

        uiTimer = new Timer(components);
        uiTimer.Interval = 400;
        uiTimer.Tick += new EventHandler(OnUiTimerTick);
        faultRefreshTimer = new Timer(components);
        faultRefreshTimer.Interval = 2000;
        faultRefreshTimer.Tick += new EventHandler(RefreshRecordList);
        liveTimer = new Timer(components);
        liveTimer.Interval = 500;
        liveTimer.Tick += new EventHandler(RefreshLiveView);

        ClientSize = new Size(1000, 680);
        Controls.Add(mainTabs);
        Controls.Add(headerPanel);
        Controls.Add(buttonPanel);
        Name = "MainForm2";
        Text = AppSettings.Title();
        StartPosition = FormStartPosition.CenterScreen;
        Load += new EventHandler(OnTabSelectedChanged);
        FormClosing += new FormClosingEventHandler(EndSession);
        ResumeLayout(false);
    }
}
