/*
 * Exercises the device sessions end to end. Each test builds a session through
 * SerialDevice4.Create or a constructor, attaches a Listener to record its callbacks, starts the
 * session by attaching a dialog (or null), and then waits on the listener's events with timeouts.
 * The constructor starts the program and turns simulation on. Dispose turns simulation off and
 * resets the interface number and device name. This matters because several tests change these
 * shared static settings, and the next test expects the defaults back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class DeviceTests : IDisposable
{
    public DeviceTests()
    {
        // xUnit creates a new instance for every test, so this setup runs before each one.
        Program.Start();
        SessionLog.SimulationMode = true;
    }

    public void Dispose()
    {
        // Simulated poll loops end once simulation is off.
        SessionLog.SimulationMode = false;
        // Restores interface 1 and the string-table device name, undoing the tests that set a
        // different interface or a missing port.
        AppSettings.InterfaceNumber(1);
        AppSettings.DeviceName(ResourceStringTable.LoadString(-800756370));
    }

    /// <summary>
    /// Builds a command from hex text, for example "021A90", which EcuHelpers.ParseHexGroups splits
    /// into groups. It takes the given skip and options, a fixed 4, and the hex text prefixed with
    /// "c". The other arguments are fixed empty values.
    /// </summary>
    internal static DeviceCommand Command(string frames, int skip, string options)
    {
        return new DeviceCommand(EcuHelpers.ParseHexGroups(frames), skip, 4, "c" + frames, options, "u", string.Empty, new string[0], string.Empty);
    }

    /// <summary>
    /// The main window's four handlers, recorded.
    /// </summary>
    internal sealed class Listener
    {
        public readonly ManualResetEvent Connected = new ManualResetEvent(false);
        public readonly ManualResetEvent Closed = new ManualResetEvent(false);
        public readonly ManualResetEvent Finished = new ManualResetEvent(false);
        /// <summary>
        /// This is written before Closed is set, so it is only meaningful after Closed.WaitOne has
        /// returned true.
        /// </summary>
        public bool ClosedConfirmed;
        public ResultEventArgs Started;
        public ResultEventArgs Result;

        /// <summary>
        /// Attach the listener before starting the session; a callback that fires before the
        /// handlers are attached is never recorded.
        /// </summary>
        public Listener(SerialDevice4 device)
        {
            // The progress handler records whether the close was confirmed, then sets Closed.
            device.Attach(new ProgressHandler((s, e) => { ClosedConfirmed = e.IsConfirmed(); Closed.Set(); }));
            device.Attach(new ScanStatusHandler((s, e) => Connected.Set()));
            device.Attach(new RowChangedHandler((s, e) => Started = e));
            device.AttachStatusHandler(new RowChangedHandler((s, e) => { Result = e; Finished.Set(); }));
        }
    }

    /// <summary>
    /// Each case pairs a string-table interface name with an interface number and the session type
    /// Create must return for that pair. The same name yields different types for different
    /// numbers.
    /// </summary>
    [Theory]
    [InlineData(-800760199, 1, typeof(SerialDevice2))]
    [InlineData(-800760199, 4, typeof(PlcClient))]
    [InlineData(-800760172, 1, typeof(SerialDeviceReader))]
    [InlineData(-800760107, 1, typeof(SerialDeviceClient))]
    [InlineData(-800760107, 2, typeof(SerialPortSession))]
    [InlineData(-800760107, 4, typeof(SerialDevice3))]
    [InlineData(-800759904, 4, typeof(SerialLink))]
    [InlineData(-800759904, 3, typeof(SerialSession))]
    [InlineData(-800756721, 1, typeof(SerialReader))]
    public void SimulatedSessionRunsEveryJob(int interfaceId, int interfaceNumber, Type expected)
    {
        AppSettings.InterfaceNumber(interfaceNumber);
        List<DeviceCommand> info = new List<DeviceCommand> { Command("021A90", 0, string.Empty), Command("021A91", 1, ResourceStringTable.LoadString(-800794219)) };
        List<DeviceCommand> param = new List<DeviceCommand> { Command("022101", 0, string.Empty) };
        param[0].Enabled = true;
        // Create reads the interface number set just above, so the setting has to be in place
        // before this call.
        SerialDevice4 device = SerialDevice4.Create(ResourceStringTable.LoadString(interfaceId), string.Empty, 0x10, info, param);
        Assert.IsType(expected, device);
        Listener listener = new Listener(device);
        // Keeps the log length so far, so the failure check further down looks only at text this
        // session added.
        string report = SessionLog.GetLogText();
        // Attaching the dialog starts the connect. Connected must be signalled within 10 seconds,
        // while the dialog is still alive inside this using block.
        using (WarningDialog dialog = new WarningDialog("t", string.Empty, "d", false, 0))
        {
            device.Attach(dialog);
            Assert.True(listener.Connected.WaitOne(10000));
        }
        Assert.True(device.IsConnected());
        // Every identification command, including the one with the string-table option, must have
        // a non-empty result once connected.
        Assert.All(info, command => Assert.NotEqual(string.Empty, command.GetResult()));

        // The simulation reports at least one fault record, and after ClearFaults the list must be
        // empty.
        Assert.NotEmpty(device.ReadRecords());
        device.ClearFaults();
        Assert.Empty(device.ReadRecords());

        DeviceCommand adjust = Command("023101", 0, string.Empty);
        // The start message is checked without waiting, so StartCommand has to raise the
        // row-changed handler before it returns. The finish arrives later on the status handler.
        device.StartCommand(adjust);
        Assert.Equal(adjust.Title, listener.Started.GetMessage());
        Assert.True(listener.Finished.WaitOne(10000));

        // The simulated connect succeeded: no reason and no failure in the report.
        Assert.Equal(string.Empty, device.GetFailureReason());
        Assert.DoesNotContain(ResourceStringTable.LoadString(-800737999), SessionLog.GetLogText().Substring(report.Length));

        // This must end in a confirmed close within 5 seconds, with the session no longer
        // connected.
        device.Disconnect(false, true);
        Assert.True(listener.Closed.WaitOne(5000));
        Assert.True(listener.ClosedConfirmed);
        Assert.False(device.IsConnected());
    }

    [Fact]
    public void CreateKnowsNoOtherInterface()
    {
        // A name that matches no known interface yields null instead of a session.
        Assert.Null(SerialDevice4.Create("other", string.Empty, 1, new List<DeviceCommand>(), new List<DeviceCommand>()));
    }

    [Fact]
    public void SyncJobFailsItsChecksumInSimulation()
    {
        List<DeviceCommand> info = new List<DeviceCommand> { Command("021A90", 0, string.Empty) };
        FtpSyncJob job = new FtpSyncJob(0x10, string.Empty, info, new List<DeviceCommand>());
        Listener listener = new Listener(job);
        // A null dialog starts the job without one. In simulation the job closes within 15
        // seconds, and its reason must equal the catalog text for the string-table key.
        job.Attach((WarningDialog)null);
        Assert.True(listener.Closed.WaitOne(15000));
        Assert.Equal(ResourceCatalog.GetValue(ResourceStringTable.LoadString(-800768830)), job.GetFailureReason());
        Assert.False(job.IsConnected());
    }

    [Fact]
    public void DecoderFormats()
    {
        SerialDevice4 device = new SerialDevice2(1, new List<DeviceCommand>(), new List<DeviceCommand>());
        byte[] data = { 0x12, 0x34 };
        // The string-table format returns the bytes as hex.
        Assert.Equal(EcuHelpers.ToHexString(data), device.DecodeValue(data, ResourceStringTable.LoadString(-800794219), new string[0]));
        // With no format, the bytes 0x12 0x34 read as one big-endian number: 0x1234 is 4660.
        Assert.Equal("4660", device.DecodeValue(data, string.Empty, new string[0]));
        // The format "2" places two decimals: 4660 becomes 46.60.
        Assert.Equal("46.60", device.DecodeValue(data, "2", new string[0]));
        // Each list entry is four hex digits followed by the text it returns. With these bytes,
        // the first list yields the second entry's text and the second list yields its last
        // entry's.
        Assert.Equal("on", device.DecodeValue(data, string.Empty, new[] { "0301off", "1010on", "0000other" }));
        Assert.Equal("other", device.DecodeValue(data, string.Empty, new[] { "0301off", "0101odd", "FFFFother" }));
        // Five printable bytes decode as ASCII text.
        Assert.Equal("ABCDE", device.DecodeValue(new byte[] { 0x41, 0x42, 0x43, 0x44, 0x45 }, string.Empty, new string[0]));
        byte[] binary = { 0x41, 0x42, 0x43, 0x44, 0x85 };
        // One byte outside the printable range, 0x85, makes the whole value fall back to hex.
        Assert.Equal(EcuHelpers.ToHexString(binary), device.DecodeValue(binary, string.Empty, new string[0]));
        Assert.Equal(string.Empty, device.DecodeValue(new byte[0], string.Empty, new string[0]));
    }

    [Fact]
    public void ConnectToAMissingPortEndsClosedWithAReason()
    {
        // Simulation is off and the port cannot exist, so the real connect path runs and must
        // fail. Dispose restores both settings.
        SessionLog.SimulationMode = false;
        AppSettings.DeviceName("/dev/no-such-port");
        SerialDevice4 device = SerialDevice4.Create(ResourceStringTable.LoadString(-800760199), string.Empty, 0x10, new List<DeviceCommand>(), new List<DeviceCommand>());
        Listener listener = new Listener(device);
        // The connect must close within 10 seconds, unconfirmed, without ever signalling
        // Connected, and with a non-empty failure reason.
        device.Attach((WarningDialog)null);
        Assert.True(listener.Closed.WaitOne(10000));
        Assert.False(listener.ClosedConfirmed);
        Assert.False(listener.Connected.WaitOne(0));
        Assert.NotEqual(string.Empty, device.GetFailureReason());
    }

    [Fact]
    public void ScanWindowRunsThroughItsListOnAMissingPort()
    {
        SessionLog.SimulationMode = false;
        AppSettings.DeviceName("/dev/no-such-port");
        using (MainForm scan = new MainForm())
        {
            // The scan window starts working through its list once it is shown.
            scan.Show();
            TextBox log = FormTests.Field<TextBox>(scan, "logTextBox");
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!log.Text.Contains(ResourceStringTable.LoadString(-800776333)) && DateTime.Now < end)
            {
                // The test runs on the UI thread, so it pumps messages. This lets the form's
                // timers and invoked updates run while it polls the log for up to 60 seconds.
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // The end message must be the last log line and the progress bar must be full. This
            // shows every entry was tried even though each one failed on the missing port.
            Assert.EndsWith(ResourceStringTable.LoadString(-800776333) + Environment.NewLine, log.Text);
            Assert.Equal(FormTests.Field<ProgressBar>(scan, "progressBar").Maximum, FormTests.Field<ProgressBar>(scan, "progressBar").Value);
        }
    }
}
