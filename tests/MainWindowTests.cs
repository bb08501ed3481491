/*
 * Drives the main window through its user paths with simulated connects. Modal dialogs and message
 * boxes block the test thread, so DialogUser answers them from a Windows Forms timer that keeps
 * ticking inside their message loops. Each test gets a fresh window with interface 1 and unit id 1
 * stored. It waits with WaitFor or Settle so the window's timers and events can run, and reads
 * private controls and fields through FormTests.Field. Dispose closes the window before stopping
 * the dialog timer, then turns simulation off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenviNor;
using Xunit;

/// <summary>
/// Plays the user for the modal dialogs: it answers every waiting dialog with Y, takes the first
/// choice of a selection, and closes message boxes, keeping what they said.
/// </summary>
internal sealed class DialogUser : IDisposable
{
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, including inside a modal loop, which is how it
    /// reaches dialogs that block the test.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    public readonly List<string> Messages = new List<string>();
    /// <summary>
    /// This counts ticks that find a warning dialog, so a dialog that stays open across two ticks
    /// is counted twice.
    /// </summary>
    public int WarningsSeen;
    /// <summary>
    /// Runs on every tick for each other open form, including the main window itself.
    /// </summary>
    public Action<Form> Extra;

    public DialogUser()
    {
        timer.Interval = 150;
        timer.Tick += (s, e) =>
        {
            // The forms are copied to a list first, because closing a form while the loop runs
            // changes Application.OpenForms.
            foreach (Form form in new List<Form>(Application.OpenForms.Cast()))
            {
                if (form is WarningDialog)
                {
                    WarningsSeen++;
                    FormTests.PressKey(form, Keys.Y);
                }
                else if (form is SelectionDialog)
                {
                    FormTests.Field<Button>(form, "okButton").PerformClick();
                }
                else if (form.GetType().Name.Contains("MessageBox"))
                {
                    // Joins the form's text and all its child texts with spaces, for example the
                    // caption followed by the message.
                    Messages.Add(string.Join(" ", new List<string>(Texts(form)).ToArray()));
                    form.Close();
                }
                else if (Extra != null)
                {
                    Extra(form);
                }
            }
        };
        timer.Start();
    }

    private static IEnumerable<string> Texts(Control control)
    {
        // Depth-first: the control's own text comes first, then each child's subtree in order.
        yield return control.Text;
        foreach (Control child in control.Controls)
        {
            foreach (string text in Texts(child))
            {
                yield return text;
            }
        }
    }

    public void Dispose()
    {
        timer.Dispose();
    }
}

internal static class FormCollectionExtensions
{
    /// <summary>
    /// FormCollection enumerates only as object, so this yields its items typed as Form.
    /// </summary>
    public static IEnumerable<Form> Cast(this FormCollection forms)
    {
        foreach (Form form in forms)
        {
            yield return form;
        }
    }
}

public class MainWindowTests : IDisposable
{
    private readonly MainForm2 window;
    private readonly DialogUser user;

    public MainWindowTests()
    {
        Program.Start();
        Program.SimulateConnects = true;
        AppSettings.InterfaceNumber(1);
        AppSettings.LastUnitId(1);
        user = new DialogUser();
        window = new MainForm2();
        window.Show();
        // Lets the Load handler and the first timer ticks finish before the test acts.
        Settle(300);
    }

    public void Dispose()
    {
        // Closing raises FormClosing, which ends any open session before the window is disposed.
        window.Close();
        window.Dispose();
        user.Dispose();
        Program.SimulateConnects = false;
        SessionLog.SimulationMode = false;
    }

    private T Field<T>(string name)
    {
        return FormTests.Field<T>(window, name);
    }

    private static void Settle(int ms)
    {
        // The condition never holds, so this always waits the full time with messages pumped.
        WaitFor(() => false, ms);
    }

    /// <summary>
    /// Polls every 20 ms and pumps messages between checks. It checks once more after the deadline,
    /// so a change made during the last pump still counts.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, int ms)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            if (condition())
            {
                return true;
            }
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return condition();
    }

    private static List<string> Cells(DataGridView grid, string column)
    {
        List<string> cells = new List<string>();
        foreach (DataGridViewRow row in grid.Rows)
        {
            // A null cell value would throw here, so this suits only grids whose cells are all
            // filled.
            cells.Add(row.Cells[column].Value.ToString());
        }
        return cells;
    }

    private TabControl Tabs
    {
        get { return Field<TabControl>("mainTabs"); }
    }

    private void Select(string tab)
    {
        Tabs.SelectedTab = Field<TabPage>(tab);
        Settle(100);
    }

    private void Click(string button)
    {
        // A mouse click moves the focus to the button first.
        Field<Button>(button).Focus();
        Field<Button>(button).PerformClick();
    }

    /// <summary>
    /// The asserts follow without any wait, so the connect must complete inside the click, with
    /// DialogUser answering any dialog it opens.
    /// </summary>
    private void Connect()
    {
        Click("connectButton");
        Assert.NotNull(Field<SerialDevice4>("session"));
        Assert.True(Field<SerialDevice4>("session").IsConnected());
    }

    private static void Invoke(Control control, string method, EventArgs e)
    {
        // Calls a protected DataGridView handler, such as OnCellClick, chosen by the exact type of
        // the event args, as if the user had acted.
        typeof(DataGridView).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
    }

    [Fact]
    public void WindowOpensWithTheDataAndAVehicleNarrowsTheUnits()
    {
        DataGridView vehicles = Field<DataGridView>("vehicleGrid");
        DataGridView units = Field<DataGridView>("unitGrid");
        // The first vehicle starts out selected and lists three units, with the first unit
        // selected.
        Assert.Equal(new[] { "Test vehicle A", "Test vehicle B" }, Cells(vehicles, "vehicleNameColumn"));
        Assert.Equal(new[] { "Engine (K-line)", "Gearbox (K-line)", "Brakes (KWP)" }, Cells(units, "moduleNameColumn"));
        Assert.Equal("Engine (K-line)", units.SelectedRows[0].Cells["moduleNameColumn"].Value);

        // Choosing the second vehicle row replaces the models and narrows the units to two.
        vehicles.CurrentCell = vehicles.Rows[1].Cells[0];
        Settle(100);
        Assert.Equal(new[] { "Model B1", "Model B2" }, Cells(Field<DataGridView>("modelGrid"), "modelNameColumn"));
        Assert.Equal(new[] { "Climate (UDS)", "Configuration sync" }, Cells(units, "moduleNameColumn"));
    }

    [Fact]
    public void ConnectInSimulationShowsTheIdentificationAndTheSessionTabs()
    {
        Connect();
        // After connecting, the selection tab is removed and the session tabs are present.
        Assert.False(Tabs.TabPages.Contains(Field<TabPage>("selectionTab")));
        foreach (string tab in new[] { "identificationTab", "parametersTab", "resultsTab", "routinesTab", "adjustmentsTab", "logTab" })
        {
            Assert.True(Tabs.TabPages.Contains(Field<TabPage>(tab)), tab);
        }
        List<TableDataRowP> info = (List<TableDataRowP>)Field<DataGridView>("infoGrid").DataSource;
        Assert.Equal("Part number", info[0].Name);
        Assert.NotEqual(string.Empty, info[0].getDataItem().GetResult());
        // The connect showed at least one warning dialog, which DialogUser answered.
        Assert.True(user.WarningsSeen > 0);
    }

    [Fact]
    public void AnInterfaceSetAgainstThePortShowsTheWarningInstead()
    {
        AppSettings.InterfaceNumber(2);
        Click("connectButton");
        // Interface 2 leaves no session; a warning is shown, the selection tab stays selected and
        // Connect stays enabled.
        Assert.Null(Field<SerialDevice4>("session"));
        Assert.True(user.WarningsSeen > 0);
        Assert.Same(Field<TabPage>("selectionTab"), Tabs.SelectedTab);
        Assert.True(Field<Button>("connectButton").Enabled);
    }

    [Fact]
    public void ParametersAreCappedAtFourUnactivatedAndTheirValuesRefresh()
    {
        Connect();
        Select("parametersTab");
        DataGridView grid = Field<DataGridView>("paramGrid");
        List<DeviceCommand> commands = Field<List<DeviceCommand>>("paramCommands");
        // Clicks the first cell of rows 0 to 4. Four parameters become enabled, but the fifth is
        // refused with exactly one message box and stays disabled.
        for (int row = 0; row < 5; row++)
        {
            Invoke(grid, "OnCellClick", new DataGridViewCellEventArgs(0, row));
        }
        Assert.Equal(4, commands.FindAll(command => command.Enabled).Count);
        Assert.False(commands[4].Enabled);
        Assert.Single(user.Messages);
        // Only the enabled parameters get values, within 3 seconds; the refused fifth one stays
        // empty.
        Assert.True(WaitFor(() => commands[0].GetResult() != string.Empty && commands[3].GetResult() != string.Empty, 3000));
        Assert.Equal(string.Empty, commands[4].GetResult());
    }

    [Fact]
    public void TheResultsTabRecordsSamples()
    {
        Connect();
        // One parameter is enabled before Results opens. Opening the tab must switch adaptive
        // polling on and start one new sample set with a single column, which then gathers more
        // than two records.
        Field<List<DeviceCommand>>("paramCommands")[0].Enabled = true;
        int sets = SessionLog.Samples.Count;
        Select("resultsTab");
        Assert.True(SessionLog.AdaptivePolling);
        Assert.Equal(sets + 1, SessionLog.Samples.Count);
        Assert.True(WaitFor(() => SessionLog.CurrentSample().Records.Count > 2, 3000));
        Assert.Single(SessionLog.CurrentSample().ColumnNames);
        // Leaving the Results tab switches adaptive polling off again.
        Select("logTab");
        Assert.False(SessionLog.AdaptivePolling);
    }

    [Theory]
    [InlineData("routinesTab", "routineGrid")]
    [InlineData("adjustmentsTab", "adjustGrid")]
    public void ACommandEndsInItsResult(string tab, string grid)
    {
        Connect();
        Select(tab);
        int before = SessionLog.GetLogText().Length;
        // Double-clicks row 0. When the call returns, the progress dialog must be gone, and the
        // log text added since the start must contain the catalog text for the string-table key.
        Invoke(Field<DataGridView>(grid), "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 0));
        Assert.Null(Field<WarningDialog>("progressDialog"));
        Assert.Contains(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800757885)), SessionLog.GetLogText().Substring(before));
    }

    [Fact]
    public void DisconnectBringsBackTheSelectionAndTheLogTabShowsTheSessionLog()
    {
        Connect();
        Click("disconnectButton");
        Assert.Null(Field<SerialDevice4>("session"));
        Assert.Same(Field<TabPage>("selectionTab"), Tabs.SelectedTab);
        Assert.True(Field<Button>("connectButton").Enabled);
        // The log tab shows exactly the session log, and that log names the selected vehicle.
        Select("logTab");
        Assert.Equal(SessionLog.GetLogText(), Field<TextBox>("logTextBox").Text);
        Assert.Contains("Test vehicle A", Field<TextBox>("logTextBox").Text);
    }

    [Fact]
    public void ClosingTheWindowKeepsTheNoticesChoiceForTheNextStart()
    {
        bool showNotice = AppSettings.ShowNotice();
        // Saves the current choice first so the finally block can put it back after the test
        // inverts it.
        AppSettings.SaveToRegistry();
        try
        {
            using (NoticeForm notice = new NoticeForm())
            {
                notice.Show();
                FormTests.Field<CheckBox>(notice, "showNoticeCheckBox").Checked = !showNotice;
                FormTests.Field<Button>(notice, "okButton").PerformClick();
            }
            // After OK on the notice and closing the window, a fresh Program.Start must read back
            // the inverted choice.
            window.Close();
            Program.Start();
            Assert.Equal(!showNotice, AppSettings.ShowNotice());
        }
        finally
        {
            AppSettings.ShowNotice(showNotice);
            AppSettings.SaveToRegistry();
        }
    }

    [Fact]
    public void AStartShowsTheActivationDialogAndRefusesAWrongCode()
    {
        bool shown = false;
        // The first unlock form seen before any message gets a wrong code, and OK is clicked
        // through BeginInvoke so the click runs after this tick returns instead of nested inside
        // it. Once a message has been recorded, a later unlock form is closed, and so is the
        // notice form.
        user.Extra = form =>
        {
            if (form is UnlockForm && user.Messages.Count == 0 && !shown)
            {
                shown = true;
                FormTests.Field<TextBox>(form, "passwordBox").Text = "WRONG-CODE";
                form.BeginInvoke(new Action(() => FormTests.Field<Button>(form, "okButton").PerformClick()));
            }
            else if (form is UnlockForm && user.Messages.Count > 0)
            {
                form.Close();
            }
            else if (form is NoticeForm)
            {
                form.Close();
            }
        };
        Program.ShowStartDialogs();
        // The wrong code produces exactly one message, and writing the log file stays off.
        Assert.True(shown);
        Assert.Single(user.Messages);
        Assert.False(SessionLog.WriteLogFile);
    }
}
