// Stand-in for the game's main loop owner (Assembly-CSharp): only its active flag.
using UnityEngine;

public partial class GSMain : MonoBehaviour
{
    /// <summary>True while the main game loop runs.</summary>
    public static bool is_active_;

    void Awake() { is_active_ = true; }

    void OnDestroy() { is_active_ = false; }
}
