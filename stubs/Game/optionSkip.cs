// Stand-in for the game's message skip settings row: an on/off style row with its own labels (Assembly-CSharp).

public partial class optionSkip : optionToggleItem
{
    static readonly string[] Labels = { "Read text only", "All text" };
    protected override string[] Choices { get { return Labels; } }
}
