// Stand-in for the game's video-tape confrontation (Assembly-CSharp): point at a spot of the tape and present it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ConfrontWithMovie : MonoBehaviour
{
    public static ConfrontWithMovie instance;

    public MovieController controller;
    /// <summary>The close-up view of a detail.</summary>
    public bool IsDetailing;
    public bool auto_play;
    public keyGuideBoard movie_guide;
    public FingerCursor cursor;
    public MovieCollisionPlayer collision_player;

    void Awake() { instance = this; }

    /// <summary>One frame of pointing (routine 29, step 1): move the finger; A presents, Y zooms in, B backs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sw_movie_thrust_main(SubWindow pwork)
    {
        cursor.UpdateCursor();
        collision_player.CollisionUpdate();
        padCtrl pad = padCtrl.instance;
        if (pad.GetKeyDown(KeyType.Ok)) sw_movie_thrust_a_button(pwork);
        else if (pad.GetKeyDown(KeyType.START)) sw_movie_thrust_y_button(pwork);
        else if (pad.GetKeyDown(KeyType.B)) sw_movie_thrust_b_button(pwork);
    }

    /// <summary>Back: leaves the close-up or the presentation and returns to pointing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sw_movie_thrust_b_button(SubWindow pwork)
    {
        IsDetailing = false;
        pwork.GetCurrentRoutine().r.no_1 = 1;
    }

    /// <summary>Close-up of the frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sw_movie_thrust_y_button(SubWindow pwork)
    {
        IsDetailing = true;
        pwork.GetCurrentRoutine().r.no_1 = 4;
    }

    /// <summary>Presents the spot under the finger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sw_movie_thrust_a_button(SubWindow pwork)
    {
        pwork.GetCurrentRoutine().r.no_1 = 3;
    }
}
