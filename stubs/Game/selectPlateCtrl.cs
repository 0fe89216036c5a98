// Stand-in for the game's story choice plate (Assembly-CSharp): a list of made-up choices moved with the arrow keys.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class selectPlateCtrl : MonoBehaviour
{
    /// <summary>Who asked for the choices.</summary>
    public enum FromEntryRequest { NONE, TALK }

    /// <summary>One choice row.</summary>
    public partial class SelectPlate
    {
        public Text text_;
    }

    public static selectPlateCtrl instance;

    public List<SelectPlate> select_list_ = new List<SelectPlate>();
    /// <summary>Rows in use, counted from the top of select_list_.</summary>
    public int cursor_num_;
    public int cursor_no_;
    public bool is_end = true;
    public float alpha_;
    public TouchParameter touch_;
    int entry_no_;

    public bool body_active { get; set; }

    public int cursor_no { get { return cursor_no_; } }

    void Awake()
    {
        instance = this;
        foreach (string choice in new[] { "Press the witness", "Present evidence", "Say nothing" })
        {
            GameObject row = new GameObject("select_" + select_list_.Count);
            row.transform.SetParent(transform, false);
            Text text = row.AddComponent<Text>();
            text.text = choice;
            select_list_.Add(new SelectPlate { text_ = text });
        }
        cursor_num_ = select_list_.Count;
    }

    /// <summary>Shows the choices with the cursor on row cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void entryCursor(int cursor, FromEntryRequest request)
    {
        entry_no_ = cursor;
        is_end = false;
        body_active = true;
        StartCoroutine(CoroutineCursor());
    }

    /// <summary>
    /// Stores cursor_no_ exactly four times (entry, low clamp, high clamp, arrow move) and calls setAlpha exactly
    /// once (the fade-in); the accessibility transpiler counts both.
    /// </summary>
    IEnumerator CoroutineCursor()
    {
        cursor_no_ = entry_no_;
        if (cursor_no_ < 0) cursor_no_ = 0;
        if (cursor_no_ >= cursor_num_) cursor_no_ = cursor_num_ - 1;
        setAlpha(1f);
        while (!is_end)
        {
            yield return null;
            int move = Input.GetKeyDown(KeyCode.UpArrow) ? -1 : Input.GetKeyDown(KeyCode.DownArrow) ? 1 : 0;
            if (move != 0 && cursor_num_ > 0) cursor_no_ = (cursor_no_ + move + cursor_num_) % cursor_num_;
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
    public void TouchItem(TouchParameter parameter)
    {
        touch_ = parameter;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stopCursor()
    {
        is_end = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end()
    {
        is_end = true;
        body_active = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Terminate()
    {
        end();
    }
}
