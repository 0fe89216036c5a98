// Stand-in for the game's global work area (Assembly-CSharp): the stand-in game runs in English, on the first title.

public partial class GlobalWork
{
    public Language language = Language.USA;
    public TitleId title = TitleId.TITLE_GS1;
}
