// Stand-in for the game's story menu state (Assembly-CSharp): GSStatic.menu_work.

public partial class MenuWork
{
    public bool inspect_is_play;
    public bool move_is_play;
    public bool tantei_menu_is_play;
}
