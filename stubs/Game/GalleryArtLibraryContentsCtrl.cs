// Stand-in for the game's art library content screen, base of the picture selector and viewers (Assembly-CSharp).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GalleryArtLibraryContentsCtrl : MonoBehaviour
{
    bool is_show_;
    public Func<GalleryArtLibraryTable.ContentKind> GetNowArtKindFunc;
    public int CurrentIndex;
    public AssetBundleSpriteImage ContentImage;

    public bool IsShow
    {
        get { return is_show_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { is_show_ = value; }
    }

    protected virtual void Awake()
    {
        if (GetNowArtKindFunc == null) GetNowArtKindFunc = () => GalleryArtLibraryTable.ContentKind.SCENERY;
        ContentImage = new AssetBundleSpriteImage(transform, "content_image");
    }

    /// <summary>Loads the picture of the current kind at table index into image.</summary>
    protected void LoadImage(AssetBundleSpriteImage image, int index)
    {
        GalleryArtLibraryTable.ImageInfo info = GalleryArtLibraryTable.GetInfoAtIndex(GetNowArtKindFunc(), index);
        image.load(info.path, info.name, info.name);
    }
}
