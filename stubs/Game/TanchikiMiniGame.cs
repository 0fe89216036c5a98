// Stand-in for the game's detector minigame (Assembly-CSharp): a pointer that beeps over hidden targets.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TanchikiMiniGame : MonoBehaviour
{
    public static TanchikiMiniGame instance;
    /// <summary>Target polygons in cursor units; the last row closes the table and is never a target.</summary>
    public static GSPoint4[] find_target =
    {
        new GSPoint4(300, 200, 420, 200, 420, 320, 300, 320),
        new GSPoint4(900, 500, 1020, 500, 1020, 620, 900, 620),
        new GSPoint4(1500, 300, 1620, 300, 1620, 420, 1500, 420),
        new GSPoint4(0, 0, 0, 0, 0, 0, 0, 0),
    };

    public MiniGameCursor cursor_;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void init()
    {
        instance = this;
    }

    /// <summary>Index of the target under the pointer (a 4 by 4 box), or -1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int hit_check()
    {
        Vector3 p = cursor_.cursor_position;
        return MiniGameGSPoint4Hit.CheckHit(new GSRect((short)p.x, (short)p.y, 4, 4), find_target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end()
    {
        if (instance == this) instance = null;
    }
}
