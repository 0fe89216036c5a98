// Stand-in for the game's stage background (Assembly-CSharp): the shown background number and its renderer.
using UnityEngine;

public partial class bgCtrl : MonoBehaviour
{
    public static bgCtrl instance;

    /// <summary>Background on the stage.</summary>
    public int bg_no;
    SpriteRenderer sprite_renderer_;

    void Awake()
    {
        instance = this;
        sprite_renderer_ = gameObject.AddComponent<SpriteRenderer>();
    }

    /// <summary>Bundle name of background bg ("bg000", "bg001", ...).</summary>
    public string GetBGName(int bg)
    {
        return "bg" + bg.ToString("000");
    }
}
