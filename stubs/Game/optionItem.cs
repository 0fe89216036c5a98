// Stand-in for the game's base class of one settings row (Assembly-CSharp): a title text inside a body, plus touch areas.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class optionItem : MonoBehaviour
{
    /// <summary>The row's title text (a child of body_).</summary>
    public Text option_title_;
    /// <summary>Root object of the row's visuals.</summary>
    public GameObject body_;
    /// <summary>The row's touch areas; select_touch is the one that selects the row.</summary>
    public List<Collider> touch_list = new List<Collider>();
    public Collider select_touch;
    bool is_select_;

    /// <summary>Called when the row becomes part of the shown category.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Init()
    {
        if (body_ != null) body_.SetActive(true);
    }

    /// <summary>Called when the row leaves the screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Close()
    {
        is_select_ = false;
    }

    /// <summary>Steps the row's value by <paramref name="amount"/> (left -1, right +1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ChangeValue(int amount)
    {
    }

    /// <summary>OK on the row; true when the row takes over input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool SelectDecision()
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnTouch(TouchParameter parameter)
    {
    }

    /// <summary>Shows the stored value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void InitValueSet()
    {
    }

    /// <summary>Restores the default value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DefaultValueSet()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SelectEntry()
    {
        is_select_ = true;
        if (option_title_ != null) option_title_.color = Color.black;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SelectExit()
    {
        is_select_ = false;
        if (option_title_ != null) option_title_.color = Color.white;
    }

    /// <summary>Writes the row's title.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (option_title_ != null) option_title_.text = text;
    }
}
