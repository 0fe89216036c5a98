// Stand-in for the game's health gauge (Assembly-CSharp): ten blue segments that slide in and drop on damage.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class lifeGaugeCtrl : MonoBehaviour
{
    public static lifeGaugeCtrl instance;

    /// <summary>Segments left (0..10) and segments one ReduceRest takes.</summary>
    public int rest_ = 10;
    public int damage_ = 2;
    /// <summary>True once the gauge has slid to its shown place.</summary>
    bool to_active_pos_;
    List<AssetBundleSprite> gauge_blue_ = new List<AssetBundleSprite>();
    bool body_active_;
    bool gauge_active_;

    public bool body_active
    {
        get { return body_active_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { body_active_ = value; }
    }

    public bool gauge_active
    {
        get { return gauge_active_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { gauge_active_ = value; }
    }

    void Awake()
    {
        instance = this;
        for (int i = 0; i < 10; i++)
        {
            AssetBundleSprite segment = StandInSprite.Make(transform, "gauge_blue_" + i, "/GS1/etc/", "gauge");
            segment.spriteNo(1);
            gauge_blue_.Add(segment);
        }
        UpdateRest();
    }

    /// <summary>Shows one blue segment per rest_.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRest()
    {
        for (int i = 0; i < gauge_blue_.Count; i++) gauge_blue_[i].active = i < rest_;
    }

    /// <summary>Shows (true) or hides the gauge at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GaugeMoveMoment(bool show)
    {
        body_active = show;
        gauge_active = show;
        to_active_pos_ = show;
        UpdateRest();
    }

    /// <summary>Slides the gauge in (true) or out over two frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutineGaugeMove(bool show)
    {
        body_active = true;
        gauge_active = true;
        to_active_pos_ = false;
        yield return null;
        yield return null;
        to_active_pos_ = show;
        gauge_active = show;
        body_active = show;
        UpdateRest();
    }

    /// <summary>Takes damage_ segments.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ReduceRest()
    {
        yield return null;
        rest_ = Mathf.Max(0, rest_ - damage_);
        UpdateRest();
        yield return null;
    }
}
