using System.Windows.Forms;

/// <summary>
/// ChartPanel's drawing surface. The whole chart is drawn in its Paint handler, so it is double
/// buffered and redrawn on every resize.
/// </summary>
public sealed class PlotView : Control
{
    public PlotView()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }
}
