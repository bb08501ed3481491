public sealed class ReadingTables
{
    public System.Data.DataTable ReadingTable;

    /// <summary>
    /// The command definitions of the unit last chosen, whose id AppSettings.RetryCount holds.
    /// </summary>
    public ReadingTables()
    {
        ReadingTable = ConfigTables.Load("commands.tsv", "Unit", AppSettings.RetryCount().ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
