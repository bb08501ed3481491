using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// The language catalog. Each catalog is a file NAME.txt in the catalog folder of the data
/// folder, one "key=value" entry a line; a line "[name]" starts a section, and entries before the
/// first section are in section "". A language is loaded first and a profile's entries are laid
/// over it. Lookups are safe from any thread.
/// </summary>
public static class ResourceCatalog
{
    private sealed class Entry
    {
        public string Section;
        public string Key;
        public string Value;
    }

    private static List<Entry> entries = new List<Entry>();
    private static Dictionary<string, string> values = new Dictionary<string, string>();

    /// <summary>
    /// The text for key, or null when the catalog has none.
    /// </summary>
    public static string GetValue(string key)
    {
        string value;
        if (key != null && values.TryGetValue(key, out value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// The message with numeric id, or fallback when the id is 0 or unknown.
    /// </summary>
    public static string GetMessageOrDefault(int id, string fallback)
    {
        if (id == 0)
        {
            return fallback;
        }
        return GetValueOrDefault(id.ToString(CultureInfo.InvariantCulture), fallback);
    }

    public static string GetValueOrDefault(string key, string fallback)
    {
        return GetValue(key) ?? fallback;
    }

    /// <summary>
    /// Switches to a language and keeps the stored profile.
    /// </summary>
    public static void LoadConfig(string language)
    {
        StartLoad(language, AppSettings.Profile());
    }

    /// <summary>
    /// Loads the language, then the profile over it, before returning.
    /// </summary>
    public static void StartLoad(string language, string profile)
    {
        List<Entry> loaded = new List<Entry>();
        ReadCatalog(language, loaded);
        if (profile != language)
        {
            ReadCatalog(profile, loaded);
        }
        Dictionary<string, string> map = new Dictionary<string, string>();
        foreach (Entry entry in loaded)
        {
            map[entry.Key] = entry.Value;
        }
        entries = loaded;
        values = map;
    }

    public static string[] ListTitles()
    {
        return ListCatalogs(AppSettings.Language());
    }

    public static string[] ListSecondaryTitles()
    {
        return ListCatalogs(AppSettings.Profile());
    }

    /// <summary>
    /// The first key in section that begins with prefix, or an empty string when none does. An
    /// empty prefix never matches.
    /// </summary>
    public static string FindEntryByPrefix(string section, string prefix)
    {
        if (string.IsNullOrEmpty(prefix))
        {
            return string.Empty;
        }
        foreach (Entry entry in entries)
        {
            if (entry.Section == section && entry.Key.StartsWith(prefix, StringComparison.Ordinal))
            {
                return entry.Key;
            }
        }
        return string.Empty;
    }

    private static string CatalogFolder()
    {
        return Path.Combine(AppSettings.DataFolder() ?? string.Empty, "catalog");
    }

    /// <summary>
    /// The catalogs in the folder, with the stored choice and the default always among them.
    /// </summary>
    private static string[] ListCatalogs(string stored)
    {
        List<string> names = new List<string>();
        if (Directory.Exists(CatalogFolder()))
        {
            foreach (string file in Directory.GetFiles(CatalogFolder(), "*.txt"))
            {
                names.Add(Path.GetFileNameWithoutExtension(file));
            }
        }
        foreach (string name in new string[] { stored, ResourceStringTable.LoadString(-800756363) })
        {
            if (!names.Contains(name))
            {
                names.Add(name);
            }
        }
        names.Sort(StringComparer.Ordinal);
        return names.ToArray();
    }

    private static void ReadCatalog(string name, List<Entry> loaded)
    {
        string file = Path.Combine(CatalogFolder(), name + ".txt");
        if (!File.Exists(file))
        {
            return;
        }
        string section = string.Empty;
        foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
        {
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            int split = line.IndexOf('=');
            if (split > 0)
            {
                loaded.Add(new Entry { Section = section, Key = line.Substring(0, split), Value = line.Substring(split + 1) });
            }
        }
    }
}
