// Stand-in for the game's minigame clear-check table (Assembly-CSharp).

public partial class MG_CHECK_INFO
{
    public partial class Table
    {
        /// <summary>Smallest count that clears the check.</summary>
        public int min_cnt;
    }

    public Table[] ptbl;
}
