using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The program's start: settings, data, language catalog, machine id and activation state, then
/// the main window.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Start();
        Application.EnableVisualStyles();
    }

    /// <summary>
    /// Everything the windows need before the first one opens.
    /// </summary>
    public static void Start()
    {
        // On Windows the main key is a standard key that always exists; elsewhere it is made here.
        Registry.LocalMachine.CreateSubKey(ResourceStringTable.LoadString(-800755982)).Close();
        AppSettings.LoadFromRegistry();
        AppSettings.DataFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"));
        ResourceCatalog.StartLoad(AppSettings.CaptionText(), AppSettings.FooterText());
        SessionLog.LogFooter = EcuHelpers.GetMachineId();
    }
}
