// Stand-in for the game's picture-pointing mini game (Assembly-CSharp): a free cursor over a picture.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PointMiniGame : MonoBehaviour
{
    public static PointMiniGame instance;
    public bool is_running;
    bool is_cursor_lock_;
    /// <summary>0 when no touch or drag is in progress.</summary>
    int touch_state_;

    void Awake() { instance = this; }

    /// <summary>Runs the mini game: the sub window becomes free ("busy_ = 0") when input opens.</summary>
    public IEnumerator MainCoroutine()
    {
        is_running = true;
        SubWindow window = advCtrl.instance.sub_window_;
        window.busy_ = 1;
        yield return null;
        window.busy_ = 0;
        while (is_running)
        {
            if (MiniGameCursor.instance != null) MiniGameCursor.instance.Process();
            yield return null;
        }
        ResetCursorKeyType();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCursorKeyType()
    {
        is_cursor_lock_ = false;
        touch_state_ = 0;
    }
}
