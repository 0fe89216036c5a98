// Stand-in for the game's court record list (Assembly-CSharp): singleton and open state.
using UnityEngine;

public partial class recordListCtrl : MonoBehaviour
{
    public static recordListCtrl instance;

    /// <summary>Whether the record list is shown.</summary>
    public bool is_open;

    void Awake()
    {
        instance = this;
    }
}
