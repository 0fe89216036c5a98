// Stand-in for the state of one vase piece in the game's vase puzzle (Assembly-CSharp).

public partial class PiecesStatus
{
    /// <summary>Already fitted into the vase.</summary>
    public bool used;
    /// <summary>Quarter turns, 0 to 3.</summary>
    public int angle_id;
}
