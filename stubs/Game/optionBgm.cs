// Stand-in for the game's music volume settings row: a gauge from 0 to 10 (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine.UI;

public partial class optionBgm : optionItem
{
    public partial class Gauge
    {
        public Text count_text_;
    }

    Gauge gauge_ = new Gauge();
    int setting_value_ = 7;

    void Awake()
    {
        gauge_.count_text_ = ValueText("count_text", setting_value_.ToString());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ChangeValue(int amount)
    {
        setting_value_ = System.Math.Max(0, System.Math.Min(10, setting_value_ + amount));
        gauge_.count_text_.text = setting_value_.ToString();
    }
}
