using System.Globalization;

/// <summary>
/// Stand-in for the program's string table, whose data is not part of this project and stays
/// hidden. It returns the id's decimal text, so the same id always gives the same text, never
/// null, from any thread and during type initialisation. It decodes nothing.
/// </summary>
public static class ResourceStringTable
{
    public static string LoadString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
