// Stand-in for the game's gallery shell with its three content buttons (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GalleryCtrl : MonoBehaviour
{
    /// <summary>Content behind each shell button; the button under cursor n is kind n+1.</summary>
    public enum ContentKind { NONE, ORCHESTRA, ART_LIBRARY, ACTION_STUDIO }

    public partial class ContentData
    {
        public TextDataCtrl.GalleryTextID ButtonText;
    }

    static readonly Dictionary<ContentKind, ContentData> TABLE = new Dictionary<ContentKind, ContentData>
    {
        { ContentKind.ORCHESTRA, new ContentData { ButtonText = TextDataCtrl.GalleryTextID.GALLERY_ORCHESTRA } },
        { ContentKind.ART_LIBRARY, new ContentData { ButtonText = TextDataCtrl.GalleryTextID.GALLERY_ART_LIBRARY } },
        { ContentKind.ACTION_STUDIO, new ContentData { ButtonText = TextDataCtrl.GalleryTextID.GALLERY_ACTION_STUDIO } },
    };

    public bool IsExecuting { get; set; }
    public CanvasGroup[] m_SceneGroup;
    public int m_CurrentIndex;

    void Awake()
    {
        GameObject scene = new GameObject("scene");
        scene.transform.SetParent(transform, false);
        m_SceneGroup = new[] { scene.AddComponent<CanvasGroup>() };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectItem(int index)
    {
        m_CurrentIndex = index;
    }
}
