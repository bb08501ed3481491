/*
 * Captures one sample: for each command in list order, its current result text and that text
 * converted to decimal, plus the sample's time offset.
 */
using System.Collections.Generic;

public sealed class MeasurementRecord
{
    #region Constructors
    public MeasurementRecord(List<DeviceCommand> commands, int offset)
    {
        Offset = offset;
        decimal value = new decimal(0);
        int i = 0;
        while (i < commands.Count)
        {
            TextValues.Add(commands[i].GetResult());
            value = new decimal(0);
            // Text that Convert.ToDecimal cannot parse, an empty result included, is stored as 0,
            // so both lists stay as long as commands.
            try
            {
                value = System.Convert.ToDecimal(commands[i].GetResult());
            }
            catch (System.Exception)
            {
            }
            
            NumericValues.Add(value);
            i = i + 1;
        }

    }
    #endregion
    
    #region Fields
    public List<string> TextValues = new List<string>();
    
    public List<decimal> NumericValues = new List<decimal>();
    
    public int Offset = 0;
    
    public string Note = string.Empty;
    #endregion
}
