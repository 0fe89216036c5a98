// Stand-in for the game's art library kind selector: one label image per kind of artwork (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GalleryArtLibraryKindSelectorCtrl : MonoBehaviour
{
    public bool IsShow { get; set; }
    public int CurrentContent;
    public List<AssetBundleSpriteImage> m_SelectorText = new List<AssetBundleSpriteImage>();

    void Awake()
    {
        string[] kinds = { "kind_scenery", "kind_sketch" };
        for (int i = 0; i < kinds.Length; i++)
        {
            AssetBundleSpriteImage label = new AssetBundleSpriteImage(transform, "selector_text_" + i);
            label.load("/Gallery/ArtLibrary/", "artlibrary_kind" + GSUtility.GetResourceNameLanguage(GSStatic.global_work_.language), kinds[i]);
            m_SelectorText.Add(label);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectItem(int index)
    {
        CurrentContent = index;
    }
}
