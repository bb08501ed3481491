/// <summary>
/// Groups the selection tables and the units' identifiers and descriptions. VersionTable stays
/// null.
/// </summary>
public sealed class ConfigTables
{
    public System.Data.DataTable UnitTable;
    public System.Data.DataTable VehicleTable;
    public System.Data.DataTable ModelTable;
    public System.Data.DataTable DescriptionTable;
    public System.Data.DataTable IdentifierTable;
    public System.Data.DataTable VersionTable;

    /// <summary>
    /// Loads the vehicles, their models, the units, and the units' known identifiers and
    /// descriptions.
    /// </summary>
    public ConfigTables()
    {
        VehicleTable = Load("vehicles.tsv", null, null);
        ModelTable = Load("models.tsv", null, null);
        UnitTable = Load("units.tsv", null, null);
        IdentifierTable = Load("identifiers.tsv", null, null);
        DescriptionTable = Load("descriptions.tsv", null, null);
    }

    /// <summary>
    /// Reads a tab-separated file of the data folder: the first line names the columns, a name
    /// ending in ":int" makes an Int32 column, and every other line is a row. With a key column,
    /// only the rows whose cell there equals key are kept.
    /// </summary>
    internal static System.Data.DataTable Load(string file, string keyColumn, string key)
    {
        string[] lines = System.IO.File.ReadAllLines(System.IO.Path.Combine(AppSettings.DataFolder(), file), System.Text.Encoding.UTF8);
        System.Data.DataTable table = new System.Data.DataTable(file);
        foreach (string name in lines[0].Split('\t'))
        {
            bool number = name.EndsWith(":int");
            table.Columns.Add(number ? name.Substring(0, name.Length - 4) : name, number ? typeof(int) : typeof(string));
        }
        int keyIndex = keyColumn == null ? -1 : table.Columns.IndexOf(keyColumn);
        for (int i = 1; i < lines.Length; i++)
        {
            string[] cells = lines[i].Split('\t');
            if (cells.Length == table.Columns.Count && (keyIndex < 0 || cells[keyIndex] == key))
            {
                table.Rows.Add(cells);
            }
        }
        return table;
    }
}
