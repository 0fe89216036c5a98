// Stand-in for the game's text tables (Assembly-CSharp): plain made-up tab labels.

public static partial class TextDataCtrl
{
    static readonly string[] OptionCategoryNames = { "Game", "Text", "Sound", "Display", "Keyboard", "Controller", "Language", "Story", "Other" };

    /// <summary>Label of settings category <paramref name="category"/> (0..8); "" for any other number.</summary>
    public static string GetOptionCategoryName(int category)
    {
        return category >= 0 && category < OptionCategoryNames.Length ? OptionCategoryNames[category] : "";
    }
}
