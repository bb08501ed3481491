/*
 * Holds the program's settings in static fields, each read and changed through paired methods, and
 * saves them in two places. Serial, color, font and text settings are written to values under a
 * subkey of HKEY_LOCAL_MACHINE by SaveToRegistry and read back by LoadFromRegistry. Both methods
 * go through the typed Write and Read helpers and use the same key names in the same order. A
 * ten-row integer table and a ten-entry name table are saved to and loaded from two files in the
 * data folder, one line per index. The data folder must be set before any of those file methods
 * run, because every file path begins with it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Microsoft.Win32;
	
public static class AppSettings {
	#region Variables
	
	static private string title = ResourceStringTable.LoadString(-800756435);
	/// <summary>
	/// Names of the two table files. Each one is joined to the data folder and a resource string to
	/// build the full path used by the save and load methods.
	/// </summary>
	static private string idTableFile = ResourceStringTable.LoadString(-800756429);
	static private string nameTableFile = ResourceStringTable.LoadString(-800756389);
	
	// Serial
	static private int interfaceNumber = 1;
	static private string deviceName = ResourceStringTable.LoadString(-800756370);
	/// <summary>
	/// Default serial speed in bits per second. LoadFromRegistry replaces it only when a stored
	/// value exists.
	/// </summary>
	static private int baudRate = 38400;
	
	/// <summary>
	/// Stored in the registry as 1 for true and 0 for false.
	/// </summary>
	static private bool listSystemPorts = true;
	static private int lastUnitId = 0;
	static private bool showNotice = true;
	
	/// <summary>
	/// Twenty palette entries. Only entries 0 to 8 are written to and read from the registry, so
	/// entries 9 to 19 always start at these defaults. PaletteColor and SetPaletteColor handle
	/// indexes past the end.
	/// </summary>
	static private Color[] paletteColors = new Color[20] {Color.Blue, Color.Red, Color.Green, Color.Orange, Color.DarkCyan, Color.DarkBlue, Color.DarkGreen, Color.DarkRed
		, Color.Navy, Color.DarkTurquoise, Color.Gold, Color.LavenderBlush, Color.Navy, Color.OrangeRed, Color.SeaGreen, Color.SandyBrown, Color.MediumSlateBlue, Color.Indigo, Color.HotPink, Color.Gray};
	
	static private Color backColor = Color.White; // white
	
	static private Color gridColor = Color.DarkGray; // DarkGray
	
	static private Color textColor = Color.Black; // black
	
	static private int lineWidth = 1;
	
	/// <summary>
	/// The small, medium and header fonts share one family taken from a resource string, at 6, 7
	/// and 10 points. ReadFont falls back to the same family when a stored font string gives no
	/// name.
	/// </summary>
	static private Font smallFont = new Font(ResourceStringTable.LoadString(-800756359), 6f, FontStyle.Regular);
	static private Font mediumFont = new Font(ResourceStringTable.LoadString(-800756359), 7f, FontStyle.Regular);
	static private Font headerFont = new Font(ResourceStringTable.LoadString(-800756359), 10f, FontStyle.Bold);
	
	/// <summary>
	/// Null until DataFolder(string) is called. Every path in the table save and load methods
	/// starts with this value.
	/// </summary>
	static private string dataFolder;
	
	// Font
	static private string language = ResourceStringTable.LoadString(-800756363);
	static private string profile = ResourceStringTable.LoadString(-800756363);
	static private Font titleFont = new Font(ResourceStringTable.LoadString(-800756359), 16.2f, FontStyle.Bold);
	static private Font subtitleFont = new Font(ResourceStringTable.LoadString(-800756359), 13.8f, FontStyle.Bold);
	static private string languageCode = ResourceStringTable.LoadString(-800756093);
	static private string caption = ResourceStringTable.LoadString(-800756067);
	static private string userName = ResourceStringTable.LoadString(-800756008);
	/// <summary>
	/// Starts empty. Setting it to empty through ThemeName(string) also resets one palette entry.
	/// </summary>
	static private string themeName = string.Empty;
	static private string mainHeader = ResourceStringTable.LoadString(-800756268);
	static private string subHeader = ResourceStringTable.LoadString(-800756268);
	
	// map
	static private int[][] idTable = new int[10][] {
		new int[] {1989, 1802, 1872, 1804},
		new int[] {1989, 1804, 1809},
		new int[] {1989, 1988},
		new int[] {1807, 1806},
		new int[1],
		new int[1],
		new int[1],
		new int[1],
		new int[1],
		new int[1]
	};
	/// <summary>
	/// Ten names, one for each row of the id table above, indexed 0 to 9. These indexes match the
	/// one-digit prefixes in the name file.
	/// </summary>
	static private string[] nameTable = new string[] {string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty};
	
	#endregion
	
	#region Public Methods	
	/// <summary>
	/// Each setting has a no-argument method that returns the field and a one-argument overload
	/// that replaces it with no checks. Changes live only in memory until SaveToRegistry runs.
	/// </summary>
	static public string Caption(){return caption;}
	static public void Caption(string parValue){caption = parValue;}
	static public string UserName(){return userName;}
	static public void UserName(string parValue){userName = parValue;}
	static public string ThemeName() {return themeName;}
	static public void ThemeName(string parValue)
	{
		themeName = parValue;
		// An empty theme name puts palette entry 8 back to Navy, its starting value. Any other
		// name leaves the palette unchanged.
		if(themeName == string.Empty) {SetPaletteColor(8, Color.Navy);}
	}
	static public string LanguageCode(){return languageCode;}
	static public void LanguageCode(string parValue){languageCode = parValue;}
	static public string Language() {return language;}
	static public void Language(string parValue) {language = parValue;}
	static public string Profile() {return profile;}
	static public void Profile(string parValue) {profile = parValue;}
	static public Font TitleFont(){return titleFont;}
	static public void TitleFont(Font parValue) {titleFont = parValue;}
	static public Font SubtitleFont(){return subtitleFont;}
	static public void SubtitleFont(Font parValue) {subtitleFont = parValue;}
	static public string DataFolder() {return dataFolder;}
	static public void DataFolder(string parValue) {dataFolder = parValue;}
	static public string MainHeader() {return mainHeader;}
	static public void MainHeader(string parValue) {mainHeader = parValue;}
	static public string SubHeader() {return subHeader;}
	static public void SubHeader(string parValue) {subHeader = parValue;}
	static public string Title() {return title;}
	static public void Title(string parValue) {title = parValue;}
	static public int InterfaceNumber() {return interfaceNumber;}
	static public void InterfaceNumber(int parValue) {interfaceNumber = parValue;}
	static public string DeviceName(){return deviceName;}
	static public void DeviceName(string parValue) {deviceName = parValue;}
	static public int BaudRate() {return baudRate;}
	static public void BaudRate(int parValue) {baudRate = parValue;}
	static public bool ListSystemPorts() {return listSystemPorts;}
	static public void ListSystemPorts(bool parValue) {listSystemPorts = parValue;}
	static public bool ShowNotice() {return showNotice;}
	static public void ShowNotice(bool parValue) {showNotice = parValue;}
	static public int LastUnitId() {return lastUnitId;}
	static public void LastUnitId(int parValue) {lastUnitId = parValue;}
	static public Color PaletteColor(int index)
	{
		// An index at or past the end returns the last entry instead of throwing. For example,
		// PaletteColor(25) returns paletteColors[19], which is Gray by default.
		if(index < paletteColors.Length) {return paletteColors[index];} else {return paletteColors[paletteColors.Length-1];}
	}
	static public void SetPaletteColor(int index, Color parValue)
	{
		// Indexes at or past the end are silently ignored, so the palette always keeps its twenty
		// entries.
		if(index < paletteColors.Length) {paletteColors[index] = parValue;}
	}
	static public Color BackColor() {return backColor;}
	static public void BackColor(Color parValue) {backColor = parValue;}
	static public Color GridColor() {return gridColor;}
	static public void GridColor(Color parValue) {gridColor = parValue;}
	static public Color TextColor() {return textColor;}
	static public void TextColor(Color parValue) {textColor = parValue;}
	static public int LineWidth() {return lineWidth;}
	static public void LineWidth(int parValue) {lineWidth = parValue;}
	static public Font SmallFont() {return smallFont;}
	static public void SmallFont(Font parValue) {smallFont = parValue;}
	static public Font MediumFont() {return mediumFont;}
	static public void MediumFont(Font parValue) {mediumFont = parValue;}
	static public Font HeaderFont() {return headerFont;}
	static public void HeaderFont(Font parValue) {headerFont = parValue;}
	/// <summary>
	/// Returns the stored array itself, so changing its elements changes the table. SetIdRow
	/// likewise keeps the caller's array. Any index outside 0 to 9 throws.
	/// </summary>
	static public int[] IdRow(int index) {return idTable[index];}
	static public void SetIdRow(int index, int[] parValue) 	{idTable[index] = parValue;}	
	static public string NameEntry(int index) {return nameTable[index];}
	static public void SetNameEntry(int index, string parValue) {nameTable[index] = parValue;}
	#endregion
	
	#region Main	
	/// <summary>
	/// Writes all ten rows, one line each. Any exception is printed to the console and not passed
	/// to the caller.
	/// </summary>
	static public void SaveIdTable(){
		StreamWriter sw;
		int i;
		try {
			sw = new StreamWriter(dataFolder + ResourceStringTable.LoadString(-800759328) + idTableFile);
			for(i = 0; i < 10; i++){
				// Each line is the row index, a resource-string separator, and the row as built by
				// FormatIdRow. LoadIdTable reads back only lines that have '=' as the second
				// character.
				sw.WriteLine(i + ResourceStringTable.LoadString(-800759304) + FormatIdRow(i));
			}
			sw.Close();
		}
		catch(Exception exp) {Console.WriteLine(exp);}
	}
	#endregion
	
	#region Registry	
	/// <summary>
	/// These overloads pick the registry value kind from the argument type. Fonts are stored as
	/// strings through EcuHelpers.FormatFontName, and ints and colors are stored as DWORDs.
	/// </summary>
	static private void WriteValue(string parKey, Font parValue)
	{
		WriteValue(parKey, EcuHelpers.FormatFontName(parValue), RegistryValueKind.String);
	}
	
	static private void WriteValue(string parKey, Color parValue)
	{
		// Stores the full ARGB value. ReadColor rebuilds the color with FromArgb, so the alpha
		// channel survives the round trip.
		WriteValue(parKey, parValue.ToArgb(), RegistryValueKind.DWord);
	}
	
	static private void WriteValue(string parKey, int parValue)
	{
		WriteValue(parKey, parValue, RegistryValueKind.DWord);
	}
	
	static private void WriteValue(string parKey, string parValue)
	{
		WriteValue(parKey, parValue, RegistryValueKind.String);
	}
	
	static private void WriteValue(string parKey, object parValue, RegistryValueKind parValueKind)
	{
		// Both keys are opened writable. The subkey is created the first time a value is written
		// while it does not yet exist.
		using (RegistryKey mainKey = Registry.LocalMachine.OpenSubKey(ResourceStringTable.LoadString(-800755982), true)) {
			using (RegistryKey subKey = mainKey.OpenSubKey(ResourceStringTable.LoadString(-800756223), true)) {
				if (subKey == null) {
		            using (RegistryKey myKey = mainKey.CreateSubKey(ResourceStringTable.LoadString(-800756223))) {
						myKey.SetValue(parKey, parValue, parValueKind);
					}
				} else {					
					subKey.SetValue(parKey, parValue, parValueKind);
				}
			}
		}
	}
	
	/// <summary>
	/// A DWORD value comes back boxed as an int, which is why a direct cast is used. A missing
	/// subkey or value returns the caller's default.
	/// </summary>
	static private int ReadInt(string parKey, int parDefault)
	{
		object objValue = ReadValue(parKey);
		if (objValue == null) {return parDefault;} else {return (int)objValue;}
	}
	
	static private string ReadString(string parKey, string parDefault)
	{
		object objValue = ReadValue(parKey);
		if (objValue == null) {return parDefault;} else {return (string)objValue;}
	}
	
	static private Color ReadColor(string parKey, Color parDefault)
	{
		object objValue = ReadValue(parKey);
		if (objValue == null) {return parDefault;} else {return Color.FromArgb((int)objValue);}
	}
	
	/// <summary>
	/// Rebuilds a Font from the string written by the Font overload of WriteValue. It falls back to
	/// the default family, 5 points and regular style for any part it cannot find.
	/// </summary>
	static private Font ReadFont(string parKey, Font parDefault)
	{
		object objValue = ReadValue(parKey);
		if (objValue == null) {return parDefault;} else {
			
			string strValue = (string)objValue;
			string strFontName = ResourceStringTable.LoadString(-800756359);
			float nSize = 5;
			FontStyle ntStyle = FontStyle.Regular;
			string strItalic = ResourceStringTable.LoadString(-800756205);
			string strBold = ResourceStringTable.LoadString(-800756192);
			string strSeparator = ResourceStringTable.LoadString(-800755999);
			
			// Style words are matched on the lowercased text. The third check sets both Bold and
			// Italic when both words are present, because the first two checks each replace the
			// style rather than add to it.
			if(strValue.ToLower().Contains(strItalic)) {ntStyle = FontStyle.Italic;}
			if(strValue.ToLower().Contains(strBold)) {ntStyle = FontStyle.Bold;}
			if(strValue.ToLower().Contains(strBold) && strValue.ToLower().Contains(strItalic)) {ntStyle = FontStyle.Bold | FontStyle.Italic;}
			
			// The family name is the text before the first separator, and only when that separator
			// is not at position 0. For example, a separator found at index 5 makes the first five
			// characters the family name.
			if(strValue.IndexOf(strSeparator) > 0) {strFontName = strValue.Substring(0, strValue.IndexOf(strSeparator));}
			
			try {
				// The size is taken from the text after the last separator, with a resource string
				// removed, and parsed as a double. If parsing fails, the exception is swallowed
				// and the size stays at 5.
				if(strValue.LastIndexOf(strSeparator) > 0) {
					nSize = (float)Convert.ToDouble(strValue.Substring(strValue.LastIndexOf(strSeparator) + strSeparator.Length).Replace(ResourceStringTable.LoadString(-800755975), string.Empty));
				}
			} catch (Exception) {}
			
			return new Font(strFontName, nSize, ntStyle);
		}
	}
	
	/// <summary>
	/// Opens the keys read-only. It returns null when the subkey is absent or the value is not set,
	/// and the typed Read methods turn that null into their default.
	/// </summary>
	static private object ReadValue(string parKey)
	{
		object retValue;
		using (RegistryKey mainKey = Registry.LocalMachine.OpenSubKey(ResourceStringTable.LoadString(-800755982))) {
			using (RegistryKey subKey = mainKey.OpenSubKey(ResourceStringTable.LoadString(-800756223))) {
				if (subKey == null) {
					retValue = null;
				} else {
					retValue = subKey.GetValue(parKey);
				}
			}
		}
		return retValue;
	}
	#endregion
	
	#region Save and Load	
	/// <summary>
	/// Each read passes the field's current value as the default, so any setting missing from the
	/// registry keeps its in-memory value. A new setting must use the same key name here and in
	/// SaveToRegistry.
	/// </summary>
	static public void LoadFromRegistry()
	{
		interfaceNumber = ReadInt(ResourceStringTable.LoadString(-800756165), interfaceNumber);
		deviceName = ReadString(ResourceStringTable.LoadString(-800756160), deviceName);
		baudRate = ReadInt(ResourceStringTable.LoadString(-800756139), baudRate);
		listSystemPorts = ReadInt(ResourceStringTable.LoadString(-800756122), listSystemPorts ? 1 : 0) == 1;
		// The notice flag is stored as 2 for on and 1 for off, not as 1/0 like the port-list flag. Any
		// other stored number reads as off.
		showNotice = ReadInt(ResourceStringTable.LoadString(-800755834), showNotice ? 2 : 1) == 2;
		lastUnitId = ReadInt(ResourceStringTable.LoadString(-800755796), lastUnitId);
		language = ReadString(ResourceStringTable.LoadString(-800755791), language);
		profile = ReadString(ResourceStringTable.LoadString(-800755773), profile);
		titleFont = ReadFont(ResourceStringTable.LoadString(-800755753), titleFont);
		subtitleFont = ReadFont(ResourceStringTable.LoadString(-800755737), subtitleFont);
		languageCode = ReadString(ResourceStringTable.LoadString(-800755721), languageCode);
		mainHeader = ReadString(ResourceStringTable.LoadString(-800755941), mainHeader);
		subHeader = ReadString(ResourceStringTable.LoadString(-800755921), subHeader);
		// Only palette entries 0 to 8 are persisted, using a separate key for each entry.
		paletteColors[0] = ReadColor(ResourceStringTable.LoadString(-800755920), paletteColors[0]);
		paletteColors[1] = ReadColor(ResourceStringTable.LoadString(-800755880), paletteColors[1]);
		paletteColors[2] = ReadColor(ResourceStringTable.LoadString(-800755872), paletteColors[2]);
		paletteColors[3] = ReadColor(ResourceStringTable.LoadString(-800759672), paletteColors[3]);
		paletteColors[4] = ReadColor(ResourceStringTable.LoadString(-800759664), paletteColors[4]);
		paletteColors[5] = ReadColor(ResourceStringTable.LoadString(-800759624), paletteColors[5]);
		paletteColors[6] = ReadColor(ResourceStringTable.LoadString(-800759616), paletteColors[6]);
		paletteColors[7] = ReadColor(ResourceStringTable.LoadString(-800759576), paletteColors[7]);
		paletteColors[8] = ReadColor(ResourceStringTable.LoadString(-800759568), paletteColors[8]);
		backColor = ReadColor(ResourceStringTable.LoadString(-800759784), backColor);
		gridColor = ReadColor(ResourceStringTable.LoadString(-800759761), gridColor);
		textColor = ReadColor(ResourceStringTable.LoadString(-800759754), textColor);
		lineWidth = ReadInt(ResourceStringTable.LoadString(-800759713), lineWidth);
		mediumFont = ReadFont(ResourceStringTable.LoadString(-800759686), mediumFont);
		smallFont = ReadFont(ResourceStringTable.LoadString(-800759422), smallFont);
		headerFont = ReadFont(ResourceStringTable.LoadString(-800759382), headerFont);
		userName = ReadString(ResourceStringTable.LoadString(-800759371), userName);
		themeName = ReadString(ResourceStringTable.LoadString(-800759354), themeName);
	}	
	
	/// <summary>
	/// Joins the row's numbers with a resource-string separator placed before every number except
	/// the first. For example, row {1989, 1988} becomes "1989", then the separator, then "1988". An
	/// empty row gives an empty string.
	/// </summary>
	static private string FormatIdRow(int index)
	{
		string ret = string.Empty;
		for(int i = 0; i < idTable[index].Length;i++){
			ret += (i > 0 ? ResourceStringTable.LoadString(-800759320) : string.Empty) + idTable[index][i];
		}
		return ret;
	}
	
	/// <summary>
	/// Replaces table rows from the id file, one line at a time. Rows not mentioned in the file
	/// keep their current values. Any exception, including a missing file, is printed to the
	/// console.
	/// </summary>
	static public void LoadIdTable()
	{
		string strBuffer;
		int num;
		char[] charSeparator = new char[] {','};
		
		try {
			FileStream fileStream = File.OpenRead(dataFolder + ResourceStringTable.LoadString(-800759328) + idTableFile);
			using (StreamReader streamReader = new StreamReader(fileStream)) {
				while((strBuffer = streamReader.ReadLine()) != null){
					// A line is used only if it is longer than two characters and its second
					// character is '='. Other lines are skipped.
					if(strBuffer.Length > 2 && strBuffer[1] == '='){
						// Only the first character is read as the index, so just rows 0 to 9 can
						// be named. A non-digit there throws and ends the load.
						num = Convert.ToInt32(strBuffer.Substring(0, 1));
						strBuffer = strBuffer.Substring(2);
					
						// The fields are split on commas. A field that fails to parse throws out
						// of the loop, so no later lines are read, while rows already replaced
						// keep their new values.
						String[] Tmp = strBuffer.Split(charSeparator);
						// A new array is sized to the number of fields, so a row's length follows the
						// file and not the defaults. For example, "2=1989,1988" gives row 2 the two
						// entries 1989 and 1988. The row is replaced only once all its fields parse.
						int[] row = new int[Tmp.Length];
						for(int i = 0; i < Tmp.Length; i++){row[i] = Convert.ToInt32(Tmp[i]);}
						idTable[num] = row;
					}
				}
			}
		}
		catch (Exception exp) {Console.WriteLine(exp);}
	}	
	
	/// <summary>
	/// Writes the ten names as UTF-16, one line each, in the form index, separator, name.
	/// Exceptions are printed to the console.
	/// </summary>
	static public void SaveNameTable(){
		StreamWriter sw;
		int i;
		
		try {
			sw = new StreamWriter(dataFolder + ResourceStringTable.LoadString(-800759328) + nameTableFile, false, Encoding.Unicode);
			for(i = 0; i < 10; i++){
				sw.WriteLine(i + ResourceStringTable.LoadString(-800759304) + nameTable[i]);
			}
			sw.Close();
		}
		catch(Exception exp) {Console.WriteLine(exp);}
	}
	
	/// <summary>
	/// The default StreamReader detects the byte-order mark that the Unicode writer puts in the
	/// file, so the UTF-16 name file reads back correctly.
	/// </summary>
	static public void LoadNameTable()
	{
		int i;
		
		try {
			FileStream fileStream = File.OpenRead(dataFolder + ResourceStringTable.LoadString(-800759328) + nameTableFile);
			using (StreamReader streamReader = new StreamReader(fileStream)) {
				string strBuffer;
			
				while((strBuffer = streamReader.ReadLine()) != null){
					if(strBuffer.Length > 2 && strBuffer[1] == '='){
						i = Convert.ToInt32(strBuffer.Substring(0, 1));
						// Everything after the first two characters is kept as the name, including
						// any further '=' characters. Lines for the same index overwrite each
						// other, so the last one wins.
						nameTable[i] = strBuffer.Substring(2);
					}
				}
			}
		}
		catch (Exception exp) {Console.WriteLine(exp);}
	}	
	
	/// <summary>
	/// All writes share one try block. The first write that fails stops the remaining writes, and
	/// the values already written stay in the registry.
	/// </summary>
	static public void SaveToRegistry()
	{
		try{
			WriteValue(ResourceStringTable.LoadString(-800756165), interfaceNumber);
			WriteValue(ResourceStringTable.LoadString(-800756160), deviceName);
			WriteValue(ResourceStringTable.LoadString(-800756139), baudRate);
			// The flags are stored as numbers: 1 or 0 for the port list, and 2 or 1 for the
			// notice. LoadFromRegistry checks for these same values.
			WriteValue(ResourceStringTable.LoadString(-800756122), listSystemPorts ? 1 : 0);
			WriteValue(ResourceStringTable.LoadString(-800755834), showNotice ? 2 : 1);
			WriteValue(ResourceStringTable.LoadString(-800755796), lastUnitId);
			WriteValue(ResourceStringTable.LoadString(-800755791), language);
			WriteValue(ResourceStringTable.LoadString(-800755773), profile);
			WriteValue(ResourceStringTable.LoadString(-800755753), titleFont);
			WriteValue(ResourceStringTable.LoadString(-800755737), subtitleFont);
			WriteValue(ResourceStringTable.LoadString(-800755721), languageCode);
			WriteValue(ResourceStringTable.LoadString(-800755941), mainHeader);
			WriteValue(ResourceStringTable.LoadString(-800755921), subHeader);
			WriteValue(ResourceStringTable.LoadString(-800755920), paletteColors[0]);
			WriteValue(ResourceStringTable.LoadString(-800755880), paletteColors[1]);
			WriteValue(ResourceStringTable.LoadString(-800755872), paletteColors[2]);
			WriteValue(ResourceStringTable.LoadString(-800759672), paletteColors[3]);
			WriteValue(ResourceStringTable.LoadString(-800759664), paletteColors[4]);
			WriteValue(ResourceStringTable.LoadString(-800759624), paletteColors[5]);
			WriteValue(ResourceStringTable.LoadString(-800759616), paletteColors[6]);
			WriteValue(ResourceStringTable.LoadString(-800759576), paletteColors[7]);
			WriteValue(ResourceStringTable.LoadString(-800759568), paletteColors[8]);
			WriteValue(ResourceStringTable.LoadString(-800759784), backColor);
			WriteValue(ResourceStringTable.LoadString(-800759761), gridColor);
			WriteValue(ResourceStringTable.LoadString(-800759754), textColor);
			WriteValue(ResourceStringTable.LoadString(-800759713), lineWidth);
			WriteValue(ResourceStringTable.LoadString(-800759686), mediumFont);
			WriteValue(ResourceStringTable.LoadString(-800759422), smallFont);
			WriteValue(ResourceStringTable.LoadString(-800759382), headerFont);
			WriteValue(ResourceStringTable.LoadString(-800759371), userName);
			WriteValue(ResourceStringTable.LoadString(-800759354), themeName);
		}
		catch (System.Exception exp) {
			Console.WriteLine(exp);
		}
	}
	#endregion
}
