// Stand-in for the game's minigame pointer (Assembly-CSharp): the picture-pointing parts (area size, canvas, parent).
using UnityEngine;

public partial class MiniGameCursor : MonoBehaviour
{
    /// <summary>Size of the area the pointer moves in, in cursor units.</summary>
    public Vector2 cursor_area_size = new Vector2(1920f, 1080f);
    /// <summary>The canvas the pointer is drawn on.</summary>
    public Canvas canvas;
    /// <summary>The pointer's parent: screen points are mapped into it (cursor space, y up).</summary>
    RectTransform cursor_parent_;
}
