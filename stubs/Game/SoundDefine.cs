// Stand-in for the game's per-clip volume table (Assembly-CSharp): every clip plays at full volume.
using UnityEngine;

public static partial class SoundDefine
{
    public static float GetVolume(AudioClip clip)
    {
        return 1f;
    }
}
