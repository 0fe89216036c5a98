// Stand-in for the game's geometry helpers (Assembly-CSharp): the rectangle-against-polygon hit test.

public static partial class GSUtility
{
    /// <summary>True when the rectangle and the four-corner polygon overlap (touching counts).</summary>
    public static bool ObjHitCheck2(GSRect rect, GSPoint4 poly)
    {
        float left = rect.x, top = rect.y, right = rect.x + rect.w, bottom = rect.y + rect.h;
        float[] px = { poly.x0, poly.x1, poly.x2, poly.x3 };
        float[] py = { poly.y0, poly.y1, poly.y2, poly.y3 };
        for (int i = 0; i < 4; i++)
            if (px[i] >= left && px[i] <= right && py[i] >= top && py[i] <= bottom) return true;
        float[] rx = { left, right, right, left };
        float[] ry = { top, top, bottom, bottom };
        for (int i = 0; i < 4; i++)
            if (Inside(px, py, rx[i], ry[i])) return true;
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                if (Cross(px[i], py[i], px[(i + 1) % 4], py[(i + 1) % 4], rx[j], ry[j], rx[(j + 1) % 4], ry[(j + 1) % 4])) return true;
        return false;
    }

    static bool Inside(float[] px, float[] py, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = 3; i < 4; j = i++)
            if ((py[i] > y) != (py[j] > y) && x < (px[j] - px[i]) * (y - py[i]) / (py[j] - py[i]) + px[i]) inside = !inside;
        return inside;
    }

    static bool Cross(float ax, float ay, float bx, float by, float cx, float cy, float dx, float dy)
    {
        float d1 = Side(cx, cy, dx, dy, ax, ay), d2 = Side(cx, cy, dx, dy, bx, by);
        float d3 = Side(ax, ay, bx, by, cx, cy), d4 = Side(ax, ay, bx, by, dx, dy);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    static float Side(float ax, float ay, float bx, float by, float px, float py)
    {
        return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
    }
}
