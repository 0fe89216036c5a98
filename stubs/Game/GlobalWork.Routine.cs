// Stand-in for the game's global work area (Assembly-CSharp): routine numbers, scenario, room and the psyche-lock menu flag.

public partial class GlobalWork
{
    /// <summary>Current routine (no_0 part, no_1 mode, no_2 phase).</summary>
    public RoutineNo r;
    /// <summary>Routine to return to (saved when a status page opens).</summary>
    public RoutineNo r_bk;
    public int scenario;
    public int Room;
    /// <summary>3 while the psyche-lock menu is open.</summary>
    public int psy_menu_active_flag;
}
