using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

public sealed class ChartPanel : Panel
{
    private HScrollBar scrollBar;
    private PlotView plotView;
    private int seriesIndex;
    private bool firstDraw = true;
    private float pixelsPerItem = 1f;

    public ChartPanel()
        : base()
    {
        this.InitializeComponents();

    }
    public ChartPanel(int intChannel)
        : base()
    {
        this.seriesIndex = intChannel;
        this.InitializeComponents();
    }

    private void InitializeComponents()
    {
        this.scrollBar = new HScrollBar();
        this.plotView = new PlotView();

        this.SuspendLayout();
        this.BorderStyle = BorderStyle.FixedSingle;
        this.Paint += OnPanelPaint;
        this.BackColor = Color.White;

        this.plotView.Anchor = (((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right);
        this.plotView.Location = new Point(2, 2);
        this.plotView.Size = new Size(Width - 4, Height - 19);
        this.plotView.Name = ResourceStringTable.LoadString(-800773505);
        this.plotView.Paint += this.OnPlotPaint;
        this.plotView.BackColor = Color.Black;
        this.Controls.Add(this.plotView);

        this.scrollBar.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right);
        this.scrollBar.Location = new Point(2, Height - 17);
        this.scrollBar.Name = ResourceStringTable.LoadString(-800773246);
        this.scrollBar.Size = new Size(Width - 4, 15);
        this.scrollBar.Scroll += this.OnScroll;
        this.scrollBar.TabIndex = 0;
        this.Controls.Add(this.scrollBar);

        this.ResumeLayout(false);
    }
    /**
     * 縮尺を表示
     */
    public float GetPixelsPerItem()
    {
        return pixelsPerItem;
    }
    /**
     * 縮尺を設定
     */
    public void SetPixelsPerItem(float scale)
    {
        pixelsPerItem = scale;
    }
    /**
    * 系列番号を取得
    */
    public int GetSeriesIndex()
    {
        return seriesIndex;
    }
    /**
     * 系列番号を設定
     */
    public void SetSeriesIndex(int channel)
    {
        seriesIndex = channel;
    }

    /**
     * グラフ表示の時のスクロール
     */
    private void OnScroll(object sender, ScrollEventArgs e)
    {
        this.plotView.Invalidate();
    }

    private void DrawChart(Graphics g)
    {
        // Plot area excludes a 60 px left margin for axis labels, 20 px at the bottom for time
        // labels and 4 px of padding.
        float w = g.VisibleClipBounds.Width - 60 - 4;
        float h = g.VisibleClipBounds.Height - 20 - 4;
        float scale = pixelsPerItem;
        // A zero scale would divide by zero in w / scale below, so nothing is drawn.
        if (scale == 0f)
        {
            return;
        }
        int step = 40;

        MeasurementSet r = SessionLog.CurrentSample();
        if (r == null)
        {
            return;
        }
        if (r.ColumnNames.Count == 0)
        {
            return;
        }
        if (r.Records.Count > 0)
        {
            int imageWidth = (int)(r.Records.Count*scale);
            // Auto-follow applies only while the thumb sits within 30 positions of the end and
            // adaptive polling is on, so a user who scrolled back is not pulled forward.
            bool enableToMove = scrollBar.Value>scrollBar.Maximum-30 && SessionLog.AdaptivePolling;
            if (imageWidth > w)
            {
                // Maximum is the first record index that still fills the plot, e.g. 1000 records
                // at 2 px over 500 px gives 1000 - 250 = 750.
                scrollBar.Maximum = r.Records.Count - (int)(w / scale);
                scrollBar.Enabled = true;

                if(enableToMove || firstDraw)
                {
                	// On the first paint the view jumps to the newest data once; firstDraw is
                	// cleared below whatever the branch.
                	scrollBar.Value = scrollBar.Maximum;
                }
            }
            else
            {
                scrollBar.Maximum = 0;
                scrollBar.Enabled = false;
            }
        }
        else
        {
            scrollBar.Maximum = 0;
            scrollBar.Enabled = false;
        }
        firstDraw = false;
        int x0;
        int i;

        List<String> units = new List<String>();
        List<float> zooms = new List<float>();
        List<Color> colors = new List<Color>();
        List<decimal> minimums = new List<decimal>();
        List<decimal> maximums = new List<decimal>();
		// Columns that share a protocol string share one axis: the first such column opens the
		// entry, later ones widen its min/max range.
		for (int c = 0; c < r.ColumnNames.Count; c++)
		{
			// ColumnFlags[c] is indexed by the series number, so seriesIndex must be below its
			// length for every column.
			if (r.ColumnFlags[c][seriesIndex]){
				int j = -1;
				for(int k = 0; k < units.Count; k++)
				{
					if(units[k] == r.ColumnProtocols[c])
					{
						j = k;
						break;
					}
				}
                float Zoom = 1f;
                if (j == -1)
                {
                    units.Add(r.ColumnProtocols[c]);
                    minimums.Add(r.Minimums[c]);
                    maximums.Add(r.Maximums[c]);
                    // Zoom maps the value range onto the plot height, e.g. range 0..250 over h =
                    // 500 gives 2 px per unit; an equal min and max leaves it at 1.
                    if (r.Maximums[c] - r.Minimums[c] != 0){ Zoom = (float)h / (float)(r.Maximums[c] - r.Minimums[c]);
                    }
                    // The cap keeps a near-flat range from scaling lines far outside the plot.
                    if (Zoom > 100000){Zoom = 100000;
                    }
                    if (Zoom == 0){Zoom = 1;
                    }
                    zooms.Add(Zoom);
                    colors.Add(AppSettings.PaletteColor(c));
                }
                else
                {
                    if (minimums[j] > r.Minimums[c])
                    {
                        minimums[j] = r.Minimums[c];
                    }
                    if (maximums[j] < r.Maximums[c])
                    {
                        maximums[j] = r.Maximums[c];
                    }
                    if (maximums[j] - minimums[j] != 0)
                    {
                        Zoom = (float)h / (float)(maximums[j] - minimums[j]);
                    }
                    if (Zoom > 100000)
                    {
                        Zoom = 100000;
                    }
                    if (Zoom == 0)
                    {
                        Zoom = 1;
                    }
                    zooms[j] = Zoom;
                }
            }
        }
        
        System.Threading.Thread.Sleep(1);

        this.plotView.BackColor = AppSettings.BackColor();
        Pen myPen = new Pen(AppSettings.GridColor(), 1);
        myPen.DashStyle = DashStyle.Dot;
        g.DrawLine(myPen, 60, 4, 60, h + 4);
        g.DrawLine(myPen, w + 60, 4, w + 60, h + 4);
        // Vertical grid lines every 40 px starting at x = 100; the time labels below use the same
        // 40 px spacing.
        for (i = 100; i < w + 60; i += 40)
        {
            g.DrawLine(myPen, i, 4, i, h + 4);
        }
        Pen myPen2 = new Pen(AppSettings.GridColor(), 1);
        myPen2.DashStyle = DashStyle.Dot;
        g.DrawLine(myPen2, 60, 4, w + 60, 4);
        g.DrawLine(myPen2, 60, h + 4, w + 60, h + 4);
        x0 = (int)(h + 4 - step);
        while (x0 > 4)
        {
            g.DrawLine(myPen2, 60, x0, w + 60, x0);
            x0 -= step;
        }
        myPen.Dispose();
        myPen2.Dispose();

        Font myFont1 = AppSettings.SmallFont();
        int y0 = (int)(g.MeasureString(ResourceStringTable.LoadString(-800773231), myFont1).Height * 1.0);

        StringFormat myStringFormat = new StringFormat();
        myStringFormat.Alignment = StringAlignment.Far;

        for (int f = 0; f < zooms.Count; f++)
        {
            SolidBrush brTemp = new SolidBrush(colors[f]);
            // One label per horizontal grid line, from the bottom up; each later axis is shifted
            // 10 px up so labels of different units do not overlap.
            for (int h1 = (int)(h + 4); h1 > 4; h1 -= step)
            {
                String format = ResourceStringTable.LoadString(-800773204);
                // Label value is the axis minimum plus the pixel distance from the bottom divided
                // by that axis's zoom.
                double foo = (float)(float)minimums[f] + ((h + 4) - h1) / zooms[f];
                // Larger magnitudes switch to a different format, checked in rising order so the
                // last threshold passed wins.
                if (Math.Abs(foo) > 10)
                {
                    format = ResourceStringTable.LoadString(-800773188);
                }
                if (Math.Abs(foo) > 100)
                {
                    format = ResourceStringTable.LoadString(-800773173);
                }
                if (Math.Abs(foo) > 1000)
                {
                    format = ResourceStringTable.LoadString(-800773159);
                }

                g.DrawString(string.Format(format, foo) + ResourceStringTable.LoadString(-800756651) + units[f], myFont1, brTemp, 58, h1 - f * 10, myStringFormat);
            }
            brTemp.Dispose();
        }
        myStringFormat.Dispose();

        Font myFont = AppSettings.HeaderFont();
        myStringFormat = new StringFormat();
        myStringFormat.Alignment = StringAlignment.Far;
        int wc = 9;
        y0 = (int)(g.MeasureString(ResourceStringTable.LoadString(-800770419), myFont).Height * 1.0);
        // Legend of visible column names, right-aligned at the plot's right edge, one header-font
        // line each.
        for (int c = 0; c < r.ColumnNames.Count; c++)
        {
            if (r.ColumnFlags[c][seriesIndex])
            {
                SolidBrush brTemp = new SolidBrush(AppSettings.PaletteColor(c));
                g.DrawString(r.ColumnNames[c], myFont, brTemp, (60 + w) - 3, wc, myStringFormat);
                wc += y0;
                brTemp.Dispose();
            }
        }
        myStringFormat.Dispose();
        myFont = AppSettings.MediumFont();
        myStringFormat = new StringFormat();
        myStringFormat.Alignment = StringAlignment.Center;
        SolidBrush myBrushRed = new SolidBrush(AppSettings.TextColor());
        for (int c = 0; c < r.ColumnNames.Count; c++)
        {
            System.Threading.Thread.Sleep(1);
            if (r.ColumnFlags[c][seriesIndex])
            {
                Pen myPen_0 = new Pen(AppSettings.PaletteColor(c), AppSettings.LineWidth());
                int start = scrollBar.Value;
                // Clamps the start when records shrink below the scroll position, so the loop
                // simply draws nothing.
                if (r.Records.Count < start)
                {
                    start = r.Records.Count;
                }
                float _a = 60;
                float _b = h + 4;
                // Starts one step left of the margin so the first record lands at x = 60.
                float _ax = 60 - scale;
                float _bo = h + 4;
                int j2 = 0;
                float ul1 = 1;
                decimal axisMinimum = r.Minimums[c];

                // Picks the zoom and minimum of this column's unit axis; 1 and the column's own
                // minimum are kept if no entry matches.
                for (int ui = 0; ui < units.Count; ui++)
                {
                    if (units[ui] == r.ColumnProtocols[c])
                    {
                        ul1 = zooms[ui];
                        axisMinimum = minimums[ui];
                        break;
                    }
                }
                int m1 = 100;
                // Draws at most w / scale records, which fits the visible width.
                for (int m0 = start; m0 < r.Records.Count && m0 < (start + (int)(w / scale)); m0++)
                {
                    _a = _ax;
                    _b = _bo;
                    _ax = _ax + scale;
                    // Offsets by the shared axis minimum that the labels use.
                    _bo = h + 4 - (float)(r.Records[m0].NumericValues[c] - axisMinimum) * ul1;
                    // The first point has no predecessor, so no segment is drawn for it.
                    if (j2 > 0)
                    {
                        g.DrawLine(myPen_0, _a, _b, _ax, _bo);
                    }
                    // A time label is drawn each time the x position crosses the next 40 px mark,
                    // with aoc shown divided by 1000.
                    if (_ax >= m1 && _a < m1)
                    {
                        g.DrawString(string.Format(ResourceStringTable.LoadString(-800773173), (float)r.Records[m0].Offset / 1000d), myFont, myBrushRed, _ax, h + 4 + 3, myStringFormat);
                        m1 = m1 + 40;
                    }
                    if (r.Records[m0].Note != null && r.Records[m0].Note.Length > 0)
                    {
                        g.DrawString(r.Records[m0].Note, myFont, myBrushRed, _ax, _bo, myStringFormat);
                    }

                    j2 += 1;
                }
                myPen_0.Dispose();
            }
        }
        myBrushRed.Dispose();
        myStringFormat.Dispose();
    }

    private void OnPlotPaint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        this.DrawChart(g);
    }
    private void OnPanelPaint(object sender, PaintEventArgs e)
    {
        // Repainting the panel forces the plot child to repaint too.
        this.plotView.Invalidate();
    }
}
