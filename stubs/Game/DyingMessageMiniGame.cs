// Stand-in for the game's dying-message minigame (Assembly-CSharp): join marker points on a board into a word.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DyingMessageMiniGame : MonoBehaviour
{
    /// <summary>0 ends the puzzle, 2 is the board, 3 a submitted answer.</summary>
    private enum SwDiemesProc { END, INIT, MAIN, CHECK, RESULT }

    public static DyingMessageMiniGame instance;

    public bool body_active;
    private SwDiemesProc SwDiemesProcState_;
    /// <summary>One marker object and its sprite per board point.</summary>
    public List<KeyValuePair<GameObject, AssetBundleSprite>> sprite_list_ = new List<KeyValuePair<GameObject, AssetBundleSprite>>();

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDyingMessage()
    {
        instance = this;
        body_active = true;
        _chengeStaete(SwDiemesProc.INIT);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _chengeStaete(SwDiemesProc state)
    {
        SwDiemesProcState_ = state;
        if (state == SwDiemesProc.END) body_active = false;
    }

    /// <summary>The game's own answer check for <paramref name="language"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool _checkDieMessage(Language language)
    {
        return false;
    }
}
