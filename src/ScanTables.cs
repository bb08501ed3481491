/// <summary>
/// Holds the table for scan log rows. The table stays null until something assigns it.
/// </summary>
public sealed class ScanTables
{
    public System.Data.DataTable LogTable;

    /// <summary>
    /// The fault descriptions of the unit whose module label is name.
    /// </summary>
    public ScanTables(string name)
    {
        LogTable = ConfigTables.Load("faults.tsv", "Module", name);
    }
}
