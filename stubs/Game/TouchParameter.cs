// Stand-in for the game's touch/click event data (Assembly-CSharp): only passed along as a parameter.

public partial class TouchParameter
{
}
