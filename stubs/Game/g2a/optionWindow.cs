// Stand-in for the game's screen mode settings row: one label per value, the value picks the label (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.UI;

public partial class optionWindow : optionItem
{
    public partial class SelectPlate
    {
        public List<Text> count_text_ = new List<Text>();
    }

    static readonly string[] Choices = { "Window", "Full screen" };
    SelectPlate select_ = new SelectPlate();
    int setting_value_;

    void Awake()
    {
        for (int i = 0; i < Choices.Length; i++) select_.count_text_.Add(ValueText("count_text_" + i, Choices[i]));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ChangeValue(int amount)
    {
        setting_value_ = (setting_value_ + amount + Choices.Length) % Choices.Length;
    }
}
