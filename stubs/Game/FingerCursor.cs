// Stand-in for the game's pointing finger over the video (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class FingerCursor : MonoBehaviour
{
    /// <summary>The finger's touch area; a slot it overlaps is the one pointed at.</summary>
    public RectTransform touch_rect;
    /// <summary>Where the finger may go, in its parent's units.</summary>
    public Rect MovableRange = new Rect(-960f, -540f, 1920f, 1080f);
    /// <summary>Right of this x the key guide covers the bottom of the video.</summary>
    public float movie_keyguide_scroll_limit = 600f;

    /// <summary>Slot under the touch area, or -1.</summary>
    public int GetCollidedNo()
    {
        MovieCollisionPlayer player = ConfrontWithMovie.instance.collision_player;
        var touch = new Vector3[4];
        var slot = new Vector3[4];
        touch_rect.GetWorldCorners(touch);
        for (int i = 0; i < player.Rects.Length; i++)
        {
            RectTransform rect = player.Rects[i];
            if (rect == null || !rect.gameObject.activeInHierarchy) continue;
            rect.GetWorldCorners(slot);
            if (touch[0].x < slot[2].x && slot[0].x < touch[2].x && touch[0].y < slot[2].y && slot[0].y < touch[2].y) return i;
        }
        return -1;
    }

    /// <summary>The left stick moves the finger inside MovableRange.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCursor()
    {
        Vector2 axis = padCtrl.instance.axis_pos_L;
        Vector3 p = transform.localPosition;
        p.x = Mathf.Clamp(p.x + axis.x * 8f, MovableRange.x, MovableRange.x + MovableRange.width);
        p.y = Mathf.Clamp(p.y + axis.y * 8f, MovableRange.y, MovableRange.y + MovableRange.height);
        transform.localPosition = p;
    }
}
