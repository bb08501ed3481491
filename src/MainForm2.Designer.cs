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
    private Button readButton;
    private Button dtcReadButton;
    private Button clearButton2;
    private Button cancelButton;
    private Label statusLabel;
    private Label statusMessageLabel;
    private Label unknownIdLabel;
    private Label statusInfoLabel;
    private TabControl mainTabs;
    private TabPage scanTab;
    private TabPage tabPageDtcs;
    private TabPage tabPageFaults;
    private TabPage tabPageLogs;
    private TabPage resultsTab;
    private TabPage tabPageClear;
    private TabPage tabPageAdjust;
    private TabPage logTab;
    private DataGridView readingGrid;
    private DataGridViewTextBoxColumn readingNameColumn;
    private DataGridView faultGrid;
    private DataGridViewTextBoxColumn faultNameColumn;
    private DataGridView logGrid;
    private DataGridViewTextBoxColumn moduleNameColumn;
    private DataGridViewTextBoxColumn moduleColumn;
    private DataGridViewTextBoxColumn interfaceColumn;
    private DataGridViewTextBoxColumn addressColumn;
    private DataGridViewTextBoxColumn variantColumn;
    private DataGridViewTextBoxColumn supportColumn;
    private DataGridViewTextBoxColumn logIdColumn;
    private DataGridView infoGrid;
    private DataGridView faultListGrid;
    private TextBox faultDetailText;
    private Button applyButton;
    private DataGridView paramGrid;
    private TextBox paramDetailText;
    private Button toggleButton;
    private CheckBox autoRefreshCheckBox;
    private FlowLayoutPanel liveRowsPanel;
    private Panel liveChartsPanel;
    private DataGridView clearGrid;
    private DataGridView selectedParamGrid;
    private DataGridView adjustGrid;
    private TextBox logTextBox;
    private Button exportButton2;
    private Timer pollTimer;
    private Timer refreshTimer;
    private Timer liveTimer;

    /// <summary>
    /// The session; null while there is none.
    /// </summary>
    private SerialDevice4 logWriter;
    private WarningDialog progressDialog;
    private List<DeviceCommand> infoCommands = new List<DeviceCommand>();
    private List<DeviceCommand> paramCommands = new List<DeviceCommand>();
    private List<DeviceCommand> clearCommands = new List<DeviceCommand>();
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
        readingGrid.DataSource = selectionTables.VehicleTable;
        // Before the first session only the selection and the log are shown.
        SetDiagnosticTabsVisible(false);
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

        readButton = NewButton("readButton", "Connect", 8, 100);
        readButton.Click += new EventHandler(OnConnectClicked);
        dtcReadButton = NewButton("dtcReadButton", "Disconnect", 114, 100);
        dtcReadButton.Enabled = false;
        dtcReadButton.Click += new EventHandler(ResetConnectionView);
        clearButton2 = NewButton("clearButton2", "Settings", 220, 100);
        clearButton2.Click += new EventHandler(OnSettingsClicked);
        cancelButton = NewButton("cancelButton", "Scan units", 326, 100);
        cancelButton.Click += new EventHandler(OpenAboutDialog);
        statusLabel = new Label();
        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(440, 14);
        statusMessageLabel = new Label();
        statusMessageLabel.AutoSize = true;
        statusMessageLabel.Location = new Point(640, 36);
        statusMessageLabel.Text = "Check the adapter";
        statusMessageLabel.Tag = statusMessageLabel.Text;
        statusMessageLabel.Visible = false;
        unknownIdLabel = new Label();
        unknownIdLabel.AutoSize = true;
        unknownIdLabel.Location = new Point(640, 8);
        unknownIdLabel.ForeColor = Color.Red;
        unknownIdLabel.Text = "Unknown unit identifier";
        unknownIdLabel.Tag = unknownIdLabel.Text;
        unknownIdLabel.Visible = false;
        statusInfoLabel = new Label();
        statusInfoLabel.AutoSize = true;
        statusInfoLabel.Dock = DockStyle.Right;
        buttonPanel = new Panel();
        buttonPanel.Dock = DockStyle.Bottom;
        buttonPanel.Height = 44;
        buttonPanel.Controls.AddRange(new Control[] { readButton, dtcReadButton, clearButton2, cancelButton, statusLabel, statusInfoLabel });
        headerPanel.Controls.AddRange(new Control[] { vehicleLabel, moduleLabel, unknownIdLabel, statusMessageLabel });

        readingGrid = NewGrid("readingGrid");
        readingNameColumn = NewColumn("readingNameColumn", "Name", "Vehicle", true);
        readingGrid.Columns.Add(readingNameColumn);
        readingGrid.AutoGenerateColumns = false;
        readingGrid.SelectionChanged += new EventHandler(OnVehicleSelected);
        faultGrid = NewGrid("faultGrid");
        faultNameColumn = NewColumn("faultNameColumn", "Name", "Model", true);
        faultGrid.Columns.Add(faultNameColumn);
        faultGrid.AutoGenerateColumns = false;
        faultGrid.SelectionChanged += new EventHandler(OnModelSelected);
        logGrid = NewGrid("logGrid");
        moduleNameColumn = NewColumn("moduleNameColumn", "ModuleName", "Unit", true);
        moduleColumn = NewColumn("moduleColumn", "Module", "Module", true);
        interfaceColumn = NewColumn("interfaceColumn", "Interface", "Interface", true);
        addressColumn = NewColumn("addressColumn", "Address", "Address", true);
        variantColumn = NewColumn("variantColumn", "Variant", "Variant", false);
        supportColumn = NewColumn("supportColumn", "Support", "Support", false);
        logIdColumn = NewColumn("logIdColumn", "Id", "Id", false);
        logGrid.Columns.AddRange(new DataGridViewColumn[] { moduleNameColumn, moduleColumn, interfaceColumn, addressColumn, variantColumn, supportColumn, logIdColumn });
        logGrid.AutoGenerateColumns = false;
        logGrid.RowPrePaint += new DataGridViewRowPrePaintEventHandler(ColorRowByStatus);
        TableLayoutPanel selection = new TableLayoutPanel();
        selection.Dock = DockStyle.Fill;
        selection.ColumnCount = 3;
        selection.RowCount = 1;
        selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        selection.Controls.Add(readingGrid, 0, 0);
        selection.Controls.Add(faultGrid, 1, 0);
        selection.Controls.Add(logGrid, 2, 0);
        scanTab = NewTab("scanTab", "Selection", selection);

        infoGrid = NewGrid("infoGrid");
        infoGrid.RowPrePaint += new DataGridViewRowPrePaintEventHandler(ColorConnectedRow);
        tabPageDtcs = NewTab("tabPageDtcs", "Identification", infoGrid);

        faultListGrid = NewGrid("faultListGrid");
        faultListGrid.SelectionChanged += new EventHandler(UpdateSelectedRecordText);
        faultDetailText = new TextBox();
        faultDetailText.Dock = DockStyle.Bottom;
        faultDetailText.Multiline = true;
        faultDetailText.ReadOnly = true;
        faultDetailText.Height = 80;
        applyButton = NewButton("applyButton", "Clear faults", 0, 120);
        applyButton.Dock = DockStyle.Bottom;
        applyButton.Enabled = false;
        applyButton.Click += new EventHandler(OnStartScanClicked);
        tabPageFaults = NewTab("tabPageFaults", "Faults", faultListGrid, faultDetailText, applyButton);

        paramGrid = NewGrid("paramGrid");
        paramGrid.CellClick += new DataGridViewCellEventHandler(OnPidCellClick);
        paramGrid.KeyDown += new KeyEventHandler(OnPidKeyDown);
        paramGrid.SelectionChanged += new EventHandler(UpdateSelectedParamText);
        paramGrid.RowPrePaint += new DataGridViewRowPrePaintEventHandler(ColorParamRow);
        paramDetailText = new TextBox();
        paramDetailText.Dock = DockStyle.Bottom;
        paramDetailText.ReadOnly = true;
        toggleButton = NewButton("toggleButton", "Sort by category", 4, 150);
        toggleButton.Click += new EventHandler(OnToggleClicked);
        autoRefreshCheckBox = new CheckBox();
        autoRefreshCheckBox.Text = "Selected only";
        autoRefreshCheckBox.Tag = autoRefreshCheckBox.Text;
        autoRefreshCheckBox.AutoSize = true;
        autoRefreshCheckBox.Location = new Point(170, 12);
        autoRefreshCheckBox.CheckedChanged += new EventHandler(RefreshParamList);
        Panel paramButtons = new Panel();
        paramButtons.Dock = DockStyle.Bottom;
        paramButtons.Height = 40;
        paramButtons.Controls.Add(toggleButton);
        paramButtons.Controls.Add(autoRefreshCheckBox);
        tabPageLogs = NewTab("tabPageLogs", "Parameters", paramGrid, paramDetailText, paramButtons);

        liveRowsPanel = new FlowLayoutPanel();
        liveRowsPanel.Dock = DockStyle.Top;
        liveRowsPanel.Height = 90;
        liveChartsPanel = new Panel();
        liveChartsPanel.Dock = DockStyle.Fill;
        resultsTab = NewTab("resultsTab", "Results", liveChartsPanel, liveRowsPanel);

        clearGrid = NewGrid("clearGrid");
        clearGrid.CellDoubleClick += new DataGridViewCellEventHandler(RunSelectedCommand);
        selectedParamGrid = NewGrid("selectedParamGrid");
        selectedParamGrid.Dock = DockStyle.Bottom;
        selectedParamGrid.Height = 160;
        tabPageClear = NewTab("tabPageClear", "Routines", clearGrid, selectedParamGrid);

        adjustGrid = NewGrid("adjustGrid");
        adjustGrid.CellDoubleClick += new DataGridViewCellEventHandler(RunSelectedCommand);
        tabPageAdjust = NewTab("tabPageAdjust", "Adjustments", adjustGrid);

        logTextBox = new TextBox();
        logTextBox.Dock = DockStyle.Fill;
        logTextBox.Multiline = true;
        logTextBox.ReadOnly = true;
        logTextBox.ScrollBars = ScrollBars.Both;
        exportButton2 = NewButton("exportButton2", "Export log", 0, 120);
        exportButton2.Dock = DockStyle.Bottom;
        exportButton2.Visible = false;
        exportButton2.Click += new EventHandler(OnExportClicked);
        logTab = NewTab("logTab", "Log", logTextBox, exportButton2);

        mainTabs = new TabControl();
        mainTabs.Dock = DockStyle.Fill;
        mainTabs.TabPages.AddRange(new TabPage[] { scanTab, tabPageDtcs, tabPageFaults, tabPageLogs, resultsTab, tabPageClear, tabPageAdjust, logTab });
        mainTabs.SelectedIndexChanged += new EventHandler(OnTabSelectedChanged);

        pollTimer = new Timer(components);
        pollTimer.Interval = 400;
        pollTimer.Tick += new EventHandler(OnUiTimerTick);
        refreshTimer = new Timer(components);
        refreshTimer.Interval = 2000;
        refreshTimer.Tick += new EventHandler(RefreshRecordList);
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
