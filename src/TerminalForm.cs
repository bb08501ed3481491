/*
 * A dialog runs a fixed series of text commands over a serial port on a background thread and
 * shows a transcript of them. The constructor stores the port settings, and for interface 4 it
 * probes the port first. It then starts RunTest, which opens the port and calls ExchangeCommand
 * for each command in turn. ExchangeCommand writes the command, reads the reply up to a '>' prompt
 * and appends both to a shared log string. The UI timer copies that log into the text box whenever
 * the worker has cleared logShown.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Forms;

public sealed class TerminalForm : Form
{
    private IContainer components = null;

    private TextBox txtData;

    private Button btnOkay;

    private System.Windows.Forms.Timer refreshTimer;

    private SerialPort serialPort;

    /// <summary>
    /// The worker thread clears this flag after each append to the log. The timer sets it just
    /// before showing the log, so each change is displayed on a later tick.
    /// </summary>
    private bool logShown = false;

    private string log = string.Empty;

    private string portName = null;

    private int baudRate = 9600;

    private int interfaceNumber = 2;

    public TerminalForm(string port, int baud, int interfaceNumber)
    {
        InitializeComponent();
        portName = port;
        baudRate = baud;
        this.interfaceNumber = interfaceNumber;
        if (interfaceNumber == 4)
        {
            bool portFound = EcuSerialSession.ProbePort(port, baud);
            // A failed probe only shows a modal warning; the worker still starts below.
            if (!portFound)
            {
                WarningDialog warning = new WarningDialog(ResourceCatalog.GetValue("quarano_com_v2.ldokMeuvvfLT9NeCEuC"), ResourceCatalog.GetValue("quarano_com_v2.QpEna3ENcOQV2fPXM5D"), ResourceCatalog.GetValue("quarano_com_v2.TZvukx9JsMIK0wNT2lQ"), true, 0);
                warning.ShowDialog();
            }
        }
        // The commands run off the UI thread so blocking reads don't freeze the dialog. The text
        // box is touched only by the timer.
        System.Threading.Thread worker = new System.Threading.Thread(new System.Threading.ThreadStart(RunTest));
        worker.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        txtData = new TextBox();
        btnOkay = new Button();
        refreshTimer = new System.Windows.Forms.Timer(components);
        SuspendLayout();
        txtData.BorderStyle = BorderStyle.FixedSingle;
        txtData.Location = new System.Drawing.Point(12, 12);
        txtData.Multiline = true;
        txtData.Name = "txtData";
        txtData.ScrollBars = ScrollBars.Vertical;
        txtData.Size = new System.Drawing.Size(440, 377);
        txtData.TabIndex = 0;
        btnOkay.DialogResult = System.Windows.Forms.DialogResult.OK;
        btnOkay.Location = new System.Drawing.Point(186, 404);
        btnOkay.Name = "btnOkay";
        btnOkay.Size = new System.Drawing.Size(92, 27);
        btnOkay.TabIndex = 2;
        btnOkay.Tag = "NoTrans";
        btnOkay.Text = "Okay";
        btnOkay.UseVisualStyleBackColor = true;
        refreshTimer.Enabled = true;
        refreshTimer.Interval = 500;
        refreshTimer.Tick += new System.EventHandler(RefreshTimer_Tick);
        AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        ClientSize = new System.Drawing.Size(465, 444);
        ControlBox = false;
        Controls.Add(btnOkay);
        Controls.Add(txtData);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Name = "frmTestPorts";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Ports progress";
        ResumeLayout(false);
        PerformLayout();
    }

    private void RunTest()
    {
        if (interfaceNumber == 4)
        {
            EcuSerialSession.OpenPort(false, portName, baudRate);
        }

        try
        {
            serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            serialPort.WriteBufferSize = 2;
            serialPort.ReceivedBytesThreshold = 1000;
            serialPort.Handshake = Handshake.None;
            // Interface 4 ends each command with a bare carriage return and every other one with CR
            // LF. WriteLine and SendCommand both use this value.
            if (interfaceNumber != 4)
            {
                serialPort.NewLine = "\r\n";
            }
            else
            {
                serialPort.NewLine = "\r";
            }

            serialPort.Open();
            // The first command gets 2000 ms per byte and the rest 1000 ms. A read timeout throws
            // and skips every remaining command.
            serialPort.ReadTimeout = 2000;
            ExchangeCommand("ATWM6811F110");
            serialPort.ReadTimeout = 1000;
            ExchangeCommand("ATPPS");
            ExchangeCommand("ATIGN");
            ExchangeCommand("ATZ");
            ExchangeCommand("ATD");
            ExchangeCommand("ATL0");
            ExchangeCommand("ATE0");
            ExchangeCommand("ATM0");
            ExchangeCommand("ATH1");
            ExchangeCommand("ATAT0");
            ExchangeCommand("ATRV");
            ExchangeCommand("ATSP3");
            ExchangeCommand(ResourceStringTable.LoadString(-800773850));
            ExchangeCommand("ATWM6811F110");
        }
        catch (Exception ex)
        {
            // Any failure ends the sequence here. The message joins the transcript and the cleared
            // flag makes the timer show it.
            log += ex.Message + Environment.NewLine;
            logShown = false;
        }
        finally
        {
            try
            {
                // Errors while closing are swallowed so they cannot replace the logged message.
                serialPort.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    private void SendCommand(string command)
    {
        // Interface 3 writes the command one character per Write call and then sends the line ending
        // separately.
        if (interfaceNumber == 3)
        {
            for (int i = 0; i < command.Length; i++)
            {
                serialPort.Write(command.Substring(i, 1));
            }

            serialPort.Write(serialPort.NewLine);
        }
        else
        {
            serialPort.WriteLine(command);
        }
    }

    private void ExchangeCommand(string command)
    {
        SendCommand(command);
        log = log + ">>" + command + Environment.NewLine;
        string response = ReadResponse();
        // For example, sending ATZ adds ">>ATZ", then "<<" with the reply, then a blank line.
        log = string.Concat(log, "<<", response, Environment.NewLine, Environment.NewLine);
        logShown = false;
    }

    private string ReadResponse()
    {
        string response = string.Empty;
        // Reading stops at the first reply ending in '>', which is kept in the string, or once 200
        // characters have been read.
        while (!response.EndsWith(">") && (response.Length < 200))
        {
            response = response + (char)serialPort.ReadByte();
        }

        return response;
    }

    private void RefreshTimer_Tick(object sender, System.EventArgs e)
    {
        if (!logShown)
        {
            logShown = true;
            txtData.Text = log;
            // The caret moves to the end so ScrollToCaret brings the newest lines into view.
            txtData.SelectionStart = txtData.Text.Length;
            txtData.ScrollToCaret();
        }
    }
}
