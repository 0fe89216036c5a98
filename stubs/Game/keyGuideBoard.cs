// Stand-in for the game's shared key guide board (Assembly-CSharp): opens a guide type with a one-frame slide.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class keyGuideBoard : keyGuideBase
{
    /// <summary>The guide shown (NULL when closed).</summary>
    public keyGuideBase.Type current_guide;
    /// <summary>Gap between the guide and the screen edge.</summary>
    public float guide_space = 20f;
    bool is_opening_;
    bool is_closing_;

    /// <summary>Opens guide <paramref name="type"/>, or closes the board for Type.NULL.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void open(keyGuideBase.Type type)
    {
        if (type == keyGuideBase.Type.NULL) StartCoroutine(CoroutineClose());
        else StartCoroutine(CoroutineOpen(type));
    }

    /// <summary>Slides guide <paramref name="type"/> in over one frame, then loads its icons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutineOpen(keyGuideBase.Type type)
    {
        is_opening_ = true;
        current_guide = type;
        active = true;
        yield return null;
        is_opening_ = false;
        ReLoadGuid();
    }

    /// <summary>Slides the board out over one frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutineClose()
    {
        is_closing_ = true;
        yield return null;
        is_closing_ = false;
        current_guide = keyGuideBase.Type.NULL;
        active = false;
    }

    /// <summary>Refreshes the icons of the shown guide (keyboard or pad form).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReLoadGuid()
    {
        foreach (GuideIcon icon in guide_list_)
            if (icon != null && icon.sprite_ != null) icon.sprite_.active = icon.active;
    }

    /// <summary>True while the board slides in.</summary>
    public bool CheckOpen()
    {
        return is_opening_;
    }

    /// <summary>True while the board slides out.</summary>
    public bool CheckClose()
    {
        return is_closing_;
    }

    /// <summary>Width of the shown guide in screen units.</summary>
    public float GetGuideWidth()
    {
        return 120f * guide_list_.Count;
    }
}
