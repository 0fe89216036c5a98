// Stand-in for the game's investigation command menu (Assembly-CSharp): a vertical list of commands.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class tanteiMenu : MonoBehaviour
{
    public class SelectPlate
    {
        public bool active;
        public Text text_;
    }

    public bool is_play;
    public bool active;
    public bool select_animation_playing;
    public int cursor_no;
    /// <summary>Which command set is shown (the argument of CoroutinePlay).</summary>
    public int setting;
    List<SelectPlate> select_list_ = new List<SelectPlate>();
    int cursor_num_;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCursorPos()
    {
        cursor_no = Mathf.Clamp(cursor_no, 0, Mathf.Max(0, cursor_num_ - 1));
    }

    /// <summary>Opens the menu; input opens at the key-wait store; up/down move the cursor.</summary>
    public IEnumerator CoroutinePlay(int in_setting)
    {
        setting = in_setting;
        is_play = true;
        active = true;
        select_animation_playing = false;
        yield return null;
        float wait = systemCtrl.instance.key_wait;
        UpdateCursorPos();
        while (wait > 0f)
        {
            wait -= Time.deltaTime;
            yield return null;
        }
        while (is_play)
        {
            padCtrl pad = padCtrl.instance;
            if (pad != null && cursor_num_ > 0)
            {
                int step = (pad.GetKeyDown(KeyType.DOWN) ? 1 : 0) - (pad.GetKeyDown(KeyType.UP) ? 1 : 0);
                if (step != 0)
                {
                    cursor_no = (cursor_no + step + cursor_num_) % cursor_num_;
                    UpdateCursorPos();
                }
            }
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stop()
    {
        is_play = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void close()
    {
        is_play = false;
        active = false;
    }
}
