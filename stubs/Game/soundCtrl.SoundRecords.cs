// Stand-in for the game's sound effect player (Assembly-CSharp): the clips named by sound records.
using System.Collections.Generic;
using UnityEngine;

public partial class soundCtrl : MonoBehaviour
{
    Dictionary<string, AudioClip> data_clip_cache_ = new Dictionary<string, AudioClip>();

    /// <summary>The clip a sound record names (its file name under its path), made once per file.</summary>
    AudioClip GetClipData(soundData data)
    {
        AudioClip clip;
        if (!data_clip_cache_.TryGetValue(data.path + data.name, out clip) || clip == null)
        {
            clip = new AudioClip();
            clip.name = data.name;
            data_clip_cache_[data.path + data.name] = clip;
        }
        return clip;
    }
}
