// Stand-in for the game's controller vibration settings row: an on/off row (Assembly-CSharp).

public partial class optionVibration : optionToggleItem
{
}
