// Stand-in for the game's base class of title-screen pages (Assembly-CSharp): a page with a body that Play shows and End hides.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class sceneCtrl : MonoBehaviour
{
    /// <summary>Root object of the page's visuals.</summary>
    public GameObject body;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Play()
    {
        if (body != null) body.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void End()
    {
        if (body != null) body.SetActive(false);
    }
}
