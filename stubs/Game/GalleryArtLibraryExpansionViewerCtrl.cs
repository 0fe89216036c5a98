// Stand-in for the game's art library zoomed viewer (Assembly-CSharp).
using System.Runtime.CompilerServices;

public partial class GalleryArtLibraryExpansionViewerCtrl : GalleryArtLibraryContentsCtrl
{
    /// <summary>Shows the picture at table index.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetImage(int index)
    {
        CurrentIndex = index;
        LoadImage(ContentImage, index);
    }
}
