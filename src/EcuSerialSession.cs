using System;
using System.IO.Ports;

/// <summary>
/// The adapter helper for interface 4. Each call opens the port, exchanges one AT command up to
/// the adapter's prompt, and closes the port again before it returns. When no adapter answers it
/// reports failure and never throws.
/// </summary>
public static class EcuSerialSession
{
    private const string ResetCommand = "ATZ";
    private const string IdentifyCommand = "ATI";

    public static void RunInit(bool quick)
    {
        Exchange(AppSettings.DeviceName(), AppSettings.BaudRate(), ResetCommand);
    }

    public static void RunHandshake()
    {
        Exchange(AppSettings.DeviceName(), AppSettings.BaudRate(), ResetCommand);
    }

    public static bool TestConnection()
    {
        return ProbePort(AppSettings.DeviceName(), AppSettings.BaudRate());
    }

    /// <summary>
    /// Logs the adapter's identification on interface 4; on the others it does nothing.
    /// </summary>
    public static void ReadEcuIdentifier()
    {
        if (AppSettings.InterfaceNumber() == 4)
        {
            SessionLog.Log(IdentifyCommand + Exchange(AppSettings.DeviceName(), AppSettings.BaudRate(), IdentifyCommand), 1);
        }
    }

    public static bool ProbePort(string portName, int baud)
    {
        return Exchange(portName, baud, IdentifyCommand).Length > 0;
    }

    public static void OpenPort(bool quick, string portName, int baud)
    {
        Exchange(portName, baud, ResetCommand);
    }

    /// <summary>
    /// The reply without its prompt, or an empty string when the port fails or nothing answers
    /// within a second.
    /// </summary>
    private static string Exchange(string portName, int baud, string command)
    {
        string reply = string.Empty;
        try
        {
            using (SerialPort port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One))
            {
                port.NewLine = "\r";
                port.ReadTimeout = 1000;
                port.WriteTimeout = 1000;
                port.Open();
                port.WriteLine(command);
                while (!reply.EndsWith(">") && reply.Length < 200)
                {
                    reply += (char)port.ReadByte();
                }
            }
        }
        catch (Exception ex)
        {
            SessionLog.Log(portName + ex.Message, 1);
        }
        return reply.TrimEnd('>').Trim();
    }
}
