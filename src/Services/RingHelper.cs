/*
 * Turns a percentage into an arc geometry for a circular progress ring.
 */
using System.Globalization;
using System.Windows.Media;

namespace TorneNex.Services;

public static class RingHelper
{
    public static void Set(System.Windows.Shapes.Path path, double pct, double size = 76)
    {
        pct = Math.Clamp(pct, 0, 100);
        double r = size / 2 - 7, cx = size / 2, cy = size / 2;
        // Values under 0.5 draw nothing.
        if (pct < 0.5) { path.Data = Geometry.Empty; return; }
        double start = -Math.PI / 2;
        // The sweep is capped below 100 percent because an arc that ends at its own start draws
        // nothing. For size 76 the radius is 31, so 75 percent runs clockwise from (38,7) to
        // (7,38) with the large-arc flag set.
        double sweep = Math.Min(pct, 99.999) / 100 * Math.PI * 2;
        double x1 = cx + r * Math.Cos(start), y1 = cy + r * Math.Sin(start);
        double x2 = cx + r * Math.Cos(start + sweep), y2 = cy + r * Math.Sin(start + sweep);
        int large = sweep > Math.PI ? 1 : 0;
        // Invariant formatting keeps a dot as the decimal point, because path markup uses commas
        // between coordinates.
        var ic = CultureInfo.InvariantCulture;
        var g = $"M {x1.ToString("F2", ic)},{y1.ToString("F2", ic)} " +
                $"A {r.ToString("F2", ic)},{r.ToString("F2", ic)} 0 {large} 1 {x2.ToString("F2", ic)},{y2.ToString("F2", ic)}";
        path.Data = Geometry.Parse(g);
    }
}
