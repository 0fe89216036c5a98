// Stand-in for the game's examine sub-window routine (Assembly-CSharp): the hit test of the examine cursor.
using System.Runtime.CompilerServices;

public partial class SubWindow_Inspect
{
    public struct RECT
    {
        public int x, y, w, h;
        public RECT(int x, int y, int w, int h) { this.x = x; this.y = y; this.w = w; this.h = h; }
    }

    public struct POINT4
    {
        public int x0, y0, x1, y1, x2, y2, x3, y3;
        public POINT4(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3)
        {
            this.x0 = x0; this.y0 = y0; this.x1 = x1; this.y1 = y1;
            this.x2 = x2; this.y2 = y2; this.x3 = x3; this.y3 = y3;
        }
    }

    /// <summary>True when the probe rectangle overlaps the polygon's bounding box.</summary>
    static bool ObjHitCheck2(RECT rect, POINT4 pt)
    {
        int left = System.Math.Min(System.Math.Min(pt.x0, pt.x1), System.Math.Min(pt.x2, pt.x3));
        int right = System.Math.Max(System.Math.Max(pt.x0, pt.x1), System.Math.Max(pt.x2, pt.x3));
        int top = System.Math.Min(System.Math.Min(pt.y0, pt.y1), System.Math.Min(pt.y2, pt.y3));
        int bottom = System.Math.Max(System.Math.Max(pt.y0, pt.y1), System.Math.Max(pt.y2, pt.y3));
        return rect.x <= right && rect.x + rect.w > left && rect.y <= bottom && rect.y + rect.h > top;
    }

    /// <summary>
    /// Returns the message of the examine region under the cursor (0 when none). The cursor is read once
    /// through inspectCtrl.instance.pos_x and once through pos_y; a region's message is read only on a hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint finger_pos_check(bool inspect_check)
    {
        float x = inspectCtrl.instance.pos_x;
        float y = inspectCtrl.instance.pos_y;
        INSPECT_DATA[] table = GSStatic.inspect_data_;
        if (table == null || bgCtrl.instance == null) return 0;
        int px = (int)(x + bgCtrl.instance.bg_pos_x + 960f);
        int py = (int)(540f - y);
        GlobalWork global = GSStatic.global_work_;
        RECT rect = global != null && global.title == TitleId.TITLE_GS1 && global.scenario >= 17
            ? new RECT(px - 3, py - 3, 6, 6) : new RECT(px, py, 4, 16);
        for (int i = 0; i < table.Length; i++)
        {
            INSPECT_DATA data = table[i];
            if (data.place == uint.MaxValue) break;
            if (data.place == 254u) continue;
            if (ObjHitCheck2(rect, new POINT4(data.x0, data.y0, data.x1, data.y1, data.x2, data.y2, data.x3, data.y3)))
            {
                return data.message;
            }
        }
        return 0;
    }
}
