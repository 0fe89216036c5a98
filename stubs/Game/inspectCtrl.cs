// Stand-in for the game's examine-mode cursor (Assembly-CSharp): free cursor over the background, hit marks, exit.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class inspectCtrl : MonoBehaviour
{
    static inspectCtrl instance_;
    public static inspectCtrl instance { get { return instance_; } }

    float pos_x_;
    float pos_y_;
    public float pos_x { get { return pos_x_; } }
    public float pos_y { get { return pos_y_; } }

    public bool is_play;
    bool active_;
    public bool active
    {
        get { return active_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { active_ = value; }
    }
    public bool select_animation_playing_;
    public bool select_animation_playing { get { return select_animation_playing_; } }
    /// <summary>Cursor sprite: frame 0 nothing, 1 a region, 3 an examined region.</summary>
    public AssetBundleSprite cursor_;

    void Awake() { instance_ = this; }

    public void SetCursorPos(float x, float y)
    {
        pos_x_ = x;
        pos_y_ = y;
    }

    /// <summary>Updates the cursor frame from the region under the cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Set_InspectCursor()
    {
        uint message = SubWindow_Inspect.finger_pos_check(true);
        int frame = message == 0 ? 0 : GSFlag.Check(GSFlag.EXAMINED, message) ? 3 : 1;
        if (cursor_ != null && cursor_.sprite_renderer_ != null && cursor_.sprite_data_ != null)
        {
            cursor_.sprite_renderer_.sprite = cursor_.sprite_data_[frame];
        }
    }

    /// <summary>
    /// Opens the cursor: input opens at the key-wait store; the cursor moves with the direction keys;
    /// OK starts the selection (the one "select_animation_playing_ = true").
    /// </summary>
    public IEnumerator CoroutinePlay()
    {
        is_play = true;
        active = true;
        select_animation_playing_ = false;
        Set_InspectCursor();
        yield return null;
        float wait = systemCtrl.instance.key_wait;
        while (wait > 0f)
        {
            wait -= Time.deltaTime;
            yield return null;
        }
        while (is_play)
        {
            padCtrl pad = padCtrl.instance;
            if (pad != null)
            {
                float dx = (pad.GetKey(KeyType.RIGHT, 2) ? 8f : 0f) - (pad.GetKey(KeyType.LEFT, 2) ? 8f : 0f);
                float dy = (pad.GetKey(KeyType.UP, 2) ? 8f : 0f) - (pad.GetKey(KeyType.DOWN, 2) ? 8f : 0f);
                if (dx != 0f || dy != 0f)
                {
                    SetCursorPos(Mathf.Clamp(pos_x_ + dx, -928f, 928f), Mathf.Clamp(pos_y_ + dy, -508f, 508f));
                    Set_InspectCursor();
                }
                if (pad.GetKeyDown(KeyType.OK))
                {
                    break;
                }
            }
            yield return null;
        }
        if (is_play)
        {
            select_animation_playing_ = true;
            uint message = SubWindow_Inspect.finger_pos_check(true);
            if (message != 0) GSFlag.Set(GSFlag.EXAMINED, message, 1);
            yield return null;
            select_animation_playing_ = false;
            is_play = false;
            active = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stop()
    {
        is_play = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end()
    {
        is_play = false;
        active = false;
    }

    static byte GS1_sw_inspect_main_CheckHitMessage(short message) { return (byte)(message != 0 ? 1 : 0); }
    static byte GS2_sw_inspect_main_CheckHitMessage(short message) { return (byte)(message != 0 ? 1 : 0); }
    static byte GS3_sw_inspect_main_CheckHitMessage(short message) { return (byte)(message != 0 ? 1 : 0); }
}
