// Stand-in for the game's 3D view of the vase puzzle pieces (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class VasePuzzleModelCtrl : MonoBehaviour
{
    /// <summary>Shows the pieces with the one at <paramref name="cursor"/> selected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setPiecesStatus(PiecesStatus[] status, int cursor)
    {
    }

    /// <summary>Starts or stops the flashing of the selected piece (the puzzle waits for input while it flashes).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setFlashing(bool on)
    {
    }
}
