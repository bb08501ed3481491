/// <summary>
/// Holds the fault descriptions of one unit.
/// </summary>
public sealed class ScanTables
{
    public System.Data.DataTable FaultTable;

    /// <summary>
    /// The fault descriptions of the unit whose module label is name.
    /// </summary>
    public ScanTables(string name)
    {
        FaultTable = ConfigTables.Load("faults.tsv", "Module", name);
    }
}
