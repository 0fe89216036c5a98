// Stand-in for the game's automatic story-play controller (Assembly-CSharp).
using UnityEngine;

public partial class autoPlayCtrl : MonoBehaviour
{
    public static autoPlayCtrl instance;
    /// <summary>True while the story plays itself (story mode).</summary>
    public bool story_mode_;

    void Awake() { instance = this; }

    public bool isStoryMode() { return story_mode_; }
}
