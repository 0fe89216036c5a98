// Stand-in for the game's system controller singleton (Assembly-CSharp): screen size, system camera and input delay.
using UnityEngine;

public partial class systemCtrl : MonoBehaviour
{
    public int ScreenWidth = 1920;
    public int ScreenHeight = 1080;
    /// <summary>Camera that draws the stage (backgrounds).</summary>
    public Camera system_camera;
    /// <summary>Seconds a screen waits after opening before it takes keys.</summary>
    public float key_wait { get; set; }
}
