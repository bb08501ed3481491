/*
 * Draws a scrollable line chart of the current measurement set inside a bordered panel. A child
 * plot view fills the panel above a horizontal scroll bar, and painting the panel, scrolling the
 * bar or painting the plot view all lead to DrawChart. DrawChart reads SessionLog.CurrentSample()
 * and shows only the columns whose flag for seriesIndex is set. It groups those columns by their
 * protocol string into shared vertical axes and spaces records by pixelsPerItem. The scroll bar's
 * Value is the first record drawn, and DrawChart both reads the bar's range and resets it on every
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

public sealed class ChartPanel : Panel
{
    private HScrollBar scrollBar;
    private PlotView plotView;
    /// <summary>
    /// Selects which entry of each column's flag array decides whether that column is drawn,
    /// labelled and listed in the legend.
    /// </summary>
    private int seriesIndex;
    /// <summary>
    /// Cleared after the first pass that gets past the early returns in DrawChart; on that pass an
    /// overflowing chart jumps to the newest records.
    /// </summary>
    private bool firstDraw = true;
    /// <summary>
    /// Horizontal pixels between neighbouring records; zero makes DrawChart draw nothing.
    /// </summary>
    private float pixelsPerItem = 1f;

    public ChartPanel()
        : base()
    {
        this.InitializeComponents();

    }
    public ChartPanel(int seriesIndex)
        : base()
    {
        this.seriesIndex = seriesIndex;
        this.InitializeComponents();
    }

    /// <summary>
    /// Sizes both children from the panel's size at construction. The plot view is inset 2 px and
    /// leaves 17 px at the bottom for the 15 px bar, and the anchors keep that layout when the
    /// panel is resized.
    /// </summary>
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
        // Takes effect on the next paint, because DrawChart reads the field each time; nothing
        // here forces a redraw.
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
    public void SetSeriesIndex(int index)
    {
        // Read on every paint, so a change shows only after the next redraw.
        seriesIndex = index;
    }

    /**
     * グラフ表示の時のスクロール
     */
    private void OnScroll(object sender, ScrollEventArgs e)
    {
        // Redraws the plot so that DrawChart picks up the bar's new Value as the first record
        // shown.
        this.plotView.Invalidate();
    }

    private void DrawChart(Graphics g)
    {
        // The plot area runs from x 60 to 60 + w and from y 4 to h + 4; the left 60 px hold the
        // axis labels and the bottom 20 px hold the time labels.
        float w = g.VisibleClipBounds.Width - 60 - 4;
        float h = g.VisibleClipBounds.Height - 20 - 4;
        float scale = pixelsPerItem;
        if (scale == 0f)
        {
            return;
        }
        int step = 40;

        MeasurementSet set = SessionLog.CurrentSample();
        if (set == null)
        {
            return;
        }
        if (set.ColumnNames.Count == 0)
        {
            return;
        }
        if (set.Records.Count > 0)
        {
            int imageWidth = (int)(set.Records.Count*scale);
            // This uses the Maximum from the previous pass, so the view follows new data only if
            // the thumb was within 30 of the old end and adaptive polling is on.
            bool enableToMove = scrollBar.Value>scrollBar.Maximum-30 && SessionLog.AdaptivePolling;
            if (imageWidth > w)
            {
                // Maximum is the number of records that do not fit. For example, 500 records at
                // scale 2 in a 600 px area give an image 1000 px wide and a Maximum of 500 - 300 =
                // 200.
                scrollBar.Maximum = set.Records.Count - (int)(w / scale);
                scrollBar.Enabled = true;

                if(enableToMove || firstDraw)
                {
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
        int gridY;
        int i;

        List<String> units = new List<String>();
        List<float> zooms = new List<float>();
        List<Color> colors = new List<Color>();
        List<decimal> minimums = new List<decimal>();
        List<decimal> maximums = new List<decimal>();
		// Builds one axis per distinct protocol string among the visible columns. The parallel
		// lists hold, for each axis, its unit, vertical zoom, the colour of the first column seen,
		// and the merged minimum and maximum.
		for (int c = 0; c < set.ColumnNames.Count; c++)
		{
			if (set.ColumnFlags[c][seriesIndex]){
				int j = -1;
				for(int k = 0; k < units.Count; k++)
				{
					if(units[k] == set.ColumnProtocols[c])
					{
						j = k;
						break;
					}
				}
                float zoom = 1f;
                if (j == -1)
                {
                    units.Add(set.ColumnProtocols[c]);
                    minimums.Add(set.Minimums[c]);
                    maximums.Add(set.Maximums[c]);
                    // Zoom maps the value range onto the plot height: h 200 with min 0 and max 50
                    // gives 4 px per unit. A zero range leaves zoom at 1, a zoom of zero becomes
                    // 1, and the result is capped at 100000.
                    if (set.Maximums[c] - set.Minimums[c] != 0){ zoom = h / (float)(set.Maximums[c] - set.Minimums[c]);
                    }
                    if (zoom > 100000){zoom = 100000;
                    }
                    if (zoom == 0){zoom = 1;
                    }
                    zooms.Add(zoom);
                    colors.Add(AppSettings.PaletteColor(c));
                }
                else
                {
                    // A later column with the same unit widens the shared range, and the zoom is
                    // recomputed; adding a max of 100 to the axis above turns zoom 4 into 2.
                    if (minimums[j] > set.Minimums[c])
                    {
                        minimums[j] = set.Minimums[c];
                    }
                    if (maximums[j] < set.Maximums[c])
                    {
                        maximums[j] = set.Maximums[c];
                    }
                    if (maximums[j] - minimums[j] != 0)
                    {
                        zoom = h / (float)(maximums[j] - minimums[j]);
                    }
                    if (zoom > 100000)
                    {
                        zoom = 100000;
                    }
                    if (zoom == 0)
                    {
                        zoom = 1;
                    }
                    zooms[j] = zoom;
                }
            }
        }
        
        System.Threading.Thread.Sleep(1);

        this.plotView.BackColor = AppSettings.BackColor();
        Pen verticalGridPen = new Pen(AppSettings.GridColor(), 1);
        verticalGridPen.DashStyle = DashStyle.Dot;
        // The dotted grid has the plot edges, vertical lines every 40 px from x 100, and
        // horizontal lines every step px upward from the bottom edge.
        g.DrawLine(verticalGridPen, 60, 4, 60, h + 4);
        g.DrawLine(verticalGridPen, w + 60, 4, w + 60, h + 4);
        for (i = 100; i < w + 60; i += 40)
        {
            g.DrawLine(verticalGridPen, i, 4, i, h + 4);
        }
        Pen horizontalGridPen = new Pen(AppSettings.GridColor(), 1);
        horizontalGridPen.DashStyle = DashStyle.Dot;
        g.DrawLine(horizontalGridPen, 60, 4, w + 60, 4);
        g.DrawLine(horizontalGridPen, 60, h + 4, w + 60, h + 4);
        gridY = (int)(h + 4 - step);
        while (gridY > 4)
        {
            g.DrawLine(horizontalGridPen, 60, gridY, w + 60, gridY);
            gridY -= step;
        }
        verticalGridPen.Dispose();
        horizontalGridPen.Dispose();

        Font labelFont = AppSettings.SmallFont();
        int lineHeight = (int)g.MeasureString(ResourceStringTable.LoadString(-800773231), labelFont).Height;

        StringFormat alignment = new StringFormat();
        alignment.Alignment = StringAlignment.Far;

        // Each axis gets a column of labels at every grid row, with value = minimum + pixels above
        // the bottom / zoom; with minimum 0 and zoom 2, the row 40 px up reads 20.
        for (int f = 0; f < zooms.Count; f++)
        {
            SolidBrush brush = new SolidBrush(colors[f]);
            for (int labelY = (int)(h + 4); labelY > 4; labelY -= step)
            {
                String format = ResourceStringTable.LoadString(-800773204);
                double labelValue = (float)minimums[f] + ((h + 4) - labelY) / zooms[f];
                // Later tests override earlier ones, so the format is chosen by the largest
                // threshold the absolute value exceeds.
                if (Math.Abs(labelValue) > 10)
                {
                    format = ResourceStringTable.LoadString(-800773188);
                }
                if (Math.Abs(labelValue) > 100)
                {
                    format = ResourceStringTable.LoadString(-800773173);
                }
                if (Math.Abs(labelValue) > 1000)
                {
                    format = ResourceStringTable.LoadString(-800773159);
                }

                // Labels are right-aligned at x 58, and each further axis is raised 10 px so that
                // stacked labels stay apart.
                g.DrawString(string.Format(format, labelValue) + ResourceStringTable.LoadString(-800756651) + units[f], labelFont, brush, 58, labelY - f * 10, alignment);
            }
            brush.Dispose();
        }
        alignment.Dispose();

        Font font = AppSettings.HeaderFont();
        alignment = new StringFormat();
        alignment.Alignment = StringAlignment.Far;
        int legendY = 9;
        lineHeight = (int)g.MeasureString(ResourceStringTable.LoadString(-800770419), font).Height;
        // The legend lists the visible column names right-aligned at the plot's right edge, one
        // measured header-font line apart, starting at y 9.
        for (int c = 0; c < set.ColumnNames.Count; c++)
        {
            if (set.ColumnFlags[c][seriesIndex])
            {
                SolidBrush brush = new SolidBrush(AppSettings.PaletteColor(c));
                g.DrawString(set.ColumnNames[c], font, brush, (60 + w) - 3, legendY, alignment);
                legendY += lineHeight;
                brush.Dispose();
            }
        }
        alignment.Dispose();
        font = AppSettings.MediumFont();
        alignment = new StringFormat();
        alignment.Alignment = StringAlignment.Center;
        SolidBrush textBrush = new SolidBrush(AppSettings.TextColor());
        for (int c = 0; c < set.ColumnNames.Count; c++)
        {
            System.Threading.Thread.Sleep(1);
            if (set.ColumnFlags[c][seriesIndex])
            {
                Pen linePen = new Pen(AppSettings.PaletteColor(c), AppSettings.LineWidth());
                // Drawing starts at the scroll position, clamped to the record count, and covers
                // at most w / scale records.
                int start = scrollBar.Value;
                if (set.Records.Count < start)
                {
                    start = set.Records.Count;
                }
                float previousX = 60;
                float previousY = h + 4;
                // Starting one step left of 60 puts the first record exactly on the left edge
                // after the first increment.
                float x = 60 - scale;
                float y = h + 4;
                int pointCount = 0;
                float axisZoom = 1;
                decimal axisMinimum = set.Minimums[c];

                // Picks the zoom and minimum of this column's unit axis; 1 and the column's own
                // minimum are kept if no entry matches.
                for (int ui = 0; ui < units.Count; ui++)
                {
                    if (units[ui] == set.ColumnProtocols[c])
                    {
                        axisZoom = zooms[ui];
                        axisMinimum = minimums[ui];
                        break;
                    }
                }
                int nextLabelX = 100;
                for (int index = start; index < set.Records.Count && index < (start + (int)(w / scale)); index++)
                {
                    previousX = x;
                    previousY = y;
                    x = x + scale;
                    // Offsets by the shared axis minimum that the labels use.
                    y = h + 4 - (float)(set.Records[index].NumericValues[c] - axisMinimum) * axisZoom;
                    // The first point has no predecessor, so segments start from the second
                    // record.
                    if (pointCount > 0)
                    {
                        g.DrawLine(linePen, previousX, previousY, x, y);
                    }
                    // A time label is drawn each time the x position crosses the next 40 px mark,
                    // with the record's offset shown in seconds.
                    if (x >= nextLabelX && previousX < nextLabelX)
                    {
                        g.DrawString(string.Format(ResourceStringTable.LoadString(-800773173), (float)set.Records[index].Offset / 1000d), font, textBrush, x, h + 4 + 3, alignment);
                        nextLabelX = nextLabelX + 40;
                    }
                    // A non-empty note is drawn centred at the point's own position.
                    if (set.Records[index].Note != null && set.Records[index].Note.Length > 0)
                    {
                        g.DrawString(set.Records[index].Note, font, textBrush, x, y, alignment);
                    }

                    pointCount += 1;
                }
                linePen.Dispose();
            }
        }
        textBrush.Dispose();
        alignment.Dispose();
    }

    private void OnPlotPaint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        this.DrawChart(g);
    }
    private void OnPanelPaint(object sender, PaintEventArgs e)
    {
        // Any repaint of the panel forces the plot view to redraw as well.
        this.plotView.Invalidate();
    }
}
