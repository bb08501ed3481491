using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The program's start: settings, data, language catalog, machine id and activation state, the
/// activation and notice dialogs, then the main window. The switch --simulate makes every connect
/// from the main window run in the devices' simulation mode.
/// </summary>
public static class Program
{
    /// <summary>
    /// Set by --simulate; the main window applies it before each connect.
    /// </summary>
    public static bool SimulateConnects;

    [STAThread]
    public static void Main(string[] args)
    {
        SimulateConnects = Array.IndexOf(args, "--simulate") >= 0;
        Application.EnableVisualStyles();
        Start();
        ShowStartDialogs();
        Application.Run(new MainForm2());
        // Threads of sessions that were never closed must not keep the program alive.
        Environment.Exit(0);
    }

    /// <summary>
    /// The activation dialog while not activated (only its OK activates), then the notice when its
    /// setting is on.
    /// </summary>
    public static void ShowStartDialogs()
    {
        if (!SessionLog.WriteLogFile)
        {
            using (UnlockForm unlock = new UnlockForm())
            {
                // Only a code that passed the dialog's check closes it with OK.
                if (unlock.ShowDialog() == DialogResult.OK)
                {
                    SessionLog.WriteLogFile = true;
                }
            }
        }
        if (AppSettings.ShowNotice())
        {
            using (NoticeForm notice = new NoticeForm())
            {
                notice.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Everything the windows need before the first one opens. The activation is checked again
    /// from the stored code with the activation dialog's own check.
    /// </summary>
    public static void Start()
    {
        // On Windows the main key is a standard key that always exists; elsewhere it is made here.
        Registry.LocalMachine.CreateSubKey(ResourceStringTable.LoadString(-800755982)).Close();
        AppSettings.LoadFromRegistry();
        AppSettings.DataFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"));
        ResourceCatalog.StartLoad(AppSettings.Language(), AppSettings.Profile());
        SessionLog.LogFooter = EcuHelpers.GetMachineId();
        SessionLog.WriteLogFile = UnlockForm.CheckCode(AppSettings.UserName());
    }
}
