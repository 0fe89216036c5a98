// Stand-in for the game's routine step numbers (Assembly-CSharp), shared by GlobalWork.r/r_bk and Routine.r.
public partial struct RoutineNo
{
    public int no_0;
    public int no_1;
    public int no_2;
}
