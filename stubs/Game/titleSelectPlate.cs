// Stand-in for the game's vertical choice list on the title screen and in dialogs (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class titleSelectPlate : MonoBehaviour
{
    /// <summary>One choice of the list.</summary>
    public partial class SelectPlate
    {
        public bool active;
        public Text text_;
    }

    public List<SelectPlate> select_list_ = new List<SelectPlate>();
    /// <summary>Root object of the list's visuals.</summary>
    public GameObject body_;
    /// <summary>Index in select_list_ of logical choice 0.</summary>
    public int index_offset_;
    /// <summary>Index in select_list_ of the choice the cursor sits on.</summary>
    public int current_cursor_idx_;

    int cursor_no_;
    bool is_cursor_;
    Coroutine cursor_routine_;
    bool body_active_value_;
    float alpha_ = 1f;

    /// <summary>Logical index of the focused choice.</summary>
    public int cursor_no { get { return cursor_no_; } }

    /// <summary>Whether the list is shown.</summary>
    public bool body_active
    {
        get { return body_active_value_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            body_active_value_ = value;
            if (body_ != null) body_.SetActive(value);
        }
    }

    /// <summary>(Re)builds the list with one Text per choice; the list stays hidden until playCursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void mainTitleInit(string[] choices)
    {
        if (body_ == null)
        {
            body_ = new GameObject("body");
            body_.transform.SetParent(transform, false);
            body_.SetActive(false);
        }
        foreach (SelectPlate old in select_list_) if (old.text_ != null) Destroy(old.text_.gameObject);
        select_list_.Clear();
        for (int i = 0; i < choices.Length; i++)
        {
            var item = new GameObject("select_" + i, typeof(Text));
            item.transform.SetParent(body_.transform, false);
            Text text = item.GetComponent<Text>();
            text.text = choices[i];
            select_list_.Add(new SelectPlate { active = true, text_ = text });
        }
        index_offset_ = 0;
        cursor_no_ = 0;
        current_cursor_idx_ = index_offset_;
    }

    /// <summary>Shows the list with the cursor on choice <paramref name="start"/> and starts reading input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void playCursor(int start)
    {
        cursor_no_ = start;
        current_cursor_idx_ = start + index_offset_;
        is_cursor_ = true;
        if (cursor_routine_ != null) StopCoroutine(cursor_routine_);
        cursor_routine_ = StartCoroutine(CoroutineCursor());
    }

    /// <summary>
    /// Shows the body (the one body_active store), fades in for a frame and ends the fade with the one
    /// setAlpha(1f) call, then moves the cursor with up and down until stopped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator CoroutineCursor()
    {
        alpha_ = 0f;
        body_active = true;
        yield return null;
        setAlpha(1f);
        while (is_cursor_)
        {
            yield return null;
            padCtrl pad = padCtrl.instance;
            int count = select_list_.Count - index_offset_;
            if (pad == null || count <= 0) continue;
            if (pad.GetKeyDown(KeyType.UP)) cursor_no_ = (cursor_no_ + count - 1) % count;
            else if (pad.GetKeyDown(KeyType.DOWN)) cursor_no_ = (cursor_no_ + 1) % count;
            else continue;
            updateCursorPosition(cursor_no_ + index_offset_);
        }
    }

    /// <summary>Moves the cursor to list index <paramref name="idx"/>; cursor_no is set first, then the one store of the index, only when it changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateCursorPosition(int idx)
    {
        if (current_cursor_idx_ != idx)
        {
            cursor_no_ = idx - index_offset_;
            current_cursor_idx_ = idx;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setAlpha(float alpha)
    {
        alpha_ = alpha;
    }

    /// <summary>Stops reading input; the list stays shown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stopCursor()
    {
        is_cursor_ = false;
    }

    /// <summary>Shows the list again without a cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void playEnable()
    {
        is_cursor_ = false;
        if (body_ != null) body_.SetActive(true);
    }

    /// <summary>Stops the cursor and hides the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void End()
    {
        is_cursor_ = false;
        body_active = false;
    }
}
