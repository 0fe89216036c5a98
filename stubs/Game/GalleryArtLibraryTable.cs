// Stand-in for the game's art library table: two kinds of artwork, two pictures each (Assembly-CSharp).
using System.Collections.Generic;

public static partial class GalleryArtLibraryTable
{
    public enum ContentKind { SCENERY, SKETCH }

    /// <summary>Title and bundle of one picture; the bundle's sprite carries the bundle's name.</summary>
    public partial class ImageInfo
    {
        public TextDataCtrl.GalleryTextID textID;
        public string path;
        public string name;
    }

    static readonly Dictionary<ContentKind, ImageInfo[]> TABLE = new Dictionary<ContentKind, ImageInfo[]>
    {
        { ContentKind.SCENERY, new[]
            {
                new ImageInfo { textID = TextDataCtrl.GalleryTextID.ART_SCENERY_0, path = "/Gallery/ArtLibrary/", name = "art_scenery_0" },
                new ImageInfo { textID = TextDataCtrl.GalleryTextID.ART_SCENERY_1, path = "/Gallery/ArtLibrary/", name = "art_scenery_1" },
            } },
        { ContentKind.SKETCH, new[]
            {
                new ImageInfo { textID = TextDataCtrl.GalleryTextID.ART_SKETCH_0, path = "/Gallery/ArtLibrary/", name = "art_sketch_0" },
                new ImageInfo { textID = TextDataCtrl.GalleryTextID.ART_SKETCH_1, path = "/Gallery/ArtLibrary/", name = "art_sketch_1" },
            } },
    };

    /// <summary>Pages hold six pictures.</summary>
    public static int pageindex2index(ContentKind kind, int page, int index)
    {
        return page * 6 + index;
    }

    public static ImageInfo GetInfoAtIndex(ContentKind kind, int index)
    {
        return TABLE[kind][index];
    }
}
