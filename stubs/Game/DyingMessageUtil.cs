// Stand-in for the game's dying-message board (Assembly-CSharp): the points, the pointer and the drawn lines.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DyingMessageUtil : MonoBehaviour
{
    public static DyingMessageUtil instance;

    public MiniGameCursor cursor;
    /// <summary>Board points in cursor units.</summary>
    public GSPoint4[] converted_point_ = new GSPoint4[0];
    /// <summary>2 while a line start is chosen.</summary>
    public int stete_;
    public int linepoint_start_index_ = -1;
    /// <summary>Drawn lines as point-index pairs.</summary>
    public List<int[]> line_list_ = new List<int[]>();

    void Awake() { instance = this; }

    /// <summary>One frame of the board: move the pointer; Ok picks a line start or ends a line, Cancel removes the last line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void body_die_message()
    {
        cursor.Process();
        padCtrl pad = padCtrl.instance;
        if (pad.GetKeyDown(KeyType.Ok))
        {
            Vector3 p = cursor.cursor_position;
            int hit = MiniGameGSPoint4Hit.CheckHit(new GSRect((short)(p.x - 8f), (short)(p.y - 8f), 16, 16), converted_point_);
            if (hit < 0) return;
            if (stete_ == 2 && hit != linepoint_start_index_)
            {
                line_list_.Add(new[] { linepoint_start_index_, hit });
                stete_ = 1;
            }
            else
            {
                stete_ = 2;
                linepoint_start_index_ = hit;
            }
        }
        else if (pad.GetKeyDown(KeyType.Cancel))
        {
            if (stete_ == 2) stete_ = 1;
            else if (line_list_.Count > 0) line_list_.RemoveAt(line_list_.Count - 1);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end_die_message()
    {
        stete_ = 0;
        line_list_.Clear();
    }
}
