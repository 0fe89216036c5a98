// Stand-in for the game's general vertical choice list (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class GeneralSelectPlateCtrl : MonoBehaviour
{
    /// <summary>One row of the list.</summary>
    public partial class SelectItem
    {
        public Text text_;
    }

    public List<SelectItem> select_list_ = new List<SelectItem>();
    public int cursor_no_;
    public bool is_end_;
    public float alpha_;

    public int cursor_no { get { return cursor_no_; } }

    /// <summary>Starts the list: the coroutine fades it in and moves the cursor with the arrow keys.</summary>
    public void playCursor(int start)
    {
        is_end_ = false;
        StartCoroutine(CoroutineCursor(start));
    }

    /// <summary>
    /// Stores cursor_no_ exactly four times (start, up, wrap to the bottom, down) and calls setAlpha exactly once
    /// (the fade-in); the accessibility transpiler counts both.
    /// </summary>
    IEnumerator CoroutineCursor(int start)
    {
        cursor_no_ = start;
        setAlpha(1f);
        while (!is_end_)
        {
            yield return null;
            int count = select_list_.Count;
            if (count == 0) continue;
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (cursor_no_ > 0) cursor_no_ = cursor_no_ - 1;
                else cursor_no_ = count - 1;
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow)) cursor_no_ = (cursor_no_ + 1) % count;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setAlpha(float alpha)
    {
        alpha_ = alpha;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCursorNo(int no)
    {
        cursor_no_ = no;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TouchItem(int no)
    {
        cursor_no_ = no;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stopCursor()
    {
        is_end_ = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end()
    {
        is_end_ = true;
        setAlpha(0f);
    }
}
