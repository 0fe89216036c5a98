// Stand-in for the game's save/load screen (Assembly-CSharp): the slot list, the cursor and the confirmation window.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SaveLoadUICtrl : MonoBehaviour
{
    /// <summary>Number of slots on the screen.</summary>
    const int SlotCount = 3;

    SaveSlot[] slot_list_;
    int select_num_;
    /// <summary>The confirmation window of the screen (made with the slots).</summary>
    public SaveConfirmationWindow save_window_;
    /// <summary>True once a slot was loaded from this screen.</summary>
    public bool is_loaded;

    /// <summary>Whether the screen saves or loads.</summary>
    public SlotType current_type_ { get { return slot_type_; } }

    /// <summary>Makes the slots (once) and fills them: slot 1 holds a made-up save, the others are empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlotSet()
    {
        Transform parent = body_ != null ? body_.transform : transform;
        if (slot_list_ == null)
        {
            slot_list_ = new SaveSlot[SlotCount];
            for (int i = 0; i < SlotCount; i++)
            {
                GameObject slot = new GameObject("slot_" + i);
                slot.transform.SetParent(parent, false);
                slot_list_[i] = slot.AddComponent<SaveSlot>();
            }
            GameObject window = new GameObject("save_window");
            window.transform.SetParent(parent, false);
            save_window_ = window.AddComponent<SaveConfirmationWindow>();
        }
        for (int i = 0; i < SlotCount; i++)
        {
            if (i == 0) slot_list_[i].SlotDataSet(i, "Lantern Harbor Cases", "Episode 1: The Second Lantern", "Trial, day 1", "12:40");
            else slot_list_[i].SlotDataSet(i, null, null, null, null);
        }
    }

    /// <summary>Moves the cursor to slot <paramref name="num"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCursorPosition(int num)
    {
        select_num_ = num;
    }
}
