// Stand-in for one animated object of the game (Assembly-CSharp).
using UnityEngine;

public partial class AnimationObject : MonoBehaviour
{
    public int ObjectFOA { get; set; }
    public bool IsPlaying { get; set; }
    public string PlayingAnimationName { get; set; }

    public void Stop() { IsPlaying = false; }
}
