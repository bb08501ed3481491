/*
 * A modal settings dialog: the constructor loads every option from AppSettings into its controls,
 * the user edits them in place, and okButton_Click writes them all back. Chosen fonts and colors
 * live on the value labels and color panels themselves, so those controls hold the pending state
 * until OK is pressed. Picking a language reloads ResourceCatalog and retranslates tagged controls
 * at once. FormClosing reloads the stored language, so a language previewed and then cancelled
 * does not stay loaded, while OK stores the new language first.
 */
#pragma warning disable 1591

public sealed class SettingsForm : System.Windows.Forms.Form
{
	protected override void Dispose(bool disposing)
	{
		
		if (disposing)
		{
			// InitializeComponent never assigns components, so this check is what keeps Dispose
			// from throwing.
			if (components != null) {
				components.Dispose();
			}
		}
		base.Dispose(disposing);
	}

	private System.ComponentModel.IContainer components;
	
	private System.Windows.Forms.Button okButton;
	private System.Windows.Forms.Button cancelButton;
	private System.Windows.Forms.Label portLabel;
	private System.Windows.Forms.ComboBox portComboBox;
	private System.Windows.Forms.ComboBox interfaceComboBox;
	private System.Windows.Forms.Label interfaceLabel;
	private System.Windows.Forms.Label baudRateLabel;
	private System.Windows.Forms.ComboBox baudRateComboBox;
	private System.Windows.Forms.Label languageLabel;
	private System.Windows.Forms.ComboBox languageComboBox;
	private System.Windows.Forms.Label profileLabel;
	private System.Windows.Forms.ComboBox profileComboBox;
	private System.Windows.Forms.TabControl tabControl;
	private System.Windows.Forms.TabPage generalTabPage;
	private System.Windows.Forms.TabPage appearanceTabPage;
	/// <summary>
	/// Panels 0 to 7 hold palette entries 0 to 7 in their BackColor; okButton_Click copies each
	/// back by the same index.
	/// </summary>
	private System.Windows.Forms.Panel paletteColor7Panel;
	private System.Windows.Forms.Panel paletteColor6Panel;
	private System.Windows.Forms.Panel paletteColor5Panel;
	private System.Windows.Forms.Panel paletteColor4Panel;
	private System.Windows.Forms.Panel paletteColor3Panel;
	private System.Windows.Forms.Panel paletteColor2Panel;
	private System.Windows.Forms.Panel paletteColor1Panel;
	private System.Windows.Forms.Panel paletteColor0Panel;
	private System.Windows.Forms.Label paletteLabel;
	private System.Windows.Forms.Label gridColorLabel;
	private System.Windows.Forms.Panel gridColorPanel;
	private System.Windows.Forms.Label backColorLabel;
	private System.Windows.Forms.Panel backColorPanel;
	private System.Windows.Forms.Label smallFontLabel;
	private System.Windows.Forms.ComboBox lineWidthComboBox;
	private System.Windows.Forms.Label lineWidthLabel;
	private System.Windows.Forms.Button headerFontButton;
	/// <summary>
	/// Each font value label shows the font name and also carries the chosen Font, which
	/// okButton_Click saves. The medium one also carries the text color in ForeColor.
	/// </summary>
	private System.Windows.Forms.Label headerFontValueLabel;
	private System.Windows.Forms.Label headerFontLabel;
	private System.Windows.Forms.Button mediumFontButton;
	private System.Windows.Forms.Label mediumFontValueLabel;
	private System.Windows.Forms.Label mediumFontLabel;
	private System.Windows.Forms.Button smallFontButton;
	private System.Windows.Forms.Label smallFontValueLabel;
	private System.Windows.Forms.Label mainHeaderLabel;
	private System.Windows.Forms.Label regionLabel;
	private System.Windows.Forms.TextBox mainHeaderTextBox;
	private System.Windows.Forms.FontDialog fontDialog;
	private System.Windows.Forms.ColorDialog colorDialog;
	private System.Windows.Forms.Label subHeaderLabel;
	private System.Windows.Forms.TextBox subHeaderTextBox;
	private System.Windows.Forms.ComboBox regionComboBox;
	private System.Windows.Forms.Button testButton;
	private System.Windows.Forms.Button subtitleFontButton;
	private System.Windows.Forms.Label subtitleFontValueLabel;
	private System.Windows.Forms.Label subtitleFontLabel;
	private System.Windows.Forms.Button titleFontButton;
	private System.Windows.Forms.Label titleFontValueLabel;
	private System.Windows.Forms.Label titleFontLabel;
	private System.Windows.Forms.CheckBox serialPortsCheckBox;
	public SettingsForm()
	{
		// Must run first, because every later step reads or sets controls it creates.
		InitializeComponent();
		string[] profiles = ResourceCatalog.ListSecondaryTitles();
		string[] languages = ResourceCatalog.ListTitles();
		// Clear drops the single placeholder entry InitializeComponent put in each list before the
		// catalog titles are added.
		languageComboBox.Items.Clear();
		for (int i = 0; i < languages.Length; i++)
		{
			languageComboBox.Items.Add(languages[i]);
		}
		profileComboBox.Items.Clear();
		for (int i = 0; i < profiles.Length; i++)
		{
			profileComboBox.Items.Add(profiles[i]);
		}
		// Setting Checked raises CheckedChanged only if the value changes, so the direct call
		// below fills portComboBox even when it stays false. When it becomes true, the handler
		// runs twice.
		serialPortsCheckBox.Checked = AppSettings.ListSystemPorts();
		serialPortsCheckBox_CheckedChanged(null, null);
		profileComboBox.SelectedItem = AppSettings.Profile();
		// This raises languageComboBox_SelectedIndexChanged, which loads that language's catalog
		// and translates the form.
		languageComboBox.SelectedItem = AppSettings.Language();
		// Stored numbers are 1-based and indexes 0-based: stored 2 selects the second entry.
		// Stored 0 gives -1, which means no selection, and a value above the entry count throws.
		// The change also triggers interfaceComboBox_SelectedIndexChanged.
		interfaceComboBox.SelectedIndex = AppSettings.InterfaceNumber() - 1;
		portComboBox.SelectedItem = AppSettings.DeviceName();
		// The baud rate is an int, so it is turned into text to match the string entries.
		baudRateComboBox.SelectedItem = string.Concat(AppSettings.BaudRate());
		regionComboBox.SelectedItem = AppSettings.LanguageCode();
		mainHeaderTextBox.Text = AppSettings.MainHeader();
		subHeaderTextBox.Text = AppSettings.SubHeader();
		titleFontValueLabel.Text = EcuHelpers.FormatFontName(AppSettings.TitleFont());
		titleFontValueLabel.Font = AppSettings.TitleFont();
		subtitleFontValueLabel.Text = EcuHelpers.FormatFontName(AppSettings.SubtitleFont());
		subtitleFontValueLabel.Font = AppSettings.SubtitleFont();
		paletteColor0Panel.BackColor = AppSettings.PaletteColor(0);
		paletteColor1Panel.BackColor = AppSettings.PaletteColor(1);
		paletteColor2Panel.BackColor = AppSettings.PaletteColor(2);
		paletteColor3Panel.BackColor = AppSettings.PaletteColor(3);
		paletteColor4Panel.BackColor = AppSettings.PaletteColor(4);
		paletteColor5Panel.BackColor = AppSettings.PaletteColor(5);
		paletteColor6Panel.BackColor = AppSettings.PaletteColor(6);
		paletteColor7Panel.BackColor = AppSettings.PaletteColor(7);
		backColorPanel.BackColor = AppSettings.BackColor();
		gridColorPanel.BackColor = AppSettings.GridColor();
		// Text is set, not SelectedItem, because this combo box accepts typed values that need not
		// be in its list.
		lineWidthComboBox.Text = string.Concat(AppSettings.LineWidth());
		smallFontValueLabel.Text = EcuHelpers.FormatFontName(AppSettings.SmallFont());
		smallFontValueLabel.Font = AppSettings.SmallFont();
		mediumFontValueLabel.Text = EcuHelpers.FormatFontName(AppSettings.MediumFont());
		mediumFontValueLabel.Font = AppSettings.MediumFont();
		// The medium label previews the text color on the background color. colorPanel_Click keeps
		// its BackColor in step.
		mediumFontValueLabel.ForeColor = AppSettings.TextColor();
		headerFontValueLabel.Text = EcuHelpers.FormatFontName(AppSettings.HeaderFont());
		headerFontValueLabel.Font = AppSettings.HeaderFont();
		mediumFontValueLabel.BackColor = AppSettings.BackColor();
		// When WriteLogFile is false, the profile is locked, and the selection is set to a fixed
		// resource string that OK will then store.
		profileComboBox.Enabled = SessionLog.WriteLogFile;
		if (!SessionLog.WriteLogFile)
		{
			profileComboBox.SelectedItem = ResourceStringTable.LoadString(-800756363);
		}
		// Runs last, after all values are in place, so the retranslated texts replace the defaults
		// InitializeComponent set.
		ApplyTranslations();
	}
	/// <summary>
	/// Names, Tags and Texts come from ResourceStringTable. A Tag is the key ApplyTranslations
	/// looks up, so a control with no Tag keeps its default text.
	/// </summary>
	private void InitializeComponent()
	{
		okButton = new System.Windows.Forms.Button();
		cancelButton = new System.Windows.Forms.Button();
		portLabel = new System.Windows.Forms.Label();
		portComboBox = new System.Windows.Forms.ComboBox();
		interfaceComboBox = new System.Windows.Forms.ComboBox();
		interfaceLabel = new System.Windows.Forms.Label();
		profileLabel = new System.Windows.Forms.Label();
		profileComboBox = new System.Windows.Forms.ComboBox();
		languageLabel = new System.Windows.Forms.Label();
		languageComboBox = new System.Windows.Forms.ComboBox();
		baudRateLabel = new System.Windows.Forms.Label();
		baudRateComboBox = new System.Windows.Forms.ComboBox();
		tabControl = new System.Windows.Forms.TabControl();
		generalTabPage = new System.Windows.Forms.TabPage();
		serialPortsCheckBox = new System.Windows.Forms.CheckBox();
		subtitleFontButton = new System.Windows.Forms.Button();
		subtitleFontValueLabel = new System.Windows.Forms.Label();
		subtitleFontLabel = new System.Windows.Forms.Label();
		titleFontButton = new System.Windows.Forms.Button();
		titleFontValueLabel = new System.Windows.Forms.Label();
		titleFontLabel = new System.Windows.Forms.Label();
		testButton = new System.Windows.Forms.Button();
		regionComboBox = new System.Windows.Forms.ComboBox();
		subHeaderLabel = new System.Windows.Forms.Label();
		subHeaderTextBox = new System.Windows.Forms.TextBox();
		mainHeaderLabel = new System.Windows.Forms.Label();
		regionLabel = new System.Windows.Forms.Label();
		mainHeaderTextBox = new System.Windows.Forms.TextBox();
		appearanceTabPage = new System.Windows.Forms.TabPage();
		lineWidthComboBox = new System.Windows.Forms.ComboBox();
		lineWidthLabel = new System.Windows.Forms.Label();
		headerFontButton = new System.Windows.Forms.Button();
		headerFontValueLabel = new System.Windows.Forms.Label();
		headerFontLabel = new System.Windows.Forms.Label();
		mediumFontButton = new System.Windows.Forms.Button();
		mediumFontValueLabel = new System.Windows.Forms.Label();
		mediumFontLabel = new System.Windows.Forms.Label();
		smallFontButton = new System.Windows.Forms.Button();
		smallFontValueLabel = new System.Windows.Forms.Label();
		smallFontLabel = new System.Windows.Forms.Label();
		gridColorLabel = new System.Windows.Forms.Label();
		gridColorPanel = new System.Windows.Forms.Panel();
		backColorLabel = new System.Windows.Forms.Label();
		backColorPanel = new System.Windows.Forms.Panel();
		paletteColor7Panel = new System.Windows.Forms.Panel();
		paletteColor6Panel = new System.Windows.Forms.Panel();
		paletteColor5Panel = new System.Windows.Forms.Panel();
		paletteColor4Panel = new System.Windows.Forms.Panel();
		paletteColor3Panel = new System.Windows.Forms.Panel();
		paletteColor2Panel = new System.Windows.Forms.Panel();
		paletteColor1Panel = new System.Windows.Forms.Panel();
		paletteColor0Panel = new System.Windows.Forms.Panel();
		paletteLabel = new System.Windows.Forms.Label();
		fontDialog = new System.Windows.Forms.FontDialog();
		colorDialog = new System.Windows.Forms.ColorDialog();
		tabControl.SuspendLayout();
		generalTabPage.SuspendLayout();
		appearanceTabPage.SuspendLayout();
		SuspendLayout();
		okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
		okButton.Location = new System.Drawing.Point(462, 396);
		okButton.Name = ResourceStringTable.LoadString(-800776708);
		okButton.Size = new System.Drawing.Size(92, 27);
		okButton.TabIndex = 1;
		okButton.Tag = ResourceStringTable.LoadString(-800776949);
		okButton.Text = ResourceStringTable.LoadString(-800777995);
		okButton.UseVisualStyleBackColor = true;
		okButton.Click += okButton_Click;
		cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		cancelButton.Location = new System.Drawing.Point(363, 396);
		cancelButton.Name = ResourceStringTable.LoadString(-800776767);
		cancelButton.Size = new System.Drawing.Size(93, 27);
		cancelButton.TabIndex = 2;
		cancelButton.Tag = ResourceStringTable.LoadString(-800776748);
		cancelButton.Text = ResourceStringTable.LoadString(-800776721);
		cancelButton.UseVisualStyleBackColor = true;
		portLabel.AutoSize = true;
		portLabel.Location = new System.Drawing.Point(21, 48);
		portLabel.Name = ResourceStringTable.LoadString(-800780263);
		portLabel.Size = new System.Drawing.Size(69, 16);
		portLabel.TabIndex = 2;
		portLabel.Tag = ResourceStringTable.LoadString(-800771158);
		portLabel.Text = ResourceStringTable.LoadString(-800771163);
		portComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		portComboBox.FormattingEnabled = true;
		portComboBox.Location = new System.Drawing.Point(161, 45);
		portComboBox.Name = ResourceStringTable.LoadString(-800771145);
		portComboBox.Size = new System.Drawing.Size(109, 24);
		portComboBox.TabIndex = 1;
		interfaceComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		interfaceComboBox.FormattingEnabled = true;
		interfaceComboBox.Items.AddRange(new object[] { ResourceStringTable.LoadString(-800771110), ResourceStringTable.LoadString(-800771104), ResourceStringTable.LoadString(-800771084), ResourceStringTable.LoadString(-800771283) });
		interfaceComboBox.Location = new System.Drawing.Point(161, 15);
		interfaceComboBox.Name = ResourceStringTable.LoadString(-800771265);
		interfaceComboBox.Size = new System.Drawing.Size(239, 24);
		interfaceComboBox.TabIndex = 0;
		interfaceComboBox.SelectedIndexChanged += interfaceComboBox_SelectedIndexChanged;
		interfaceLabel.AutoSize = true;
		interfaceLabel.Location = new System.Drawing.Point(21, 18);
		interfaceLabel.Name = ResourceStringTable.LoadString(-800780051);
		interfaceLabel.Size = new System.Drawing.Size(88, 16);
		interfaceLabel.TabIndex = 6;
		interfaceLabel.Tag = ResourceStringTable.LoadString(-800771259);
		interfaceLabel.Text = ResourceStringTable.LoadString(-800771248);
		profileLabel.AutoSize = true;
		profileLabel.Location = new System.Drawing.Point(21, 141);
		profileLabel.Name = ResourceStringTable.LoadString(-800780854);
		profileLabel.Size = new System.Drawing.Size(94, 16);
		profileLabel.TabIndex = 12;
		profileLabel.Tag = ResourceStringTable.LoadString(-800771227);
		profileLabel.Text = ResourceStringTable.LoadString(-800771216);
		profileComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		profileComboBox.FormattingEnabled = true;
		profileComboBox.Items.AddRange(new object[] { ResourceStringTable.LoadString(-800756363) });
		profileComboBox.Location = new System.Drawing.Point(161, 138);
		profileComboBox.Name = ResourceStringTable.LoadString(-800770941);
		profileComboBox.Size = new System.Drawing.Size(355, 24);
		profileComboBox.TabIndex = 4;
		languageLabel.AutoSize = true;
		languageLabel.Location = new System.Drawing.Point(21, 111);
		languageLabel.Name = ResourceStringTable.LoadString(-800781436);
		languageLabel.Size = new System.Drawing.Size(78, 16);
		languageLabel.TabIndex = 10;
		languageLabel.Tag = ResourceStringTable.LoadString(-800770924);
		languageLabel.Text = ResourceStringTable.LoadString(-800770897);
		languageComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		languageComboBox.FormattingEnabled = true;
		languageComboBox.Items.AddRange(new object[] { ResourceStringTable.LoadString(-800756363) });
		languageComboBox.Location = new System.Drawing.Point(161, 108);
		languageComboBox.Name = ResourceStringTable.LoadString(-800770896);
		languageComboBox.Size = new System.Drawing.Size(355, 24);
		languageComboBox.TabIndex = 3;
		languageComboBox.SelectedIndexChanged += languageComboBox_SelectedIndexChanged;
		baudRateLabel.AutoSize = true;
		baudRateLabel.Location = new System.Drawing.Point(305, 48);
		baudRateLabel.Name = ResourceStringTable.LoadString(-800781549);
		baudRateLabel.Size = new System.Drawing.Size(74, 16);
		baudRateLabel.TabIndex = 8;
		baudRateLabel.Tag = ResourceStringTable.LoadString(-800770865);
		baudRateLabel.Text = ResourceStringTable.LoadString(-800770854);
		baudRateComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		baudRateComboBox.FormattingEnabled = true;
		baudRateComboBox.Items.AddRange(new object[] { ResourceStringTable.LoadString(-800770837), ResourceStringTable.LoadString(-800770842), ResourceStringTable.LoadString(-800770830), ResourceStringTable.LoadString(-800771058), ResourceStringTable.LoadString(-800771046), ResourceStringTable.LoadString(-800771049), ResourceStringTable.LoadString(-800771036) });
		baudRateComboBox.Location = new System.Drawing.Point(431, 45);
		baudRateComboBox.Name = ResourceStringTable.LoadString(-800771023);
		baudRateComboBox.Size = new System.Drawing.Size(85, 24);
		baudRateComboBox.TabIndex = 2;
		tabControl.Controls.Add(generalTabPage);
		tabControl.Controls.Add(appearanceTabPage);
		tabControl.Location = new System.Drawing.Point(12, 12);
		tabControl.Name = ResourceStringTable.LoadString(-800771005);
		tabControl.SelectedIndex = 0;
		tabControl.Size = new System.Drawing.Size(546, 378);
		tabControl.TabIndex = 0;
		generalTabPage.Controls.Add(serialPortsCheckBox);
		generalTabPage.Controls.Add(subtitleFontButton);
		generalTabPage.Controls.Add(subtitleFontValueLabel);
		generalTabPage.Controls.Add(subtitleFontLabel);
		generalTabPage.Controls.Add(titleFontButton);
		generalTabPage.Controls.Add(titleFontValueLabel);
		generalTabPage.Controls.Add(titleFontLabel);
		generalTabPage.Controls.Add(testButton);
		generalTabPage.Controls.Add(regionComboBox);
		generalTabPage.Controls.Add(subHeaderLabel);
		generalTabPage.Controls.Add(subHeaderTextBox);
		generalTabPage.Controls.Add(mainHeaderLabel);
		generalTabPage.Controls.Add(regionLabel);
		generalTabPage.Controls.Add(mainHeaderTextBox);
		generalTabPage.Controls.Add(profileLabel);
		generalTabPage.Controls.Add(interfaceLabel);
		generalTabPage.Controls.Add(profileComboBox);
		generalTabPage.Controls.Add(portComboBox);
		generalTabPage.Controls.Add(languageLabel);
		generalTabPage.Controls.Add(portLabel);
		generalTabPage.Controls.Add(languageComboBox);
		generalTabPage.Controls.Add(interfaceComboBox);
		generalTabPage.Controls.Add(baudRateLabel);
		generalTabPage.Controls.Add(baudRateComboBox);
		generalTabPage.Location = new System.Drawing.Point(4, 25);
		generalTabPage.Name = ResourceStringTable.LoadString(-800770987);
		generalTabPage.Padding = new System.Windows.Forms.Padding(3);
		generalTabPage.Size = new System.Drawing.Size(538, 349);
		generalTabPage.TabIndex = 0;
		generalTabPage.Text = ResourceStringTable.LoadString(-800770958);
		generalTabPage.UseVisualStyleBackColor = true;
		serialPortsCheckBox.AutoSize = true;
		serialPortsCheckBox.Location = new System.Drawing.Point(161, 75);
		serialPortsCheckBox.Name = ResourceStringTable.LoadString(-800770688);
		serialPortsCheckBox.Size = new System.Drawing.Size(183, 20);
		serialPortsCheckBox.TabIndex = 27;
		serialPortsCheckBox.Tag = ResourceStringTable.LoadString(-800770644);
		serialPortsCheckBox.Text = ResourceStringTable.LoadString(-800770649);
		serialPortsCheckBox.UseVisualStyleBackColor = true;
		serialPortsCheckBox.CheckedChanged += serialPortsCheckBox_CheckedChanged;
		subtitleFontButton.Location = new System.Drawing.Point(432, 213);
		subtitleFontButton.Name = ResourceStringTable.LoadString(-800770617);
		subtitleFontButton.Size = new System.Drawing.Size(84, 27);
		subtitleFontButton.TabIndex = 22;
		subtitleFontButton.Tag = ResourceStringTable.LoadString(-800770578);
		subtitleFontButton.Text = ResourceStringTable.LoadString(-800770567);
		subtitleFontButton.UseVisualStyleBackColor = true;
		subtitleFontButton.Click += subtitleFontButton_Click;
		subtitleFontValueLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
		subtitleFontValueLabel.AutoSize = true;
		subtitleFontValueLabel.Location = new System.Drawing.Point(157, 226);
		subtitleFontValueLabel.Name = ResourceStringTable.LoadString(-800770570);
		subtitleFontValueLabel.Size = new System.Drawing.Size(59, 16);
		subtitleFontValueLabel.TabIndex = 26;
		subtitleFontValueLabel.Text = ResourceStringTable.LoadString(-800770812);
		subtitleFontLabel.AutoSize = true;
		subtitleFontLabel.Location = new System.Drawing.Point(21, 218);
		subtitleFontLabel.Name = ResourceStringTable.LoadString(-800770795);
		subtitleFontLabel.Size = new System.Drawing.Size(60, 16);
		subtitleFontLabel.TabIndex = 25;
		subtitleFontLabel.Tag = ResourceStringTable.LoadString(-800770781);
		subtitleFontLabel.Text = ResourceStringTable.LoadString(-800755737);
		titleFontButton.Location = new System.Drawing.Point(432, 174);
		titleFontButton.Name = ResourceStringTable.LoadString(-800770754);
		titleFontButton.Size = new System.Drawing.Size(84, 27);
		titleFontButton.TabIndex = 21;
		titleFontButton.Tag = ResourceStringTable.LoadString(-800770578);
		titleFontButton.Text = ResourceStringTable.LoadString(-800770567);
		titleFontButton.UseVisualStyleBackColor = true;
		titleFontButton.Click += titleFontButton_Click;
		titleFontValueLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
		titleFontValueLabel.AutoSize = true;
		titleFontValueLabel.Location = new System.Drawing.Point(157, 187);
		titleFontValueLabel.Name = ResourceStringTable.LoadString(-800770747);
		titleFontValueLabel.Size = new System.Drawing.Size(59, 16);
		titleFontValueLabel.TabIndex = 24;
		titleFontValueLabel.Text = ResourceStringTable.LoadString(-800770812);
		titleFontLabel.AutoSize = true;
		titleFontLabel.Location = new System.Drawing.Point(21, 179);
		titleFontLabel.Name = ResourceStringTable.LoadString(-800770733);
		titleFontLabel.Size = new System.Drawing.Size(60, 16);
		titleFontLabel.TabIndex = 23;
		titleFontLabel.Tag = ResourceStringTable.LoadString(-800770719);
		titleFontLabel.Text = ResourceStringTable.LoadString(-800755753);
		testButton.Location = new System.Drawing.Point(431, 13);
		testButton.Name = ResourceStringTable.LoadString(-800770692);
		testButton.Size = new System.Drawing.Size(85, 27);
		testButton.TabIndex = 20;
		testButton.Text = ResourceStringTable.LoadString(-800770419);
		testButton.UseVisualStyleBackColor = true;
		testButton.Click += testButton_Click;
		regionComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		regionComboBox.FormattingEnabled = true;
		regionComboBox.Items.AddRange(new object[] { ResourceStringTable.LoadString(-800756093), ResourceStringTable.LoadString(-800755999), ResourceStringTable.LoadString(-800759320) });
		regionComboBox.Location = new System.Drawing.Point(161, 255);
		regionComboBox.Name = ResourceStringTable.LoadString(-800770408);
		regionComboBox.Size = new System.Drawing.Size(109, 24);
		regionComboBox.TabIndex = 5;
		subHeaderLabel.AutoSize = true;
		subHeaderLabel.Location = new System.Drawing.Point(21, 314);
		subHeaderLabel.Name = ResourceStringTable.LoadString(-800779083);
		subHeaderLabel.Size = new System.Drawing.Size(77, 16);
		subHeaderLabel.TabIndex = 19;
		subHeaderLabel.Tag = ResourceStringTable.LoadString(-800770387);
		subHeaderLabel.Text = ResourceStringTable.LoadString(-800755921);
		subHeaderTextBox.Location = new System.Drawing.Point(161, 311);
		subHeaderTextBox.Name = ResourceStringTable.LoadString(-800770376);
		subHeaderTextBox.Size = new System.Drawing.Size(355, 22);
		subHeaderTextBox.TabIndex = 7;
		mainHeaderLabel.AutoSize = true;
		mainHeaderLabel.Location = new System.Drawing.Point(21, 286);
		mainHeaderLabel.Name = ResourceStringTable.LoadString(-800770358);
		mainHeaderLabel.Size = new System.Drawing.Size(77, 16);
		mainHeaderLabel.TabIndex = 17;
		mainHeaderLabel.Tag = ResourceStringTable.LoadString(-800770344);
		mainHeaderLabel.Text = ResourceStringTable.LoadString(-800770349);
		regionLabel.AutoSize = true;
		regionLabel.Location = new System.Drawing.Point(21, 258);
		regionLabel.Name = ResourceStringTable.LoadString(-800770332);
		regionLabel.Size = new System.Drawing.Size(98, 16);
		regionLabel.TabIndex = 16;
		regionLabel.Tag = ResourceStringTable.LoadString(-800770318);
		regionLabel.Text = ResourceStringTable.LoadString(-800755721);
		mainHeaderTextBox.Location = new System.Drawing.Point(161, 283);
		mainHeaderTextBox.Name = ResourceStringTable.LoadString(-800770547);
		mainHeaderTextBox.Size = new System.Drawing.Size(355, 22);
		mainHeaderTextBox.TabIndex = 6;
		appearanceTabPage.Controls.Add(lineWidthComboBox);
		appearanceTabPage.Controls.Add(lineWidthLabel);
		appearanceTabPage.Controls.Add(headerFontButton);
		appearanceTabPage.Controls.Add(headerFontValueLabel);
		appearanceTabPage.Controls.Add(headerFontLabel);
		appearanceTabPage.Controls.Add(mediumFontButton);
		appearanceTabPage.Controls.Add(mediumFontValueLabel);
		appearanceTabPage.Controls.Add(mediumFontLabel);
		appearanceTabPage.Controls.Add(smallFontButton);
		appearanceTabPage.Controls.Add(smallFontValueLabel);
		appearanceTabPage.Controls.Add(smallFontLabel);
		appearanceTabPage.Controls.Add(gridColorLabel);
		appearanceTabPage.Controls.Add(gridColorPanel);
		appearanceTabPage.Controls.Add(backColorLabel);
		appearanceTabPage.Controls.Add(backColorPanel);
		appearanceTabPage.Controls.Add(paletteColor7Panel);
		appearanceTabPage.Controls.Add(paletteColor6Panel);
		appearanceTabPage.Controls.Add(paletteColor5Panel);
		appearanceTabPage.Controls.Add(paletteColor4Panel);
		appearanceTabPage.Controls.Add(paletteColor3Panel);
		appearanceTabPage.Controls.Add(paletteColor2Panel);
		appearanceTabPage.Controls.Add(paletteColor1Panel);
		appearanceTabPage.Controls.Add(paletteColor0Panel);
		appearanceTabPage.Controls.Add(paletteLabel);
		appearanceTabPage.Location = new System.Drawing.Point(4, 25);
		appearanceTabPage.Name = ResourceStringTable.LoadString(-800770529);
		appearanceTabPage.Padding = new System.Windows.Forms.Padding(3);
		appearanceTabPage.Size = new System.Drawing.Size(538, 349);
		appearanceTabPage.TabIndex = 1;
		appearanceTabPage.Text = ResourceStringTable.LoadString(-800781660);
		appearanceTabPage.UseVisualStyleBackColor = true;
		lineWidthComboBox.FormattingEnabled = true;
		lineWidthComboBox.Items.AddRange(new object[] { ResourceStringTable.LoadString(-800737999), ResourceStringTable.LoadString(-800738413), ResourceStringTable.LoadString(-800737313), ResourceStringTable.LoadString(-800781703) });
		lineWidthComboBox.Location = new System.Drawing.Point(226, 212);
		lineWidthComboBox.Name = ResourceStringTable.LoadString(-800770502);
		lineWidthComboBox.Size = new System.Drawing.Size(66, 24);
		lineWidthComboBox.TabIndex = 3;
		lineWidthLabel.AutoSize = true;
		lineWidthLabel.Location = new System.Drawing.Point(20, 215);
		lineWidthLabel.Name = ResourceStringTable.LoadString(-800770496);
		lineWidthLabel.Size = new System.Drawing.Size(98, 16);
		lineWidthLabel.TabIndex = 17;
		lineWidthLabel.Tag = ResourceStringTable.LoadString(-800770466);
		lineWidthLabel.Text = ResourceStringTable.LoadString(-800770455);
		headerFontButton.Location = new System.Drawing.Point(423, 174);
		headerFontButton.Name = ResourceStringTable.LoadString(-800770434);
		headerFontButton.Size = new System.Drawing.Size(84, 27);
		headerFontButton.TabIndex = 2;
		headerFontButton.Tag = ResourceStringTable.LoadString(-800770578);
		headerFontButton.Text = ResourceStringTable.LoadString(-800770567);
		headerFontButton.UseVisualStyleBackColor = true;
		headerFontButton.Click += headerFontButton_Click;
		headerFontValueLabel.AutoSize = true;
		headerFontValueLabel.Location = new System.Drawing.Point(226, 179);
		headerFontValueLabel.Name = ResourceStringTable.LoadString(-800770173);
		headerFontValueLabel.Size = new System.Drawing.Size(59, 16);
		headerFontValueLabel.TabIndex = 15;
		headerFontValueLabel.Text = ResourceStringTable.LoadString(-800770812);
		headerFontLabel.AutoSize = true;
		headerFontLabel.Location = new System.Drawing.Point(20, 179);
		headerFontLabel.Name = ResourceStringTable.LoadString(-800770145);
		headerFontLabel.Size = new System.Drawing.Size(100, 16);
		headerFontLabel.TabIndex = 14;
		headerFontLabel.Tag = ResourceStringTable.LoadString(-800770131);
		headerFontLabel.Text = ResourceStringTable.LoadString(-800770120);
		mediumFontButton.Location = new System.Drawing.Point(423, 141);
		mediumFontButton.Name = ResourceStringTable.LoadString(-800770099);
		mediumFontButton.Size = new System.Drawing.Size(84, 27);
		mediumFontButton.TabIndex = 1;
		mediumFontButton.Tag = ResourceStringTable.LoadString(-800770578);
		mediumFontButton.Text = ResourceStringTable.LoadString(-800770567);
		mediumFontButton.UseVisualStyleBackColor = true;
		mediumFontButton.Click += mediumFontButton_Click;
		mediumFontValueLabel.AutoSize = true;
		mediumFontValueLabel.Location = new System.Drawing.Point(226, 146);
		mediumFontValueLabel.Name = ResourceStringTable.LoadString(-800770094);
		mediumFontValueLabel.Size = new System.Drawing.Size(59, 16);
		mediumFontValueLabel.TabIndex = 12;
		mediumFontValueLabel.Text = ResourceStringTable.LoadString(-800770812);
		mediumFontLabel.AutoSize = true;
		mediumFontLabel.Location = new System.Drawing.Point(20, 146);
		mediumFontLabel.Name = ResourceStringTable.LoadString(-800781116);
		mediumFontLabel.Size = new System.Drawing.Size(74, 16);
		mediumFontLabel.TabIndex = 11;
		mediumFontLabel.Tag = ResourceStringTable.LoadString(-800770066);
		mediumFontLabel.Text = ResourceStringTable.LoadString(-800770055);
		smallFontButton.Location = new System.Drawing.Point(423, 108);
		smallFontButton.Name = ResourceStringTable.LoadString(-800770293);
		smallFontButton.Size = new System.Drawing.Size(84, 27);
		smallFontButton.TabIndex = 0;
		smallFontButton.Tag = ResourceStringTable.LoadString(-800770578);
		smallFontButton.Text = ResourceStringTable.LoadString(-800770567);
		smallFontButton.UseVisualStyleBackColor = true;
		smallFontButton.Click += smallFontButton_Click;
		smallFontValueLabel.AutoSize = true;
		smallFontValueLabel.Location = new System.Drawing.Point(226, 113);
		smallFontValueLabel.Name = ResourceStringTable.LoadString(-800770288);
		smallFontValueLabel.Size = new System.Drawing.Size(59, 16);
		smallFontValueLabel.TabIndex = 9;
		smallFontValueLabel.Text = ResourceStringTable.LoadString(-800770812);
		smallFontLabel.AutoSize = true;
		smallFontLabel.Location = new System.Drawing.Point(20, 113);
		smallFontLabel.Name = ResourceStringTable.LoadString(-800779049);
		smallFontLabel.Size = new System.Drawing.Size(75, 16);
		smallFontLabel.TabIndex = 8;
		smallFontLabel.Tag = ResourceStringTable.LoadString(-800770260);
		smallFontLabel.Text = ResourceStringTable.LoadString(-800770265);
		gridColorLabel.AutoSize = true;
		gridColorLabel.Location = new System.Drawing.Point(20, 82);
		gridColorLabel.Name = ResourceStringTable.LoadString(-800770231);
		gridColorLabel.Size = new System.Drawing.Size(68, 16);
		gridColorLabel.TabIndex = 7;
		gridColorLabel.Tag = ResourceStringTable.LoadString(-800770233);
		gridColorLabel.Text = ResourceStringTable.LoadString(-800770222);
		gridColorPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		gridColorPanel.Location = new System.Drawing.Point(226, 80);
		gridColorPanel.Name = ResourceStringTable.LoadString(-800770205);
		gridColorPanel.Size = new System.Drawing.Size(30, 24);
		gridColorPanel.TabIndex = 6;
		gridColorPanel.Click += colorPanel_Click;
		backColorLabel.AutoSize = true;
		backColorLabel.Location = new System.Drawing.Point(20, 52);
		backColorLabel.Name = ResourceStringTable.LoadString(-800770191);
		backColorLabel.Size = new System.Drawing.Size(116, 16);
		backColorLabel.TabIndex = 5;
		backColorLabel.Tag = ResourceStringTable.LoadString(-800774001);
		backColorLabel.Text = ResourceStringTable.LoadString(-800773990);
		backColorPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		backColorPanel.Location = new System.Drawing.Point(226, 50);
		backColorPanel.Name = ResourceStringTable.LoadString(-800773983);
		backColorPanel.Size = new System.Drawing.Size(30, 24);
		backColorPanel.TabIndex = 4;
		backColorPanel.Click += colorPanel_Click;
		paletteColor7Panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		paletteColor7Panel.Location = new System.Drawing.Point(477, 20);
		paletteColor7Panel.Name = ResourceStringTable.LoadString(-800773953);
		paletteColor7Panel.Size = new System.Drawing.Size(30, 24);
		paletteColor7Panel.TabIndex = 4;
		paletteColor7Panel.Click += colorPanel_Click;
		paletteColor6Panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		paletteColor6Panel.Location = new System.Drawing.Point(442, 20);
		paletteColor6Panel.Name = ResourceStringTable.LoadString(-800773938);
		paletteColor6Panel.Size = new System.Drawing.Size(30, 24);
		paletteColor6Panel.TabIndex = 4;
		paletteColor6Panel.Click += colorPanel_Click;
		paletteColor5Panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		paletteColor5Panel.Location = new System.Drawing.Point(406, 20);
		paletteColor5Panel.Name = ResourceStringTable.LoadString(-800773923);
		paletteColor5Panel.Size = new System.Drawing.Size(30, 24);
		paletteColor5Panel.TabIndex = 4;
		paletteColor5Panel.Click += colorPanel_Click;
		paletteColor4Panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		paletteColor4Panel.Location = new System.Drawing.Point(370, 20);
		paletteColor4Panel.Name = ResourceStringTable.LoadString(-800773908);
		paletteColor4Panel.Size = new System.Drawing.Size(30, 24);
		paletteColor4Panel.TabIndex = 4;
		paletteColor4Panel.Click += colorPanel_Click;
		paletteColor3Panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		paletteColor3Panel.Location = new System.Drawing.Point(334, 20);
		paletteColor3Panel.Name = ResourceStringTable.LoadString(-800773893);
		paletteColor3Panel.Size = new System.Drawing.Size(30, 24);
		paletteColor3Panel.TabIndex = 4;
		paletteColor3Panel.Click += colorPanel_Click;
		paletteColor2Panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		paletteColor2Panel.Location = new System.Drawing.Point(298, 20);
		paletteColor2Panel.Name = ResourceStringTable.LoadString(-800774134);
		paletteColor2Panel.Size = new System.Drawing.Size(30, 24);
		paletteColor2Panel.TabIndex = 4;
		paletteColor2Panel.Click += colorPanel_Click;
		paletteColor1Panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		paletteColor1Panel.Location = new System.Drawing.Point(262, 20);
		paletteColor1Panel.Name = ResourceStringTable.LoadString(-800774119);
		paletteColor1Panel.Size = new System.Drawing.Size(30, 24);
		paletteColor1Panel.TabIndex = 4;
		paletteColor1Panel.Click += colorPanel_Click;
		paletteColor0Panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		paletteColor0Panel.Location = new System.Drawing.Point(226, 20);
		paletteColor0Panel.Name = ResourceStringTable.LoadString(-800774104);
		paletteColor0Panel.Size = new System.Drawing.Size(30, 24);
		paletteColor0Panel.TabIndex = 3;
		paletteColor0Panel.Click += colorPanel_Click;
		paletteLabel.AutoSize = true;
		paletteLabel.Location = new System.Drawing.Point(20, 24);
		paletteLabel.Name = ResourceStringTable.LoadString(-800774105);
		paletteLabel.Size = new System.Drawing.Size(113, 16);
		paletteLabel.TabIndex = 2;
		paletteLabel.Tag = ResourceStringTable.LoadString(-800774091);
		paletteLabel.Text = ResourceStringTable.LoadString(-800774080);
		AcceptButton = okButton;
		AutoScaleDimensions = new System.Drawing.SizeF(8f, 16f);
		AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		CancelButton = cancelButton;
		ClientSize = new System.Drawing.Size(570, 435);
		Controls.Add(tabControl);
		Controls.Add(cancelButton);
		Controls.Add(okButton);
		FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		Name = ResourceStringTable.LoadString(-800774057);
		ShowIcon = false;
		ShowInTaskbar = false;
		StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		Text = ResourceStringTable.LoadString(-800779098);
		FormClosing += SettingsForm_FormClosing;
		tabControl.ResumeLayout(false);
		generalTabPage.ResumeLayout(false);
		generalTabPage.PerformLayout();
		appearanceTabPage.ResumeLayout(false);
		appearanceTabPage.PerformLayout();
		ResumeLayout(false);
	}
	/// <summary>
	/// The form closes with DialogResult.OK after this handler returns. Every value is stored
	/// before the catalog restart and the registry save, since both read AppSettings.
	/// </summary>
	private void okButton_Click(object sender, System.EventArgs e)
	{
		// Adding 1 reverses the -1 applied in the constructor.
		AppSettings.InterfaceNumber(interfaceComboBox.SelectedIndex + 1);
		// The selected port is used, with the stored device name as the fallback.
		AppSettings.DeviceName(EcuHelpers.FormatValue(portComboBox.SelectedItem, AppSettings.DeviceName()));
		// If no baud rate is selected, the rate already stored is kept the same way.
		AppSettings.BaudRate(EcuHelpers.ToIntOrZero(EcuHelpers.FormatValue(baudRateComboBox.SelectedItem, string.Concat(AppSettings.BaudRate()))));
		AppSettings.ListSystemPorts(serialPortsCheckBox.Checked);
		AppSettings.LanguageCode((string)regionComboBox.SelectedItem);
		AppSettings.MainHeader(mainHeaderTextBox.Text);
		AppSettings.SubHeader(subHeaderTextBox.Text);
		AppSettings.SetPaletteColor(0, paletteColor0Panel.BackColor);
		AppSettings.SetPaletteColor(1, paletteColor1Panel.BackColor);
		AppSettings.SetPaletteColor(2, paletteColor2Panel.BackColor);
		AppSettings.SetPaletteColor(3, paletteColor3Panel.BackColor);
		AppSettings.SetPaletteColor(4, paletteColor4Panel.BackColor);
		AppSettings.SetPaletteColor(5, paletteColor5Panel.BackColor);
		AppSettings.SetPaletteColor(6, paletteColor6Panel.BackColor);
		AppSettings.SetPaletteColor(7, paletteColor7Panel.BackColor);
		AppSettings.BackColor(backColorPanel.BackColor);
		AppSettings.GridColor(gridColorPanel.BackColor);
		// lineWidthComboBox is not a drop-down list, so the user can type free text; its Text holds
		// that or the chosen entry. ToIntOrZero is what turns text that is not a number into zero.
		AppSettings.LineWidth(EcuHelpers.ToIntOrZero(lineWidthComboBox.Text));
		AppSettings.SmallFont(smallFontValueLabel.Font);
		AppSettings.MediumFont(mediumFontValueLabel.Font);
		AppSettings.HeaderFont(headerFontValueLabel.Font);
		// The text color comes only from the medium label, the only one whose ForeColor
		// mediumFontButton_Click changes.
		AppSettings.TextColor(mediumFontValueLabel.ForeColor);
		AppSettings.Language(languageComboBox.SelectedItem.ToString());
		AppSettings.Profile(profileComboBox.SelectedItem.ToString());
		AppSettings.TitleFont(titleFontValueLabel.Font);
		AppSettings.SubtitleFont(subtitleFontValueLabel.Font);
		// Reads back the language and profile just stored.
		ResourceCatalog.StartLoad(AppSettings.Language(), AppSettings.Profile());
		AppSettings.SaveToRegistry();
	}
	private void smallFontButton_Click(object sender, System.EventArgs e)
	{
		fontDialog.Font = smallFontValueLabel.Font;
		// The one fontDialog is shared, so ShowColor is reset on each use; mediumFontButton_Click
		// leaves it on.
		fontDialog.ShowColor = false;
		if (fontDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			smallFontValueLabel.Text = EcuHelpers.FormatFontName(fontDialog.Font);
			smallFontValueLabel.Font = fontDialog.Font;
		}
	}
	private void mediumFontButton_Click(object sender, System.EventArgs e)
	{
		// The dialog opens on the current font and color, so cancelling leaves both unchanged.
		fontDialog.Font = mediumFontValueLabel.Font;
		fontDialog.Color = mediumFontValueLabel.ForeColor;
		fontDialog.ShowColor = true;
		if (fontDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			mediumFontValueLabel.Text = EcuHelpers.FormatFontName(fontDialog.Font);
			mediumFontValueLabel.Font = fontDialog.Font;
			mediumFontValueLabel.ForeColor = fontDialog.Color;
		}
	}
	private void headerFontButton_Click(object sender, System.EventArgs e)
	{
		fontDialog.Font = headerFontValueLabel.Font;
		fontDialog.ShowColor = false;
		if (fontDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			headerFontValueLabel.Text = EcuHelpers.FormatFontName(fontDialog.Font);
			headerFontValueLabel.Font = fontDialog.Font;
		}
	}
	/// <summary>
	/// One handler serves all ten color panels; sender is the clicked panel, and only Panels are
	/// wired to it.
	/// </summary>
	private void colorPanel_Click(object sender, System.EventArgs e)
	{
		colorDialog.Color = ((System.Windows.Forms.Panel)sender).BackColor;
		if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			((System.Windows.Forms.Panel)sender).BackColor = colorDialog.Color;
			// Re-syncs the medium label's preview background after any panel changes, whichever
			// one it was.
			mediumFontValueLabel.BackColor = backColorPanel.BackColor;
		}
	}
	/// <summary>
	/// Looks up each tagged control's Tag in ResourceCatalog. A null result means no translation,
	/// and the current text is kept. Only Labels, Buttons and CheckBoxes get new text.
	/// </summary>
	private void ApplyTranslations()
	{
		System.Collections.Generic.List<System.Windows.Forms.Control> controls = CollectControls(this, 1);
		foreach (System.Windows.Forms.Control control in controls)
		{
			if (control.Tag == null)
			{
				continue;
			}
			string text = ResourceCatalog.GetValue(control.Tag.ToString());
			if (text == null)
			{
				continue;
			}
			if (control is System.Windows.Forms.Label)
			{
				((System.Windows.Forms.Label)control).Text = text;
			}
			if (control is System.Windows.Forms.Button)
			{
				((System.Windows.Forms.Button)control).Text = text;
			}
			if (control is System.Windows.Forms.CheckBox)
			{
				((System.Windows.Forms.CheckBox)control).Text = text;
			}
		}
		// Tab pages and the form title are set with fixed keys, since neither is covered by the
		// tag loop above.
		string title = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800774022));
		if (title != null)
		{
			generalTabPage.Text = title;
		}
		title = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800774027));
		if (title != null)
		{
			appearanceTabPage.Text = title;
		}
		title = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800773760));
		if (title != null)
		{
			Text = title;
		}
	}
	/// <summary>
	/// Depth-first listing in which each child's descendants come before the child itself. A call
	/// at depth d lists children only while d &lt; 10. Starting at 1 from ApplyTranslations,
	/// controls down to 9 levels below the root are included: form, tabControl (1), generalTabPage
	/// (2), labels (3).
	/// </summary>
	public static System.Collections.Generic.List<System.Windows.Forms.Control> CollectControls(System.Windows.Forms.Control control, int depth)
	{
		System.Collections.Generic.List<System.Windows.Forms.Control> result = new System.Collections.Generic.List<System.Windows.Forms.Control>();
		if (depth < 10)
		{
			foreach (System.Windows.Forms.Control child in control.Controls)
			{
				result.AddRange(CollectControls(child, depth + 1));
				result.Add(child);
			}
		}
		return result;
	}
	private void languageComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
	{
		// Loads the newly chosen language's catalog and retranslates at once. Nothing is stored
		// until OK is pressed.
		ResourceCatalog.LoadConfig(languageComboBox.SelectedItem.ToString());
		ApplyTranslations();
	}
	private void SettingsForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
	{
		// Runs after both OK and Cancel. After OK, AppSettings already holds the new language, so
		// this keeps it loaded.
		ResourceCatalog.LoadConfig(AppSettings.Language());
	}
	private void testButton_Click(object sender, System.EventArgs e)
	{
		// Like OK, an empty selection falls back to the stored device name and baud rate.
		string portPath = EcuHelpers.FormatValue(portComboBox.SelectedItem, AppSettings.DeviceName());
		int baudRate = EcuHelpers.ToIntOrZero(EcuHelpers.FormatValue(baudRateComboBox.SelectedItem, string.Concat(AppSettings.BaudRate())));
		int interfaceNumber = interfaceComboBox.SelectedIndex + 1;
		new TerminalForm(portPath, baudRate, interfaceNumber).ShowDialog();
	}
	private void interfaceComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
	{
		// Index 0 hides the test button and the baud rate. Any other index, including -1, shows
		// them.
		testButton.Visible = (interfaceComboBox.SelectedIndex != 0);
		baudRateComboBox.Visible = (interfaceComboBox.SelectedIndex != 0);
		baudRateLabel.Visible = baudRateComboBox.Visible;
	}
	private void titleFontButton_Click(object sender, System.EventArgs e)
	{
		fontDialog.Font = titleFontValueLabel.Font;
		fontDialog.ShowColor = false;
		if (fontDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			titleFontValueLabel.Text = EcuHelpers.FormatFontName(fontDialog.Font);
			titleFontValueLabel.Font = fontDialog.Font;
		}
	}
	private void subtitleFontButton_Click(object sender, System.EventArgs e)
	{
		fontDialog.Font = subtitleFontValueLabel.Font;
		fontDialog.ShowColor = false;
		if (fontDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			subtitleFontValueLabel.Text = EcuHelpers.FormatFontName(fontDialog.Font);
			subtitleFontValueLabel.Font = fontDialog.Font;
		}
	}
	private void serialPortsCheckBox_CheckedChanged(object sender, System.EventArgs e)
	{
		// The selection is read before Items.Clear drops it, then restored below. If that name is
		// absent from the new list, no port ends up selected.
		string text = EcuHelpers.FormatValue(portComboBox.SelectedItem, AppSettings.DeviceName());
		if (serialPortsCheckBox.Checked)
		{
			portComboBox.Items.Clear();
			// When checked, the list holds the port names the system reports.
			portComboBox.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
		}
		else
		{
			portComboBox.Items.Clear();
			// When unchecked, it holds 30 fixed names: the resource prefix followed by 1 through
			// 30.
			for (int i = 1; i < 31; i++)
			{
				portComboBox.Items.Add(ResourceStringTable.LoadString(-800773733) + i);
			}
		}
		portComboBox.SelectedItem = text;
	}
}
