// Stand-in for one row of the game's luminol examine table (Assembly-CSharp).

public partial class luminolTable
{
}
