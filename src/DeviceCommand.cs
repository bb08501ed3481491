/// <summary>
/// Holds one device request: the byte frames to send, how to cut and decode the reply (SkipBytes,
/// MaxLength, Options, Keys), display text, and the last decoded result string. Callers set its
/// public fields directly, and only the result goes through GetResult and SetResult.
/// </summary>
public sealed class DeviceCommand
{
    #region Constructors
    public DeviceCommand()
    {
    }
    
    public DeviceCommand(byte[][] frames, int skipBytes, int maxLength, string title, string options, string protocol, string note, string[] keys, string label)
    {
        this.Frames = frames;
        Title = title;
        Label = label;
        Options = options;
        Protocol = protocol;
        Note = note;
        SkipBytes = skipBytes;
        MaxLength = maxLength;
        Keys = keys;
    }
    #endregion
    
    #region Methods
    
    public string GetResult()
    {
        return this.result;
    }
    
    public void SetResult(string value)
    {
        result = value;
    }
    #endregion
    
    #region Fields
    public byte[][] Frames;
    
    public string Title;
    
    public string Label;
    
    public string Options;
    
    public string Protocol;
    
    public string Note = string.Empty;
    
    public int SkipBytes;
    
    public int MaxLength;
    
    /// <summary>
    /// -1 means no special handling; 1770 makes the connect step keep the result as the unit code.
    /// </summary>
    public int ResultCode = -1;
    
    public string[] Keys;
    
    /// <summary>
    /// Starts empty, so GetResult returns an empty string until SetResult has run.
    /// </summary>
    private string result = string.Empty;
    
    public bool Enabled;
    #endregion
}
