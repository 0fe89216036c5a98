// Stand-in for the game's action studio list row (Assembly-CSharp).

public partial class GalleryActionStudioListItemContent
{
    public int Identifer;
    public string BodyMessage;
}
