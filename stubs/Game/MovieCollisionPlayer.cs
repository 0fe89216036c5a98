// Stand-in for the game's video hit areas (Assembly-CSharp): four slots that follow the frame shown.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MovieCollisionPlayer : MonoBehaviour
{
    /// <summary>Frame the slots were last laid out for.</summary>
    public int previousFrame;
    /// <summary>The four hit slots; an inactive slot has nothing to point at.</summary>
    public RectTransform[] Rects = new RectTransform[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollisionUpdate()
    {
        ConfrontWithMovie owner = ConfrontWithMovie.instance;
        if (owner != null && owner.controller != null) previousFrame = owner.controller.Frame;
    }
}
