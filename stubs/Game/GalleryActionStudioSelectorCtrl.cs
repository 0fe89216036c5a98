// Stand-in for the game's action studio series choice screen (Assembly-CSharp).
using UnityEngine;

public partial class GalleryActionStudioSelectorCtrl : MonoBehaviour
{
    public int m_CurrentIndex;
    public GalleryActionStudioSelectorTitleSelector m_TitleSelector;

    void Awake()
    {
        GameObject child = new GameObject("title_selector");
        child.transform.SetParent(transform, false);
        m_TitleSelector = child.AddComponent<GalleryActionStudioSelectorTitleSelector>();
        m_TitleSelector.m_Callback = OnSelector;
    }

    void OnSelector(EasySelector.ObservableKind kind, int index)
    {
        if (kind == EasySelector.ObservableKind.IndexChanged || kind == EasySelector.ObservableKind.DecideIndex) m_CurrentIndex = index;
    }
}
