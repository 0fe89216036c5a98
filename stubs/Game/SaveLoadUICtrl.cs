// Stand-in for the game's save/load screen (Assembly-CSharp): open state and the open/close calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SaveLoadUICtrl : MonoBehaviour
{
    /// <summary>Whether the screen saves or loads.</summary>
    public enum SlotType { SAVE, LOAD }

    public static SaveLoadUICtrl instance;

    /// <summary>Root object of the screen's visuals.</summary>
    public GameObject body_;
    bool is_open_value_;
    SlotType slot_type_;

    /// <summary>Whether the screen is shown.</summary>
    public bool is_open
    {
        get { return is_open_value_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            is_open_value_ = value;
            if (body_ != null) body_.SetActive(value);
        }
    }

    void Awake()
    {
        instance = this;
    }

    /// <summary>Fills the slots, then shows the screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(SlotType type)
    {
        slot_type_ = type;
        SlotSet();
        is_open = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        is_open = false;
    }
}
