// Stand-in for the game's map-marker work area (Assembly-CSharp): GSStatic.expl_char_work_.
public partial class ExplCharWork
{
    public ExplCharData[] expl_char_data_ = new ExplCharData[0];
}
