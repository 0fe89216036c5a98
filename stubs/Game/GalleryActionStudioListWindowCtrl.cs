// Stand-in for the game's action studio pop-up list (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GalleryActionStudioListWindowCtrl : MonoBehaviour
{
    public bool IsActiveInput { get; private set; }
    public int m_SelectedIdx;
    public GalleryActionStudioListItemContent[] m_Contents;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(int selected, GalleryActionStudioListItemContent[] contents)
    {
        m_Contents = contents;
        m_SelectedIdx = selected;
        IsActiveInput = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectItem(int index)
    {
        m_SelectedIdx = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        IsActiveInput = false;
    }
}
