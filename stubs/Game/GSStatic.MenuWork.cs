// Stand-in for the game's global state holder (Assembly-CSharp): the menu work area.

public static partial class GSStatic
{
    /// <summary>Which story menus (examine, move, investigation menu) are playing.</summary>
    public static MenuWork menu_work = new MenuWork();
}
