// Stand-in for the game's sound effect volume settings row: a gauge from 0 to 10 like the music row (Assembly-CSharp).

public partial class optionSe : optionBgm
{
}
