// Stand-in for one map marker of the game (Assembly-CSharp): id (255 = none), blink and status bits.
public partial class ExplCharData
{
    public int id = 255;
    public int blink;
    public int status;
}
