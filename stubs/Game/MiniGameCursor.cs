// Stand-in for the game's minigame pointer (Assembly-CSharp): position in screen units (y grows downward) and its limits.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MiniGameCursor : MonoBehaviour
{
    public static MiniGameCursor instance;

    /// <summary>Pointer speed per frame at full stick.</summary>
    const float Speed = 8f;
    /// <summary>A nonzero point blocks the area right of and below it (the key-guide box).</summary>
    public Vector2 cursor_exception_limit;
    /// <summary>x and y are the minimum; width and height are the maximum coordinates, not sizes.</summary>
    private Rect cursor_limit_ = new Rect(0, 0, 1920, 1080);
    private Vector3 cursor_position_;

    void Awake() { instance = this; }

    public Vector3 cursor_position
    {
        get { return cursor_position_; }
        set { cursor_position_ = value; }
    }

    /// <summary>One frame of pointer input: moves with the left stick, stays inside the limits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Process()
    {
        padCtrl pad = padCtrl.instance;
        if (pad == null) return;
        Vector2 axis = pad.axis_pos_L;
        if (axis.x == 0f && axis.y == 0f) return;
        Vector3 p = cursor_position_;
        p.x = Mathf.Clamp(p.x + axis.x * Speed, cursor_limit_.x, cursor_limit_.width);
        p.y = Mathf.Clamp(p.y - axis.y * Speed, cursor_limit_.y, cursor_limit_.height);
        if (cursor_exception_limit != Vector2.zero && p.x > cursor_exception_limit.x && p.y > cursor_exception_limit.y)
        {
            if (cursor_position_.x <= cursor_exception_limit.x) p.x = cursor_exception_limit.x;
            else p.y = cursor_exception_limit.y;
        }
        cursor_position_ = p;
        UpdateCursorPosition();
    }

    /// <summary>Shows the pointer at the current position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCursorPosition()
    {
        transform.localPosition = new Vector3(cursor_position_.x, -cursor_position_.y, 0f);
    }
}
