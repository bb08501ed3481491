/*
 * Tests the support layer: the session log and its clock, hex and cell conversion in EcuHelpers,
 * table rows bound to commands and page records, measurement statistics, chart drawing, the
 * resource catalog and registry-backed settings. Several tests swap out static state and restore
 * it in finally blocks, such as the log samples, data folder, catalog and settings. Parallel test
 * runs are disabled for the assembly so that one test's swap cannot leak into another. The chart
 * test reaches a non-public drawing method through reflection and checks pixel colours, and the
 * settings test writes straight to a local-machine registry key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Reflection;
using FenviNor;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SupportTests
{
    [Fact]
    public void LogKeepsReportEntriesAndTheClockRuns()
    {
        int before = SessionLog.GetLogLength();
        int start = SessionLog.ElapsedMilliseconds();
        // The level-0 trace entry must not reach the log text, while the level-2 report entry
        // grows the log by exactly one.
        SessionLog.Log("trace", 0);
        SessionLog.Log("report", 2);
        Thread.Sleep(20);
        Assert.Equal(before + 1, SessionLog.GetLogLength());
        Assert.EndsWith("report", SessionLog.GetLogText());
        Assert.DoesNotContain("trace", SessionLog.GetLogText());
        // The test sleeps 20 ms but asserts only 15 ms, leaving slack for timer resolution.
        Assert.True(SessionLog.ElapsedMilliseconds() >= start + 15);
    }

    [Fact]
    public void HexRoundTripsWithTheSeparatorAndRefusesNonHex()
    {
        byte[] data = { 0x00, 0x1A, 0xFF };
        string text = EcuHelpers.ToHexString(data);
        Assert.Equal("1A", EcuHelpers.ToHexString((byte)0x1A));
        // The output may carry separators, so the table string is stripped to leave the bare
        // digits.
        Assert.Equal("001AFF", text.Replace(ResourceStringTable.LoadString(-800756651), string.Empty));
        Assert.Equal(data, EcuHelpers.FromHexString(text));
        // Parsing ignores spaces and accepts lower-case digits.
        Assert.Equal(data, EcuHelpers.FromHexString("00 1a FF"));
        Assert.Throws<FormatException>(() => EcuHelpers.FromHexString("0G"));
        // Both a non-hex digit and an odd digit count ("ABC") must be rejected.
        Assert.Throws<FormatException>(() => EcuHelpers.FromHexString("ABC"));
    }

    [Fact]
    public void CellsConvertWithoutThrowing()
    {
        // DBNull and unparsable text both fall back to 0, while leading whitespace is tolerated.
        Assert.Equal(0, EcuHelpers.ToIntOrZero(DBNull.Value));
        Assert.Equal(0, EcuHelpers.ToIntOrZero("x1"));
        Assert.Equal(12, EcuHelpers.ToIntOrZero(" 12"));
        Assert.Equal(string.Empty, EcuHelpers.FormatValue(DBNull.Value));
        Assert.Equal("kept", EcuHelpers.FormatValue(null, "kept"));
        Assert.Empty(EcuHelpers.ParseRecords(string.Empty));
        // Groups are split on '|', and a group parses the same with or without spaces.
        byte[][] frames = EcuHelpers.ParseHexGroups("02 1A 90|0301");
        Assert.Equal(new byte[] { 2, 0x1A, 0x90 }, frames[0]);
        Assert.Equal(new byte[] { 3, 1 }, frames[1]);
    }

    [Fact]
    public void RowsWriteThroughToTheirObjects()
    {
        DeviceCommand command = new DeviceCommand();
        PageRecord record = new PageRecord();
        List<TableDataRowP> rows = EcuHelpers.ToTableRows(new List<DeviceCommand> { command });
        List<TableDataRowE> faults = EcuHelpers.ToTableRows(new List<PageRecord> { record });
        // Rows are live views, so Selected must set command.Enabled and Name must set record.Note.
        rows[0].Selected = true;
        faults[0].Name = "P0100";
        command.SetResult("12");
        // The row reads the command's new result, so writing it back must leave "12" in place.
        rows[0].Value = rows[0].Value;
        Assert.Equal("12", command.GetResult());
        Assert.True(command.Enabled);
        Assert.Equal("P0100", record.Note);
        Assert.Same(command, rows[0].getDataItem());
    }

    [Fact]
    public void MeasurementSetKeepsTheFirstMinimumAndMaximum()
    {
        DeviceCommand command = new DeviceCommand();
        MeasurementSet set = new MeasurementSet("t", new List<DeviceCommand> { command });
        // The non-numeric "x" counts as 0, making it the minimum. "9.0" ties with "9" and the
        // first maximum label is kept.
        foreach (string value in new[] { "5", "2", "x", "9", "9.0" })
        {
            command.SetResult(value);
            set.AddSample(100 + set.Records.Count);
        }
        Assert.Equal(0m, set.Minimums[0]);
        Assert.Equal("x", set.MinimumLabels[0]);
        Assert.Equal("9", set.MaximumLabels[0]);
        // Offsets are relative to the first sample's time: the fifth call passes 100 + 4 = 104,
        // and 104 - 100 = 4.
        Assert.Equal(4, set.Records[4].Offset);
    }

    [Fact]
    public void ChartLinesOfOneUnitShareTheAxisMinimum()
    {
        // Both commands share a protocol, so they are drawn against one axis spanning 0 to 100.
        DeviceCommand low = new DeviceCommand { Title = "low", Protocol = "C" };
        DeviceCommand high = new DeviceCommand { Title = "high", Protocol = "C" };
        MeasurementSet set = new MeasurementSet("t", new List<DeviceCommand> { low, high });
        foreach (string[] values in new[] { new[] { "0", "50" }, new[] { "100", "100" } })
        {
            low.SetResult(values[0]);
            high.SetResult(values[1]);
            set.AddSample(set.Records.Count);
        }
        // The static samples and index are saved here so that the finally block can put them back
        // for the other tests.
        List<MeasurementSet> samples = SessionLog.Samples;
        int index = SessionLog.SampleIndex;
        try
        {
            SessionLog.Samples = new List<MeasurementSet> { set };
            SessionLog.SampleIndex = 0;
            using (ChartPanel chart = new ChartPanel(0))
            using (Bitmap bitmap = new Bitmap(400, 224))
            {
                // At 100 px per item, the second sample lands 100 px to the right of the first.
                chart.SetPixelsPerItem(100f);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    typeof(ChartPanel).GetMethod("DrawChart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(chart, new object[] { g });
                }
                // The axis runs 0 to 100 over 200 px from y = 204 up, so the second column's line
                // starts at 50 (y = 104) and rises 2 px per px: at x = 70 it is near y = 94.
                Color line = AppSettings.PaletteColor(1);
                // Column 70 is scanned for the pixel closest to palette colour 1, the second
                // command's line.
                int best = 0;
                for (int y = 1; y < bitmap.Height; y++)
                {
                    if (Distance(bitmap.GetPixel(70, y), line) < Distance(bitmap.GetPixel(70, best), line))
                    {
                        best = y;
                    }
                }
                // The range 90 to 98 allows for anti-aliasing around the expected y = 94.
                Assert.InRange(best, 90, 98);
            }
        }
        finally
        {
            SessionLog.Samples = samples;
            SessionLog.SampleIndex = index;
        }
    }

    /// <summary>
    /// This is the sum of absolute ARGB channel differences: 0 for identical colours, at most 1020.
    /// </summary>
    private static int Distance(Color a, Color b)
    {
        return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) + Math.Abs(a.A - b.A);
    }

    [Fact]
    public void FontNameHoldsNameSizeAndStyle()
    {
        using (var regular = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 10f))
        using (var bold = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 10f, System.Drawing.FontStyle.Bold))
        using (var large = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 12f))
        {
            // The formatted name must change with style and with size, or fonts could not
            // round-trip.
            Assert.NotEqual(EcuHelpers.FormatFontName(regular), EcuHelpers.FormatFontName(bold));
            Assert.NotEqual(EcuHelpers.FormatFontName(regular), EcuHelpers.FormatFontName(large));
        }
    }

    [Fact]
    public void CatalogGivesNullForUnknownKeysAndMatchesNoEmptyOrWrongPrefix()
    {
        // A GUID-named folder keeps runs apart and is deleted in the finally block.
        string folder = Path.Combine(Path.GetTempPath(), "catalog-test-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(folder, "catalog"));
        // The "abd" entry follows the "[other]" line, and the asserts below expect it to stay
        // unmatched by prefix.
        File.WriteAllLines(Path.Combine(folder, "catalog", "base.txt"), new[] { "abc123=x", "7=seven", "[other]", "abd=y" });
        string previous = AppSettings.DataFolder();
        try
        {
            AppSettings.DataFolder(folder);
            ResourceCatalog.StartLoad("base", "base");
            Assert.Null(ResourceCatalog.GetValue("missing"));
            // Key 7 has an entry, while 0 has none, so the default "f" comes back.
            Assert.Equal("seven", ResourceCatalog.GetMessageOrDefault(7, "f"));
            Assert.Equal("f", ResourceCatalog.GetMessageOrDefault(0, "f"));
            // An empty prefix must match nothing, rather than the first entry.
            Assert.Equal("abc123", ResourceCatalog.FindEntryByPrefix(string.Empty, "abc"));
            Assert.Equal(string.Empty, ResourceCatalog.FindEntryByPrefix(string.Empty, string.Empty));
            Assert.Equal(string.Empty, ResourceCatalog.FindEntryByPrefix(string.Empty, "abd"));
            // The listings must include the current language and the "base" profile.
            Assert.Contains(AppSettings.Language(), ResourceCatalog.ListTitles());
            Assert.Contains("base", ResourceCatalog.ListSecondaryTitles());
        }
        finally
        {
            AppSettings.DataFolder(previous);
            // The real language and profile are reloaded so that later code sees the normal
            // catalog.
            ResourceCatalog.StartLoad(AppSettings.Language(), AppSettings.Profile());
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SettingsRoundTripThroughTheRegistry()
    {
        // Program.Start runs before any setting is read here.
        Program.Start();
        int interfaceNumber = AppSettings.InterfaceNumber();
        Font title = AppSettings.TitleFont();
        try
        {
            AppSettings.InterfaceNumber(3);
            AppSettings.TitleFont(new Font(title.FontFamily, 13.5f));
            AppSettings.SaveToRegistry();
            // The in-memory values are overwritten before loading, so the asserted 3 and 13.5 can
            // only come from the registry.
            AppSettings.InterfaceNumber(1);
            AppSettings.TitleFont(title);
            AppSettings.LoadFromRegistry();
            Assert.Equal(3, AppSettings.InterfaceNumber());
            Assert.Equal(13.5f, AppSettings.TitleFont().SizeInPoints);

            // A stored style that names both words comes back bold and italic.
            string separator = ResourceStringTable.LoadString(-800755999);
            // The stored title font string joins the name, a separator, two style words, another
            // separator, size 12 and a suffix.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ResourceStringTable.LoadString(-800755982) + @"\" + ResourceStringTable.LoadString(-800756223), true))
            {
                key.SetValue(ResourceStringTable.LoadString(-800755753), title.Name + separator + ResourceStringTable.LoadString(-800756192) + ", " + ResourceStringTable.LoadString(-800756205) + separator + "12" + ResourceStringTable.LoadString(-800755975));
            }
            AppSettings.LoadFromRegistry();
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, AppSettings.TitleFont().Style);
        }
        finally
        {
            // The original values are restored and saved, so the registry keeps what it held
            // before the test.
            AppSettings.InterfaceNumber(interfaceNumber);
            AppSettings.TitleFont(title);
            AppSettings.SaveToRegistry();
        }
    }
}
