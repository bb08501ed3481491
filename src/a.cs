/// <summary>
/// Holds the table for scan log rows. The table stays null until something assigns it.
/// </summary>
public sealed class ScanTables
{
    public System.Data.DataTable LogTable;
}

public sealed class ReadingTables
{
    public System.Data.DataTable ReadingTable;
}

/// <summary>
/// Groups the configuration tables. Each field is null until assigned.
/// </summary>
public sealed class ConfigTables
{
    public System.Data.DataTable CalibrationTable;
    public System.Data.DataTable ParameterTable;
    public System.Data.DataTable MapTable;
    public System.Data.DataTable LimitTable;
    public System.Data.DataTable ChannelTable;
    public System.Data.DataTable VersionTable;
}
