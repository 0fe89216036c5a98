// Stand-in for the game's settings row that cycles through named choices (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine.UI;

public partial class optionSelectItem : optionItem
{
    public partial class SelectPlate
    {
        public Text text_;
    }

    static readonly string[] Choices = { "Normal", "Fast", "Instant" };
    SelectPlate select_ = new SelectPlate();
    int setting_value_;

    void Awake()
    {
        select_.text_ = ValueText("select_text", Choices[0]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ChangeValue(int amount)
    {
        setting_value_ = (setting_value_ + amount + Choices.Length) % Choices.Length;
        select_.text_.text = Choices[setting_value_];
    }
}
