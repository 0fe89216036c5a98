// Stand-in for the game's message box (Assembly-CSharp): a modal window, with or without a choice list.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class messageBoxCtrl : MonoBehaviour
{
    public static messageBoxCtrl instance;

    /// <summary>Root object of the window's visuals.</summary>
    public GameObject body_;
    bool active_value_;

    /// <summary>Whether the window is shown.</summary>
    public bool active
    {
        get { return active_value_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            active_value_ = value;
            if (body_ != null) body_.SetActive(value);
        }
    }

    void Awake()
    {
        instance = this;
        if (body_ != null) return;
        body_ = new GameObject("body");
        body_.transform.SetParent(transform, false);
        body_.SetActive(false);
    }

    /// <summary>Resets the window to closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void init()
    {
        active = false;
    }

    /// <summary>Opens the window with its text only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenWindow()
    {
        active = true;
    }

    /// <summary>Opens the window with a choice list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenWindowSelect()
    {
        active = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseWindow()
    {
        active = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseWindowSelect()
    {
        active = false;
    }
}
