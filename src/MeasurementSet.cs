/*
 * Collects timed samples for a fixed list of commands and tracks, for each column, the smallest
 * and largest numeric value seen along with the result text that produced it. The constructor
 * fills parallel lists indexed by command position. AddSample appends a MeasurementRecord built
 * from the commands' current results and updates the extremes, and SetRecordNote annotates the
 * newest record. The per-column lists must keep the same length and order as Commands.
 */
using System.Collections.Generic;

public sealed class MeasurementSet
{
    #region Constructors
    public MeasurementSet(string title, List<DeviceCommand> commands)
    {
        Title = title;
        int i = 0;
        while (i < commands.Count)
        {
            DeviceCommand command = commands[i];
            Commands.Add(command);
            ColumnNames.Add(command.Title);
            ColumnProtocols.Add(command.Protocol);
            // Every column starts with all four flags set.
            bool[] flags = new bool[4];
            flags[0] = true;
            flags[1] = true;
            flags[2] = true;
            flags[3] = true;
            ColumnFlags.Add(flags);
            Minimums.Add(new decimal(0));
            Maximums.Add(new decimal(0));
            MinimumLabels.Add(string.Empty);
            MaximumLabels.Add(string.Empty);
            i = i + 1;
        }

        Records = new List<MeasurementRecord>();
        StartTime = -1;
    }
    #endregion
    
    #region Methods
    public void SetRecordNote(string note)
    {
        // The note is dropped when there are no records yet.
        if (Records.Count == 0)
        {
            return;
        }

        Records[Records.Count - 1].Note = note;
    }
    
    public void AddSample(int time)
    {
        // StartTime -1 means no sample has been taken, so the first call fixes the time origin.
        if (StartTime == -1)
        {
            StartTime = time;
        }

        // Offsets count from the first sample: StartTime 1000 and time 1250 give an offset of 250.
        LastOffset = time - StartTime;
        Records.Add(new MeasurementRecord(Commands, time - StartTime));
        decimal value = new decimal(0);
        string text = string.Empty;
        int i = 0;
        while (i < Commands.Count)
        {
            value = Records[Records.Count - 1].NumericValues[i];
            text = Records[Records.Count - 1].TextValues[i];
            // The first record seeds both extremes. Later records replace one only when their
            // value is strictly smaller or larger, so on a tie the earlier text is kept.
            if (Records.Count == 1)
            {
                Minimums[i] = value;
                Maximums[i] = value;
                MinimumLabels[i] = text;
                MaximumLabels[i] = text;
            }
            else
            {
                if (Minimums[i] > value)
                {
                    Minimums[i] = value;
                    MinimumLabels[i] = text;
                }

                if (Maximums[i] < value)
                {
                    Maximums[i] = value;
                    MaximumLabels[i] = text;
                }
            }

            i = i + 1;
        }
    }
    #endregion
    
    #region Fields
    public int LastOffset = 0;
    
    public int StartTime = -1;
    
    public string Title = string.Empty;
    
    public int Step = 1;
    
    public List<MeasurementRecord> Records = new List<MeasurementRecord>();
    
    public bool IsRecording = false;
    
    public List<string> ColumnNames = new List<string>();
    
    public List<string> ColumnProtocols = new List<string>();
    
    public List<bool[]> ColumnFlags = new List<bool[]>();
    
    public List<decimal> Minimums = new List<decimal>();
    
    public List<decimal> Maximums = new List<decimal>();
    
    public List<string> MinimumLabels = new List<string>();
    
    public List<string> MaximumLabels = new List<string>();
    
    public List<DeviceCommand> Commands = new List<DeviceCommand>();
    #endregion
}
