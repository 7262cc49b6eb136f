// Stand-in for the ScottPlot.WPF package, version 4 (not served here): a plain plot that draws its signals as lines
// within the axis limits. Axis lines, ticks, labels and grid styles are kept as settings only; it is not a renderer.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ScottPlot
{
    public enum LineStyle
    {
        Solid,
    }

    /// <summary>
    /// A line of evenly spaced values
    /// </summary>
    public class SignalPlot
    {
        public double[] Ys { get; }
        public System.Drawing.Color Color { get; }
        public double LineWidth { get; set; } = 1;

        public SignalPlot(double[] ys, System.Drawing.Color color)
        {
            Ys = ys;
            Color = color;
        }
    }

    /// <summary>
    /// The settings of one axis
    /// </summary>
    public class Axis
    {
        public bool LineVisible { get; private set; } = true;
        public bool TicksVisible { get; private set; } = true;
        public bool GridVisible { get; private set; } = true;
        public string LabelText { get; private set; } = string.Empty;

        public void Line(bool visible)
        {
            LineVisible = visible;
        }

        public void Ticks(bool visible)
        {
            TicksVisible = visible;
        }

        public void Grid(bool visible)
        {
            GridVisible = visible;
        }

        public void Label(string label)
        {
            LabelText = label;
        }
    }

    /// <summary>
    /// The signals and axes of a plot
    /// </summary>
    public class Plot
    {
        public Axis XAxis { get; } = new Axis();
        public Axis YAxis { get; } = new Axis();
        public Axis XAxis2 { get; } = new Axis();
        public Axis YAxis2 { get; } = new Axis();
        public List<SignalPlot> Signals { get; } = new List<SignalPlot>();
        public double? XMin { get; private set; }
        public double? XMax { get; private set; }
        public double? YMin { get; private set; }
        public double? YMax { get; private set; }
        public System.Drawing.Color GridColor { get; private set; } = System.Drawing.Color.LightGray;
        public LineStyle GridLineStyle { get; private set; } = LineStyle.Solid;

        public void Clear()
        {
            Signals.Clear();
        }

        public void SetAxisLimits(double? xMin = null, double? xMax = null, double? yMin = null, double? yMax = null)
        {
            XMin = xMin ?? XMin;
            XMax = xMax ?? XMax;
            YMin = yMin ?? YMin;
            YMax = yMax ?? YMax;
        }

        public SignalPlot AddSignal(double[] ys, System.Drawing.Color? color = null)
        {
            // A signal given no colour is always blue here, unlike ScottPlot, which takes the next
            // colour of its palette.
            SignalPlot signal = new SignalPlot(ys, color ?? System.Drawing.Color.Blue);
            Signals.Add(signal);
            return signal;
        }

        public void Grid(System.Drawing.Color? color = null, LineStyle? lineStyle = null)
        {
            GridColor = color ?? GridColor;
            GridLineStyle = lineStyle ?? GridLineStyle;
        }
    }

    /// <summary>
    /// A WPF element showing a Plot
    /// </summary>
    public class WpfPlot : FrameworkElement
    {
        public Plot Plot { get; } = new Plot();

        /// <summary>
        /// Refresh only asks WPF to redraw and ignores lowQuality, and OnRender draws just signal
        /// lines, no axes, ticks, labels or grid, unlike ScottPlot, which renders all of these.
        /// </summary>
        public void Refresh(bool lowQuality = false)
        {
            InvalidateVisual();
        }

        public void Render(bool lowQuality = false)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            foreach (SignalPlot signal in Plot.Signals.Where(s => s.Ys.Length > 1))
            {
                double xMin = Plot.XMin ?? 0;
                double xMax = Plot.XMax ?? signal.Ys.Length - 1;
                // An unset limit falls back to this signal's own range, so each signal is scaled
                // alone, unlike ScottPlot's autoscale over all data.
                double yMin = Plot.YMin ?? signal.Ys.Min();
                double yMax = Plot.YMax ?? signal.Ys.Max();
                double xSpan = xMax > xMin ? xMax - xMin : 1;
                double ySpan = yMax > yMin ? yMax - yMin : 1;
                Pen pen = new Pen(new SolidColorBrush(Color.FromArgb(signal.Color.A, signal.Color.R, signal.Color.G, signal.Color.B)), signal.LineWidth);
                for (int i = 1; i < signal.Ys.Length; i++)
                {
                    Point from = new Point((i - 1 - xMin) / xSpan * width, height - (signal.Ys[i - 1] - yMin) / ySpan * height);
                    Point to = new Point((i - xMin) / xSpan * width, height - (signal.Ys[i] - yMin) / ySpan * height);
                    drawingContext.DrawLine(pen, from, to);
                }
            }
        }
    }
}
