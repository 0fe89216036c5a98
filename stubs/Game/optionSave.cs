// Stand-in for the game's settings row that opens saving or loading (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.UI;

public partial class optionSave : optionItem
{
    public partial class SelectPlate
    {
        public Text text_;
    }

    List<SelectPlate> select_plate_ = new List<SelectPlate>();
    int cursor_num_;

    void Awake()
    {
        select_plate_.Add(new SelectPlate { text_ = ValueText("save", "Save") });
        select_plate_.Add(new SelectPlate { text_ = ValueText("load", "Load") });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ChangeValue(int amount)
    {
        cursor_num_ = (cursor_num_ + amount + select_plate_.Count) % select_plate_.Count;
    }
}
