// Stand-in for the game's animation player (Assembly-CSharp): plays numbered animations on numbered objects.
using UnityEngine;

public partial class AnimationSystem : MonoBehaviour
{
    public static AnimationSystem Instance;

    /// <summary>The character id currently idling on screen (the talk partner).</summary>
    public int IdlingCharacterMasked { get; set; }

    void Awake() { Instance = this; }

    /// <summary>Starts animation <paramref name="animation_no"/> on object <paramref name="object_foa"/> and returns it.</summary>
    public AnimationObject PlayObject(int object_foa, int sort_order, int animation_no)
    {
        GameObject go = new GameObject("anim" + object_foa);
        go.transform.SetParent(transform, false);
        AnimationObject obj = go.AddComponent<AnimationObject>();
        obj.ObjectFOA = object_foa;
        obj.PlayingAnimationName = "anim" + animation_no.ToString("000");
        obj.IsPlaying = true;
        return obj;
    }
}
