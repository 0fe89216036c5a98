// Stand-in for the game's vase puzzle answer table (Assembly-CSharp).
using UnityEngine;

public partial class VasePuzzleUtil : MonoBehaviour
{
    /// <summary>The piece and turn expected at one assembly step.</summary>
    public partial class CorrectData
    {
        public int pieces_index;
        public int angle_id;

        public CorrectData() { }
        public CorrectData(int pieces_index, int angle_id) { this.pieces_index = pieces_index; this.angle_id = angle_id; }
    }

    public static VasePuzzleUtil instance;
    /// <summary>One row per assembly step (restart step + puzzle step).</summary>
    public CorrectData[] puzzle_correct_data = new CorrectData[0];

    void Awake() { instance = this; }
}
