// Stand-in for the game's investigation work area (Assembly-CSharp): GSStatic.tantei_work_.
public partial class TanteiWork
{
    public int siteki_no;
}
