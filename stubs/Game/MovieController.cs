// Stand-in for the game's video player (Assembly-CSharp): frame-by-frame playback onto a RawImage.
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class MovieController : MonoBehaviour
{
    public enum PlayState { Stop, Play, Rewind }

    public bool is_play;
    /// <summary>Shows the current frame; its texture is named after the frame ("00042").</summary>
    public RawImage screen;
    public bool isPausing;
    /// <summary>Playback speed; above 1 is fast forward.</summary>
    public float speed_rate = 1f;
    private PlayState state_ = PlayState.Stop;
    private int frame_;

    public PlayState State { get { return state_; } }

    public int Frame
    {
        get { return frame_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            frame_ = value;
            if (screen != null && screen.texture != null) screen.texture.name = value.ToString("D5", CultureInfo.InvariantCulture);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(AssetBundle bundle)
    {
        is_play = true;
        isPausing = false;
        speed_rate = 1f;
        state_ = PlayState.Play;
        Frame = 1;
    }

    /// <summary>0 pauses, 1 plays, 2 rewinds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAutoPlayStatus(int status)
    {
        isPausing = status == 0;
        if (status != 0) state_ = status == 2 ? PlayState.Rewind : PlayState.Play;
    }

    /// <summary>Speed factor; 1 is normal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAutoPlaySpeed(int speed)
    {
        speed_rate = speed < 1 ? 1f : speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
        is_play = false;
        state_ = PlayState.Stop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear()
    {
        is_play = false;
        state_ = PlayState.Stop;
        frame_ = 0;
    }
}
