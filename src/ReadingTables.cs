/// <summary>
/// Holds the command definitions of one unit.
/// </summary>
public sealed class ReadingTables
{
    public System.Data.DataTable CommandTable;

    /// <summary>
    /// The command definitions of the unit last chosen, whose id AppSettings.LastUnitId holds.
    /// </summary>
    public ReadingTables()
    {
        CommandTable = ConfigTables.Load("commands.tsv", "Unit", AppSettings.LastUnitId().ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
