// Stand-in for the game's art library thumbnail page (Assembly-CSharp).
using System.Runtime.CompilerServices;

public partial class GalleryArtLibraryImageSelectorCtrl : GalleryArtLibraryContentsCtrl
{
    public int CurrentPage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectItem(int index)
    {
        CurrentIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPage(int page)
    {
        CurrentPage = page;
        CurrentIndex = 0;
    }
}
