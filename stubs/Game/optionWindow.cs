// Stand-in for the game's screen mode settings row: an on/off style row with its own labels (Assembly-CSharp).

public partial class optionWindow : optionToggleItem
{
    static readonly string[] Labels = { "Window", "Full screen" };
    protected override string[] Choices { get { return Labels; } }
}
