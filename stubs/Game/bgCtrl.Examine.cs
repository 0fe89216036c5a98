// Stand-in for the game's stage background (Assembly-CSharp): the examine/picture parts (scroll, slide, seal layers).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class bgCtrl : MonoBehaviour
{
    /// <summary>One overlay layer on the background (a note, tape, ...), found by id_.</summary>
    public class SealData
    {
        public bool active;
        public SpriteRenderer sprite_;
        public int id_;
    }

    /// <summary>Horizontal scroll of a two-screen background: 0 left half, 1920 right half.</summary>
    public float bg_pos_x;
    bool is_slider_;
    public bool is_slider { get { return is_slider_; } }
    List<SealData> seal_list_ = new List<SealData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSprite(int in_bg_no, bool in_reset_pos)
    {
        bg_no = in_bg_no;
        if (in_reset_pos) bg_pos_x = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSeal(int id, bool on)
    {
        foreach (SealData seal in seal_list_)
        {
            if (seal.id_ != id) continue;
            seal.active = on;
            if (seal.sprite_ != null) seal.sprite_.enabled = on;
        }
    }

    /// <summary>Slides to the other half over a few frames; ends with the one "is_slider_ = false".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutineSlider()
    {
        is_slider_ = true;
        float from = bg_pos_x;
        float to = bg_pos_x > 0f ? 0f : 1920f;
        for (int frame = 1; frame <= 8; frame++)
        {
            bg_pos_x = Mathf.Lerp(from, to, frame / 8f);
            yield return null;
        }
        is_slider_ = false;
    }
}
