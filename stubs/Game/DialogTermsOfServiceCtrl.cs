// Stand-in for the game's terms-of-service dialog with two choices (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class DialogTermsOfServiceCtrl : MonoBehaviour
{
    /// <summary>One choice button.</summary>
    public partial class SelectItem
    {
        public Text text_;
    }

    public List<SelectItem> select_list_ = new List<SelectItem>();
    public Text message_text_;
    public int cursor_no_;
    public bool is_cursor_;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void playCursor()
    {
        is_cursor_ = true;
        StartCoroutine(CoroutineCursor());
    }

    /// <summary>
    /// Stores cursor_no_ exactly four times: left and right moves first (the two the accessibility
    /// transpiler announces), then a clamp to the last choice and the reset when the cursor stops.
    /// </summary>
    IEnumerator CoroutineCursor()
    {
        while (is_cursor_)
        {
            yield return null;
            if (Input.GetKeyDown(KeyCode.LeftArrow)) cursor_no_ = 0;
            else if (Input.GetKeyDown(KeyCode.RightArrow)) cursor_no_ = 1;
            else if (cursor_no_ >= select_list_.Count) cursor_no_ = select_list_.Count - 1;
        }
        cursor_no_ = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TouchSelect(int no)
    {
        cursor_no_ = no;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stopCursor()
    {
        is_cursor_ = false;
    }
}
