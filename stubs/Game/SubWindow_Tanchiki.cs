// Stand-in for the game's detector sub-window routines (Assembly-CSharp).
using System.Runtime.CompilerServices;

public partial class SubWindow_Tanchiki
{
    /// <summary>One frame of the detector: move the pointer, then test it against the targets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Main(SubWindow sw)
    {
        TanchikiMiniGame game = TanchikiMiniGame.instance;
        if (game == null) return;
        game.cursor_.Process();
        game.hit_check();
    }

    /// <summary>The detector slides in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Appear(SubWindow sw)
    {
        sw.busy_ = 0;
    }

    /// <summary>The background scrolls to its other half.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Scroll(SubWindow sw)
    {
        sw.busy_ = 0;
    }

    /// <summary>Back from a message to the detector.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Back(SubWindow sw)
    {
        sw.busy_ = 0;
    }
}
