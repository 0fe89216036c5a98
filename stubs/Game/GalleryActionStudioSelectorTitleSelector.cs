// Stand-in for the game's action studio series selector (Assembly-CSharp).

public partial class GalleryActionStudioSelectorTitleSelector : EasySelector
{
}
