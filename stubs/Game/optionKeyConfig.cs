// Stand-in for the game's keyboard settings row: a list of actions with their bound keys (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class optionKeyConfig : optionItem
{
    public partial class KeyButton
    {
        public Text option_title_;
        public KeyCode current_key_code;
    }

    List<KeyButton> button_list_ = new List<KeyButton>();
    int list_count_;

    void Awake()
    {
        button_list_.Add(new KeyButton { option_title_ = ValueText("button_0", "Decide"), current_key_code = KeyCode.Return });
        button_list_.Add(new KeyButton { option_title_ = ValueText("button_1", "Back"), current_key_code = KeyCode.Escape });
        button_list_.Add(new KeyButton { option_title_ = ValueText("button_2", "Auto mode"), current_key_code = KeyCode.A });
    }

    /// <summary>Moves along the list of actions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ChangeValue(int amount)
    {
        list_count_ = (list_count_ + amount + button_list_.Count) % button_list_.Count;
    }

    /// <summary>Binds key to the focused action.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeKeyConfig(KeyCode key)
    {
        button_list_[list_count_].current_key_code = key;
    }
}
