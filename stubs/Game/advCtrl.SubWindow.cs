// Stand-in for the game's story (adventure) screen controller (Assembly-CSharp): its sub window.
using UnityEngine;

public partial class advCtrl : MonoBehaviour
{
    /// <summary>The sub window that runs the investigation and mini-game routines.</summary>
    public SubWindow sub_window_ = new SubWindow();
}
