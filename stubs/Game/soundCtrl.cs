// Stand-in for the game's sound effect player (Assembly-CSharp): clips named "se<number>", played once through an AudioSource.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class soundCtrl : MonoBehaviour
{
    public static soundCtrl instance;

    /// <summary>Sound effect volume chosen in the settings (0..1).</summary>
    public float option_set_se_rate = 1f;

    Dictionary<int, AudioClip> se_clip_cache_ = new Dictionary<int, AudioClip>();
    AudioSource se_source_;

    void Awake()
    {
        instance = this;
    }

    /// <summary>The clip of sound effect <paramref name="no"/>, made once per number. Non-public, as the plug-in expects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    AudioClip GetClipSE(int no)
    {
        AudioClip clip;
        if (!se_clip_cache_.TryGetValue(no, out clip) || clip == null)
        {
            clip = new AudioClip();
            clip.name = "se" + no;
            se_clip_cache_[no] = clip;
        }
        return clip;
    }

    /// <summary>Plays sound effect <paramref name="no"/> once at the settings' volume: the clip its sound record names, if it has one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySE(int no, bool flag)
    {
        soundData data = soundDataCtrl.get_sound_data(no);
        AudioClip clip = data != null ? GetClipData(data) : GetClipSE(no);
        if (se_source_ == null)
        {
            se_source_ = gameObject.AddComponent<AudioSource>();
            se_source_.playOnAwake = false;
        }
        se_source_.PlayOneShot(clip, option_set_se_rate * SoundDefine.GetVolume(clip));
    }
}
