// Stand-in for the game's screen-fade controller (Assembly-CSharp).
using UnityEngine;

public partial class fadeCtrl : MonoBehaviour
{
    /// <summary>NONE means no fade is running.</summary>
    public enum Status { NONE, FADE_IN, FADE_OUT }

    public static fadeCtrl instance;
    public Status status;

    void Awake() { instance = this; }
}
