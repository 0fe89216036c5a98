// Stand-in for the game's shortcut key binding settings row: a key button like the keyboard binding row (Assembly-CSharp).

public partial class optionSummaryLAKeyConfig : optionKeyConfigButton
{
}
