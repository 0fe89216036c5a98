// Stand-in for the game's system controller singleton (Assembly-CSharp).

public partial class systemCtrl : UnityEngine.MonoBehaviour
{
    public static systemCtrl instance;

    /// <summary>Version of the release notes this build ships.</summary>
    public int release_note_ver = 1;

    void Awake()
    {
        instance = this;
    }
}
