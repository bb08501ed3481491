using System;
using System.Data;
using System.Windows.Forms;
using FenviNor;

public sealed partial class MainForm2 : Form
{
    /// <summary>
    /// Runs on the scanner's thread. Invoke marshals the call to the UI thread and blocks until
    /// ShowWarning returns.
    /// </summary>
    private void HandleScanError(object sender, ResultEventArgs e)
    {
        ShowWarningHandler handler = new ShowWarningHandler(ShowWarning);
        object[] args = new object[5];
        args[0] = e.arq();
        // Passing this subtitle makes the dialog treat the message as waiting, so the subtitle
        // gets the animated suffix.
        args[1] = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800783759));
        args[2] = string.Empty;
        args[3] = false;
        // A timeout of 0 turns off auto-close, so the error stays up until it is closed elsewhere.
        args[4] = 0;
        this.Invoke(handler, args);
    }

    private void HandleScanStatus(object sender, ResultEventArgs e)
    {
        // The three entries are logged in the scanner's thread before the UI update, and the empty
        // entry separates records.
        SessionLog.Log(e.arq(), 2);
        SessionLog.Log(e.lt(), 2);
        SessionLog.Log(string.Empty, 2);
        ShowWarningHandler handler = new ShowWarningHandler(ShowWarning);
        object[] args = new object[5];
        args[0] = e.arq();
        args[1] = e.lt();
        string detail;
        // The ls() result controls three arguments: the extra detail text, whether Y/N closes the
        // dialog, and the timeout.
        if (e.ls())
        {
            detail = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800782787));
        }
        else
        {
            detail = string.Empty;
        }
        args[2] = detail;
        args[3] = e.ls();
        // A status that waits for an answer never times out. Other statuses close after 2000 ms,
        // which is about five 400 ms blink ticks.
        args[4] = (e.ls() ? 0 : 2000);
        this.Invoke(handler, args);
    }

    /// <summary>
    /// This does nothing when no overlay is open, so a late scanner event after CloseWarningDialog
    /// is dropped.
    /// </summary>
    private void ShowWarning(string title, string subtitle, string detail, bool closeOnAnswer, int timeout)
    {
        if (progressDialog != null)
        {
            progressDialog.UpdateContent(title, subtitle, detail, closeOnAnswer, timeout);
        }
    }

    private void HandleClosing(object sender, EventArgs e)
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
    /// Arrives on the scanner's thread. Only the confirmed flag is passed across to the UI thread.
    /// </summary>
    private void HandleScanResult(object sender, ScanEventArgs2 e)
    {
        SetStateHandler handler = new SetStateHandler(ApplyScanResult);
        object[] args = new object[1];
        args[0] = e.IsConfirmed();
        this.Invoke(handler, args);
    }

    private void ApplyScanResult(bool confirmed)
    {
        readButton.Enabled = true;
        clearButton2.Enabled = true;
        dtcReadButton.Enabled = false;
        cancelButton.Enabled = true;
        statusLabel.Text = ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800769071));
        // The scan tab is inserted at the front only once, so repeated results do not add it
        // twice.
        if (!mainTabs.TabPages.Contains(scanTab))
        {
            mainTabs.TabPages.Insert(0, scanTab);
            mainTabs.SelectedTab = scanTab;
        }

        // In simulation mode, the diagnostic tabs and the timers change only when the result is
        // confirmed. Otherwise they are always applied.
        if ((SessionLog.SimulationMode == false) || (confirmed))
        {
            SetDiagnosticTabsVisible(true);
        }

        EnsureTabVisible(resultsTab);
        EnsureTabVisible(logTab);
        if ((SessionLog.SimulationMode == false) || (confirmed))
        {
            refreshTimer.Enabled = false;
            pollTimer.Enabled = false;
        }

        // The report is taken before logWriter is set to null below. Swapping these two steps
        // would fail.
        reportText = logWriter.nk();
        // The export button is shown only when the log has more than 20 entries.
        exportButton2.Visible = SessionLog.GetLogLength() > 20;
        SessionLog.FlushLogToFile();
        // Simulation mode ends after every result, so the next scan starts in normal mode.
        SessionLog.SimulationMode = false;
        logWriter = null;
        if (progressDialog != null)
        {
            progressDialog.Close();
        }
        progressDialog = null;
    }
    
    private void OpenAboutDialog(object sender, EventArgs e)
    {
        new MainForm().ShowDialog();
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
        string firstCategory = first.getDataItem().ane;
        string secondCategory = second.getDataItem().ane;
        if (first.getDataItem().ane == string.Empty)
        {
            firstCategory = ResourceStringTable.LoadString(-800769044);
        }
        if (second.getDataItem().ane == string.Empty)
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
    }

    private delegate void ShowWarningHandler(string title, string subtitle, string detail, bool closeOnAnswer, int timeout);

    private delegate void RefreshHandler();

    private delegate void SetStateHandler(bool confirmed);

    private delegate void CloseHandler();

    private delegate void NotifyHandler();
}
