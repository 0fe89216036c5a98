// Stand-in for the game's luminol spray minigame (Assembly-CSharp): a cursor over the scene and the hidden stains.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class luminolMiniGame : MonoBehaviour
{
    public static luminolMiniGame instance;

    public bool is_end;
    /// <summary>Stain polygons in cursor units, one per row of expl_ck_data_.</summary>
    public List<GSPoint4> converted_point_ = new List<GSPoint4>();

    public luminolState state;
    public Vector3 cursor_position_;
    /// <summary>Size of the sprayable area in cursor units.</summary>
    public Vector2 body_size = new Vector2(1920f, 1080f);
    public RectTransform icon_;
    public Transform body_;
    public List<luminolTable> expl_ck_data_ = new List<luminolTable>();
    public List<luminolBloodstain> active_blood_ = new List<luminolBloodstain>();
    /// <summary>Stain being shown in the Result and Acquired phases.</summary>
    public int acquired_index_ = -1;

    /// <summary>Sprays a stain needs before it is revealed.</summary>
    const int reveal_sprays_ = 3;
    /// <summary>Pointer speed per frame at full stick.</summary>
    const float speed_ = 8f;

    void Awake() { instance = this; }

    /// <summary>
    /// Decide: the left stick moves the pointer over the body, Ok sprays the stain under it (the stain is revealed
    /// at the third spray). Result: the look button (AUTO_MODE) looks at the revealed stain up close.
    /// </summary>
    void Update()
    {
        padCtrl pad = padCtrl.instance;
        if (is_end || pad == null) return;
        if (state == luminolState.Decide)
        {
            Vector2 axis = pad.axis_pos_L;
            if (axis.x != 0f || axis.y != 0f)
            {
                cursor_position_.x = Mathf.Clamp(cursor_position_.x + axis.x * speed_, 0f, body_size.x);
                cursor_position_.y = Mathf.Clamp(cursor_position_.y - axis.y * speed_, 0f, body_size.y);
                UpdateCursorPosition();
            }
            if (pad.GetKeyDown(KeyType.Ok)) Spray();
        }
        else if (state == luminolState.Result && pad.GetKeyDown(KeyType.AUTO_MODE))
        {
            StartCoroutine(AcquiredAnimCoroutine());
        }
    }

    void Spray()
    {
        int hit = CheckHit();
        if (hit < 0) return;
        luminolBloodstain blood = active_blood_[hit];
        blood.AppearBlood();
        if (blood.discovery_count_ < reveal_sprays_) return;
        acquired_index_ = hit;
        StartCoroutine(AcquiredCoroutine());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        is_end = false;
        state = luminolState.Decide;
        acquired_index_ = -1;
        keyGuideCtrl.instance.open(keyGuideBase.Type.Direction);
        SetExplCkData();
        UpdateCursorPosition();
    }

    /// <summary>Takes the examine table of the current scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetExplCkData()
    {
        while (active_blood_.Count < expl_ck_data_.Count) active_blood_.Add(new luminolBloodstain());
    }

    /// <summary>Index of the stain under the cursor (a 4 by 4 box), or -1.</summary>
    private int CheckHit()
    {
        return MiniGameGSPoint4Hit.CheckHit(new GSRect((short)cursor_position_.x, (short)cursor_position_.y, 4, 4), converted_point_.ToArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCursorPosition()
    {
        if (icon_ != null) icon_.localPosition = new Vector3(cursor_position_.x, -cursor_position_.y, 0f);
    }

    /// <summary>Shows the stain found at acquired_index_.</summary>
    private IEnumerator AcquiredCoroutine()
    {
        state = luminolState.Result;
        active_blood_[acquired_index_].state_ = BloodstainState.Acquired;
        yield return null;
        BloodAnimEnd();
    }

    /// <summary>The reveal animation of the acquired stain has ended: the look guide shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BloodAnimEnd()
    {
        active_blood_[acquired_index_].state_ = BloodstainState.Finish;
        keyGuideCtrl.instance.open(keyGuideBase.Type.Y);
    }

    /// <summary>Looks at the revealed stain up close.</summary>
    private IEnumerator AcquiredAnimCoroutine()
    {
        state = luminolState.Acquired;
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndMiniGame()
    {
        is_end = true;
        state = luminolState.End;
    }
}
