// Stand-in for the game's minigame polygon helpers (Assembly-CSharp): scaling hit polygons and testing a cursor box.
using System.Collections.Generic;
using UnityEngine;

public static partial class MiniGameGSPoint4Hit
{
    /// <summary>Each corner becomes corner * scale + offset.</summary>
    public static IEnumerable<GSPoint4> ConvertPoint(GSPoint4[] pts, Vector2 offset, Vector2 scale)
    {
        var result = new GSPoint4[pts.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            GSPoint4 p = pts[i];
            result[i] = new GSPoint4(
                p.x0 * scale.x + offset.x, p.y0 * scale.y + offset.y,
                p.x1 * scale.x + offset.x, p.y1 * scale.y + offset.y,
                p.x2 * scale.x + offset.x, p.y2 * scale.y + offset.y,
                p.x3 * scale.x + offset.x, p.y3 * scale.y + offset.y);
        }
        return result;
    }

    /// <summary>Index of the first polygon the rectangle touches, or -1.</summary>
    public static int CheckHit(GSRect rect, GSPoint4[] pts)
    {
        for (int i = 0; i < pts.Length; i++)
            if (GSUtility.ObjHitCheck2(rect, pts[i])) return i;
        return -1;
    }
}
