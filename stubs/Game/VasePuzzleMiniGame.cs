// Stand-in for the game's vase puzzle (Assembly-CSharp): pick a piece, turn it, fit it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class VasePuzzleMiniGame : MonoBehaviour
{
    /// <summary>Puzzle phases: 0 and 8 are outside the puzzle, 3 is piece selection.</summary>
    private enum Proc { NONE, INIT, INTRO, SELECT, SUCCESS, FAILURE, RETRY, ASSEMBLED, END }

    public static VasePuzzleMiniGame instance;

    public PiecesStatus[] pieces_status_ = new PiecesStatus[0];
    /// <summary>Selected piece.</summary>
    public int icon_cursor_;
    /// <summary>Pieces fitted so far.</summary>
    public int puzzle_step_;
    /// <summary>Step the puzzle was restarted from.</summary>
    public int restert_step_;
    private Proc proc_id_;
    /// <summary>Step inside the phase; 1 waits for input.</summary>
    public int local_proc_step_;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void startVasePuzzle(bool restart)
    {
        if (!restart) restert_step_ = 0;
        puzzle_step_ = 0;
        icon_cursor_ = 0;
        _chengeStaete(Proc.SELECT);
        local_proc_step_ = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _chengeStaete(Proc proc)
    {
        proc_id_ = proc;
        local_proc_step_ = 0;
    }

    /// <summary>Fits the selected piece: success when piece and turn match the answer row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _assemble_vase()
    {
        VasePuzzleUtil.CorrectData answer = VasePuzzleUtil.instance.puzzle_correct_data[restert_step_ + puzzle_step_];
        PiecesStatus piece = pieces_status_[icon_cursor_];
        if (answer.pieces_index == icon_cursor_ && answer.angle_id == piece.angle_id)
        {
            piece.used = true;
            puzzle_step_++;
            _chengeStaete(puzzle_step_ >= pieces_status_.Length ? Proc.ASSEMBLED : Proc.SUCCESS);
        }
        else
        {
            _chengeStaete(Proc.FAILURE);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteEndBackGround()
    {
        proc_id_ = Proc.END;
    }
}
