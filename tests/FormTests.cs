/*
 * Tests the settings form and the warning dialog, and provides two reflection helpers that the
 * other test classes use. Field reads a private instance field by name. PressKey raises a
 * control's protected OnKeyUp as if a key had been released. The settings test writes to the
 * stored settings, so its finally block restores the values it changed and saves them back.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class FormTests
{
    internal static T Field<T>(object owner, string name)
    {
        // GetField sees only fields declared on the runtime type itself, not private fields of its
        // base types. An unknown name makes GetValue throw on the null result.
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    internal static void PressKey(Control control, Keys key)
    {
        // Only OnKeyUp is raised, never a KeyDown, so a handler that listens for KeyDown would not
        // see the key.
        typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(key) });
    }

    [Fact]
    public void SettingsFormShowsTheStoredSettingsAndOkSavesThem()
    {
        Program.Start();
        int interfaceNumber = AppSettings.InterfaceNumber();
        int rate = AppSettings.BaudRate();
        int lineWidth = AppSettings.LineWidth();
        // A stored interface 3 must show as index 2. Choosing index 1 must then save interface 2,
        // as checked after the reload.
        AppSettings.InterfaceNumber(3);
        try
        {
            using (SettingsForm form = new SettingsForm())
            {
                form.Show();
                ComboBox interfaces = Field<ComboBox>(form, "interfaceComboBox");
                Assert.Equal(2, interfaces.SelectedIndex);
                interfaces.SelectedIndex = 1;
                // The stored baud rate is not among the list's hidden texts, so none is selected.
                Assert.Null(Field<ComboBox>(form, "baudRateComboBox").SelectedItem);
                // A typed line width that is not a list entry is kept too.
                Field<ComboBox>(form, "lineWidthComboBox").Text = "3";
                Field<Button>(form, "okButton").PerformClick();
            }
            // Overwrites the in-memory values and reloads them, which proves that OK wrote them
            // out.
            AppSettings.InterfaceNumber(4);
            AppSettings.BaudRate(0);
            AppSettings.LoadFromRegistry();
            Assert.Equal(2, AppSettings.InterfaceNumber());
            // The baud rate stays unchanged even though the combo had no selected item.
            Assert.Equal(rate, AppSettings.BaudRate());
            Assert.Equal(3, AppSettings.LineWidth());
            // Opening the dialog again and pressing OK keeps it.
            using (SettingsForm form = new SettingsForm())
            {
                form.Show();
                Field<Button>(form, "okButton").PerformClick();
            }
            Assert.Equal(3, AppSettings.LineWidth());
        }
        finally
        {
            // Only the interface number and line width are restored; the baud rate was left as
            // stored.
            AppSettings.InterfaceNumber(interfaceNumber);
            AppSettings.LineWidth(lineWidth);
            AppSettings.SaveToRegistry();
        }
    }

    [Fact]
    public void WarningDialogClosesOnItsTimeout()
    {
        Program.Start();
        using (WarningDialog dialog = new WarningDialog("t", string.Empty, "d", false, 500))
        {
            DateTime start = DateTime.Now;
            dialog.ShowDialog();
            // With a 500 ms timeout, the dialog must close on its own between 300 ms and 5 seconds
            // after it is shown.
            Assert.InRange((DateTime.Now - start).TotalMilliseconds, 300, 5000);
        }
    }

    [Theory]
    [InlineData(Keys.Y, true)]
    [InlineData(Keys.N, false)]
    public void WarningDialogClosesOnAnAnswer(Keys key, bool yes)
    {
        Program.Start();
        using (WarningDialog dialog = new WarningDialog("t", string.Empty, "d", true, 0))
        {
            // ShowDialog blocks until the dialog closes, so the key is pressed from the Shown
            // event. Y must count as yes and also set SessionLog.YesPressed; N must count as no.
            dialog.Shown += (s, e) => PressKey(dialog, key);
            dialog.ShowDialog();
            Assert.Equal(yes, dialog.IsYesPressed());
            Assert.Equal(!yes, dialog.IsNoPressed());
            Assert.Equal(yes, SessionLog.YesPressed);
        }
    }
}
