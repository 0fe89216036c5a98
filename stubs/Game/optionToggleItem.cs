// Stand-in for the game's on/off settings row: one label per value, the value picks the label (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.UI;

public partial class optionToggleItem : optionItem
{
    public partial class SelectPlate
    {
        public List<Text> count_text_ = new List<Text>();
    }

    static readonly string[] OnOff = { "Off", "On" };
    /// <summary>The value labels; the rows of the same kind name their own.</summary>
    protected virtual string[] Choices { get { return OnOff; } }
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
