using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FenviNor;

/// <summary>
/// Conversions shared by the forms and devices: hex text, cell values, fonts, grid rows, the
/// command table's packed cells, and the hashes of the activation check.
/// </summary>
public static class EcuHelpers
{
    /// <summary>
    /// Separates the entries of a packed cell: the groups of a frame cell and the entries of a
    /// keys cell.
    /// </summary>
    private const char CellSeparator = '|';

    /// <summary>
    /// Exactly two upper-case hex digits.
    /// </summary>
    public static string ToHexString(byte value)
    {
        return value.ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Two hex digits per byte, each followed by the separator LoadString(-800756651).
    /// </summary>
    public static string ToHexString(byte[] data)
    {
        StringBuilder text = new StringBuilder();
        foreach (byte value in data)
        {
            text.Append(ToHexString(value)).Append(ResourceStringTable.LoadString(-800756651));
        }
        return text.ToString();
    }

    /// <summary>
    /// Reads plain hex, hex with white space, or what ToHexString gives. Throws FormatException on
    /// anything else.
    /// </summary>
    public static byte[] FromHexString(string text)
    {
        StringBuilder digits = new StringBuilder();
        foreach (char c in text.Replace(ResourceStringTable.LoadString(-800756651), string.Empty))
        {
            if (!char.IsWhiteSpace(c))
            {
                digits.Append(c);
            }
        }
        if (digits.Length % 2 != 0)
        {
            throw new FormatException(text);
        }
        byte[] data = new byte[digits.Length / 2];
        for (int i = 0; i < data.Length; i++)
        {
            if (!byte.TryParse(digits.ToString(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out data[i]))
            {
                throw new FormatException(text);
            }
        }
        return data;
    }

    /// <summary>
    /// The cell's text; null and DBNull give an empty string.
    /// </summary>
    public static string FormatValue(object value)
    {
        return FormatValue(value, string.Empty);
    }

    public static string FormatValue(object value, string fallback)
    {
        if (value == null || value is DBNull)
        {
            return fallback;
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Name, style and size in points with the unit suffix: the form in which AppSettings stores a
    /// font and ReadFont reads it back.
    /// </summary>
    public static string FormatFontName(Font font)
    {
        string separator = ResourceStringTable.LoadString(-800755999);
        return font.Name + separator + font.Style + separator + font.SizeInPoints + ResourceStringTable.LoadString(-800755975);
    }

    /// <summary>
    /// The value as an int; anything that is not an integer gives 0.
    /// </summary>
    public static int ToIntOrZero(object value)
    {
        int result;
        if (int.TryParse(FormatValue(value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        {
            return result;
        }
        return 0;
    }

    /// <summary>
    /// One row per command, over the same command objects.
    /// </summary>
    public static List<TableDataRowP> ToTableRows(List<DeviceCommand> commands)
    {
        return commands.ConvertAll(command => new TableDataRowP(command));
    }

    public static List<TableDataRowE> ToTableRows(List<PageRecord> records)
    {
        return records.ConvertAll(record => new TableDataRowE(record));
    }

    /// <summary>
    /// The entries of a keys cell; an empty cell gives none.
    /// </summary>
    public static string[] ParseRecords(string text)
    {
        if (text.Length == 0)
        {
            return new string[0];
        }
        return text.Split(CellSeparator);
    }

    /// <summary>
    /// The frames of a frame cell, each group read as hex.
    /// </summary>
    public static byte[][] ParseHexGroups(string text)
    {
        string[] groups = ParseRecords(text);
        byte[][] frames = new byte[groups.Length][];
        for (int i = 0; i < groups.Length; i++)
        {
            frames[i] = FromHexString(groups[i]);
        }
        return frames;
    }

    /// <summary>
    /// A stable id of this machine, 16 bytes as plain hex.
    /// </summary>
    public static string GetMachineId()
    {
        return Hash(Environment.MachineName + Environment.OSVersion.Platform).Substring(0, 32);
    }

    /// <summary>
    /// The hash of a machine id and an entered code, as plain hex; never empty.
    /// </summary>
    public static string ComputeKeyHash(string machineIdHex, string code)
    {
        return Hash(machineIdHex + ResourceStringTable.LoadString(-800756651) + code);
    }

    /// <summary>
    /// The release code of a machine id: its bytes reversed and hashed.
    /// </summary>
    public static string DecodeLabel(string machineIdHex)
    {
        byte[] id = FromHexString(machineIdHex);
        Array.Reverse(id);
        return Hash(ToHexString(id)).Substring(0, 20);
    }

    /// <summary>
    /// Checks the stored activation again; an activation whose stored code no longer passes the
    /// activation dialog's check ends here. It never activates.
    /// </summary>
    public static void RefreshCheckTime()
    {
        if (SessionLog.WriteLogFile && !UnlockForm.CheckCode(AppSettings.UserName()))
        {
            SessionLog.WriteLogFile = false;
        }
    }

    private static string Hash(string text)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace(ResourceStringTable.LoadString(-800756651), string.Empty);
        }
    }
}
