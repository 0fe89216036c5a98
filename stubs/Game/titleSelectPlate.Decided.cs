// Stand-in for the game's choice list (Assembly-CSharp): the decided state.

public partial class titleSelectPlate
{
    /// <summary>True once a choice has been decided.</summary>
    public bool is_end;
}
