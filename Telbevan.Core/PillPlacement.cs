using System;

namespace Telbevan.Core;

// A Math.Clamp(v, lo, hi) throws ArgumentException once hi < lo: Windows can
// report a work area or monitor rect smaller than the pill itself, so the
// unclamped form lets the pill's show path kill the UI thread. Here lo wins
// whenever the area is too small.
public static class PillPlacement
{
    public static (int Left, int Top) Clamp(int x, int y, int w, int h, int left, int top, int right, int bottom)
    {
        var maxX = right - w;
        var maxY = bottom - h;
        // For example, a 100-wide area and a 150-wide pill give maxX of -50, so x is pinned to
        // left and the pill overhangs the right edge.
        x = maxX < left ? left : Math.Clamp(x, left, maxX);
        y = maxY < top ? top : Math.Clamp(y, top, maxY);
        return (x, y);
    }
}
