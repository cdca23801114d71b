/*
 * Draws a mirrored traffic chart in which both sample lists share one scale, set by the largest
 * value in either. Inbound fills upward from a center axis and outbound fills downward, with four
 * labeled grid lines, a zero mark and the elapsed text. Render recomputes the whole layout from
 * the current bounds each time. The local DrawArea turns one list into a closed filled shape.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Mac.Controls;

/// <summary>
/// A bits graph in the LibreNMS manner: inbound as a green area above the axis, outbound as a
/// blue area below it, with the bit/s scale and the elapsed time.
/// </summary>
public sealed class LibreNmsBitsChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> InboundSamplesProperty =
        AvaloniaProperty.Register<LibreNmsBitsChart, IReadOnlyList<double>?>(nameof(InboundSamples));

    public static readonly StyledProperty<IReadOnlyList<double>?> OutboundSamplesProperty =
        AvaloniaProperty.Register<LibreNmsBitsChart, IReadOnlyList<double>?>(nameof(OutboundSamples));

    public static readonly StyledProperty<string?> ElapsedTextProperty =
        AvaloniaProperty.Register<LibreNmsBitsChart, string?>(nameof(ElapsedText));

    private static readonly IBrush InBrush = new SolidColorBrush(Color.Parse("#8FBC3F"));
    private static readonly IBrush OutBrush = new SolidColorBrush(Color.Parse("#6A6EB5"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#64748B"));
    private static readonly IPen AxisPen = new Pen(new SolidColorBrush(Color.Parse("#94A3B8")), 1);
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.Parse("#E2E8F0")), 1);

    static LibreNmsBitsChart()
    {
        // A redraw follows only a change of value, so a caller that mutates a list in place and
        // sets the same instance again sees no update; it must assign a new list.
        AffectsRender<LibreNmsBitsChart>(InboundSamplesProperty, OutboundSamplesProperty, ElapsedTextProperty);
    }

    public IReadOnlyList<double>? InboundSamples
    {
        get => GetValue(InboundSamplesProperty);
        set => SetValue(InboundSamplesProperty, value);
    }

    public IReadOnlyList<double>? OutboundSamples
    {
        get => GetValue(OutboundSamplesProperty);
        set => SetValue(OutboundSamplesProperty, value);
    }

    public string? ElapsedText
    {
        get => GetValue(ElapsedTextProperty);
        set => SetValue(ElapsedTextProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Brushes.White, bounds);
        const double left = 64, top = 8, bottom = 22;
        // The left margin of 64 leaves room for the scale labels, 8 goes above and to the right,
        // and 22 below holds the elapsed text. Math.Max keeps the plot at least 1 pixel in each
        // direction, so a tiny control still renders.
        var plot = new Rect(left, top, Math.Max(1, bounds.Width - left - 8), Math.Max(1, bounds.Height - top - bottom));
        var axisY = plot.Y + plot.Height / 2;
        var inbound = InboundSamples ?? Array.Empty<double>();
        var outbound = OutboundSamples ?? Array.Empty<double>();
        // DefaultIfEmpty stops Max from throwing when both lists are empty, and the floor of 1
        // keeps the scale nonzero. For example, peaks of 1500 in and 4000 out give max 4000, so
        // the grid lines mark 2000 and 4000 on each side.
        var max = Math.Max(1, inbound.Concat(outbound).DefaultIfEmpty(0).Max());

        foreach (var f in new[] { -1.0, -0.5, 0.5, 1.0 })
        {
            // Screen y grows downward, so f = 1 lands on the plot's top edge and f = -1 on its
            // bottom edge; the lower half gets the minus sign in its label.
            var y = axisY - f * plot.Height / 2;
            context.DrawLine(GridPen, new Point(plot.X, y), new Point(plot.Right, y));
            Label(context, (f > 0 ? "" : "-") + TrafficViewModel.Rate(Math.Abs(f) * max), new Point(2, y - 7));
        }

        // Direction -1 draws inbound upward and 1 draws outbound downward. Both areas are drawn
        // before the axis line, so the axis stays visible on top.
        DrawArea(context, inbound, plot, axisY, -1, InBrush);
        DrawArea(context, outbound, plot, axisY, 1, OutBrush);
        context.DrawLine(AxisPen, new Point(plot.X, axisY), new Point(plot.Right, axisY));
        Label(context, "0", new Point(left - 14, axisY - 7));
        if (!string.IsNullOrEmpty(ElapsedText))
            Label(context, ElapsedText, new Point(plot.Right - 90, plot.Bottom + 4));

        void DrawArea(DrawingContext dc, IReadOnlyList<double> values, Rect area, double axis, int direction, IBrush brush)
        {
            // At least two samples are needed, because x divides by Count - 1.
            if (values.Count < 2)
                return;
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(area.X, axis), true);
                for (var i = 0; i < values.Count; i++)
                {
                    // Samples spread evenly across the full width: 3 samples over 200 pixels land
                    // at offsets 0, 100 and 200. A sample equal to max reaches exactly half the
                    // plot height.
                    var x = area.X + area.Width * i / (values.Count - 1);
                    g.LineTo(new Point(x, axis + direction * values[i] / max * area.Height / 2));
                }

                g.LineTo(new Point(area.Right, axis));
                g.EndFigure(true);
            }

            dc.DrawGeometry(brush, null, geometry);
        }
    }

    private static void Label(DrawingContext context, string text, Point at) =>
        context.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, 10, TextBrush), at);
}
