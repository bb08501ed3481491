using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// The session's shared state and log. Log only appends to memory under a lock, so the device
/// loops can call it between timed byte writes from any thread. Level 2 entries form the session
/// report (GetLogText); levels 0 and 1 form the trace, which ResetErrorBuffer clears and
/// FlushLogToFile writes out with the report.
/// </summary>
public static class SessionLog
{
    private static readonly object logLock = new object();
    private static readonly List<string> report = new List<string>();
    private static readonly StringBuilder trace = new StringBuilder();

    /// <summary>
    /// Runs from program start and is never reset.
    /// </summary>
    public static readonly Stopwatch Stopwatch = Stopwatch.StartNew();

    public static int MaxPollDuration;
    public static int LastPollTime;
    public static int PollPeriod;
    public static bool AdaptivePolling;
    public static bool SendPollCommands;

    public static List<MeasurementSet> Samples = new List<MeasurementSet>();
    public static int SampleIndex;

    public static bool StopRequested;
    /// <summary>
    /// Activated. Starts false and is set true only by the program's own activation check.
    /// </summary>
    public static bool WriteLogFile;
    public static bool LogBufferingEnabled;
    public static bool LogEnabled;
    /// <summary>
    /// Whether the last answer in a warning dialog was Y.
    /// </summary>
    public static bool YesPressed;
    public static bool LogToConsole;
    public static bool SimulationMode;

    /// <summary>
    /// The session's vehicle and model, and its unit, as the main window's header shows them.
    /// </summary>
    public static string VehicleName = string.Empty;
    public static string ModuleName = string.Empty;
    /// <summary>
    /// The machine id as plain hex, set at start.
    /// </summary>
    public static string LogFooter = string.Empty;

    public static void Log(string message, int level)
    {
        lock (logLock)
        {
            if (level >= 2)
            {
                report.Add(message);
            }
            else
            {
                trace.Append(ElapsedMilliseconds()).Append(' ').Append(level).Append(' ').AppendLine(message);
            }
        }
    }

    public static string GetLogText()
    {
        lock (logLock)
        {
            return string.Join(Environment.NewLine, report.ToArray());
        }
    }

    /// <summary>
    /// The number of report entries.
    /// </summary>
    public static int GetLogLength()
    {
        lock (logLock)
        {
            return report.Count;
        }
    }

    public static void ResetErrorBuffer()
    {
        lock (logLock)
        {
            trace.Length = 0;
        }
    }

    /// <summary>
    /// Appends the report and the trace to the session log file in the data folder. A failed
    /// write is only written to the console.
    /// </summary>
    public static void FlushLogToFile()
    {
        string text;
        lock (logLock)
        {
            text = GetLogText() + Environment.NewLine + trace + Environment.NewLine;
        }
        try
        {
            File.AppendAllText(Path.Combine(AppSettings.DataFolder() ?? Path.GetTempPath(), "session.log"), text);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    public static int ElapsedMilliseconds()
    {
        return (int)Stopwatch.ElapsedMilliseconds;
    }

    /// <summary>
    /// The selected measurement set, or null while there is none.
    /// </summary>
    public static MeasurementSet CurrentSample()
    {
        List<MeasurementSet> samples = Samples;
        int index = SampleIndex;
        if (index < 0 || index >= samples.Count)
        {
            return null;
        }
        return samples[index];
    }
}
