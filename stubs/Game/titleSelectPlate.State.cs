// Stand-in for the game's vertical choice list (Assembly-CSharp): list state read by the menu readers.
using UnityEngine;

public partial class titleSelectPlate : MonoBehaviour
{
    /// <summary>The list moves with left and right (the stand-in's lists are vertical).</summary>
    bool is_horizontal_;
    /// <summary>The list moves with up and down.</summary>
    bool is_vertical_ = true;
    /// <summary>The list is the title menu that ends with the quit choice.</summary>
    public bool is_title_with_game_end;

    /// <summary>True while the list is still fading in.</summary>
    public bool is_play_animation { get { return is_cursor_ && alpha_ < 1f; } }
}
