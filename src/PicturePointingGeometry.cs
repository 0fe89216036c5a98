/*
 * Hit-tests a point against rectangular picture areas, finds a point inside an area that resolves
 * to that same area, and steps an index through a list with wrap-around. FindAnchor depends on
 * Hit, so it accepts an anchor only where Hit would pick that area over any overlapping one.
 */
using System;
using System.Collections.Generic;

namespace Soltaza.Accessibility.Ui {
internal sealed class PicturePointingArea {
    internal float Left, Top, Right, Bottom, X, Y;
    internal bool Dynamic;
    internal bool Contains(float x, float y) { return x >= Left && x < Right && y >= Top && y < Bottom; }
}

internal static class PicturePointingGeometry {
    internal static int Hit(IList<PicturePointingArea> areas, float x, float y) {
        int result = -1;
        float area = float.MaxValue;
        for (int i = 0; i < areas.Count; i++) {
            var candidate = areas[i]; if (!candidate.Contains(x, y)) continue;
            float candidateArea = (candidate.Right - candidate.Left) * (candidate.Bottom - candidate.Top);
            // Dynamic areas beat static ones whatever their size. Within the same kind the smaller
            // area wins, and equal sizes keep the earlier index. For example, a static 100x100
            // area and a dynamic 200x200 area both containing the point yield the dynamic one.
            if (result < 0 || (candidate.Dynamic && !areas[result].Dynamic) || (candidate.Dynamic == areas[result].Dynamic && candidateArea < area)) { result = i; area = candidateArea; }
        }
        return result;
    }
    internal static bool Within(float x, float y, float left, float top, float right, float bottom, float excludeX, float excludeY) {
        // Bounds are inclusive here, unlike Contains. Unless both exclude values are zero, the
        // corner where x exceeds excludeX and y exceeds excludeY is rejected.
        return x >= left && x <= right && y >= top && y <= bottom && ((excludeX == 0f && excludeY == 0f) || x <= excludeX || y <= excludeY);
    }
    internal static bool FindAnchor(IList<PicturePointingArea> areas, int index, Func<float, float, bool> allowed, out float x, out float y) {
        var area = areas[index]; x = area.X; y = area.Y;
        if (allowed(x, y) && Hit(areas, x, y) == index) return true;
        // Falls back to the centres of a 5x5 grid of cells, row by row. For example, i=7 gives
        // column 2 and row 1, which is 50% across and 30% down.
        for (int i = 0; i < 25; i++) {
            x = area.Left + (area.Right - area.Left) * ((i % 5) + .5f) / 5f;
            y = area.Top + (area.Bottom - area.Top) * ((i / 5) + .5f) / 5f;
            if (allowed(x, y) && Hit(areas, x, y) == index) return true;
        }
        return false;
    }
    internal static int Next(int current, int count, int direction) {
        if (count <= 0 || direction == 0) return -1;
        // With no current index, forward starts at 0 and backward at count-1. For example, current
        // -1, direction -1 and count 3 give (0-1+3)%3 = 2.
        if (current < 0) current = direction > 0 ? -1 : 0;
        return (current + (direction > 0 ? 1 : -1) + count) % count;
    }
}
}
