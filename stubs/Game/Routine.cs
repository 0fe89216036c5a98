// Stand-in for the game's sub-window routine record (Assembly-CSharp): only the step numbers the plug-in reads.
public partial class Routine
{
    public RoutineNo r;
}
