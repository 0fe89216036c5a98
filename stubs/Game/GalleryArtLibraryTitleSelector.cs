// Stand-in for the game's art library tag selector (Assembly-CSharp).
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GalleryArtLibraryTitleSelector : MonoBehaviour
{
    public int CurrentIndex;
    public string[] TagNames = { "All pictures", "Places", "People" };
    public bool is_show_;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setTagText(int index)
    {
        CurrentIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        is_show_ = true;
    }

    /// <summary>The tag change effect: one frame.</summary>
    public IEnumerator PlayEffectAsync()
    {
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        is_show_ = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
        is_show_ = false;
    }
}
