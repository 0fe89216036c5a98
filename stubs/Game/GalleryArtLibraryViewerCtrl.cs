// Stand-in for the game's art library full-screen viewer (Assembly-CSharp).
using System.Runtime.CompilerServices;

public partial class GalleryArtLibraryViewerCtrl : GalleryArtLibraryContentsCtrl
{
    public AssetBundleSpriteImage CurrentImage;

    protected override void Awake()
    {
        base.Awake();
        CurrentImage = new AssetBundleSpriteImage(transform, "current_image");
    }

    /// <summary>Moves to the picture at table index and shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyNowTag(int index)
    {
        CurrentIndex = index;
        LoadImage(CurrentImage, index);
    }
}
