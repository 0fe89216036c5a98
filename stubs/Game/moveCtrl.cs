// Stand-in for the game's move-destination list (Assembly-CSharp): the places the player can go.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class moveCtrl : MonoBehaviour
{
    public class SelectPlate
    {
        public Text text_;
    }

    public bool is_play;
    public bool active;
    public bool select_animation_playing;
    int cursor_no_;
    int cursor_num_;
    List<SelectPlate> select_list_ = new List<SelectPlate>();

    /// <summary>Shows the picture of the destination under the cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void move_set_thumbnail_image()
    {
        cursor_no_ = Mathf.Clamp(cursor_no_, 0, Mathf.Max(0, cursor_num_ - 1));
    }

    /// <summary>Opens the list on entry <paramref name="in_cursor"/>; input opens at the key-wait store.</summary>
    public IEnumerator CoroutinePlay(int in_room, int in_cursor)
    {
        cursor_no_ = in_cursor;
        is_play = true;
        active = true;
        select_animation_playing = false;
        yield return null;
        float wait = systemCtrl.instance.key_wait;
        move_set_thumbnail_image();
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
                    cursor_no_ = (cursor_no_ + step + cursor_num_) % cursor_num_;
                    move_set_thumbnail_image();
                }
            }
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stop()
    {
        is_play = false;
        active = false;
    }
}
