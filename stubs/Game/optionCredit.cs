// Stand-in for the game's settings row that opens the credits (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine.UI;

public partial class optionCredit : optionItem
{
    public partial class SelectPlate
    {
        public Text text_;
    }

    SelectPlate select_ = new SelectPlate();

    void Awake()
    {
        select_.text_ = ValueText("select_text", "Show credits");
    }

    /// <summary>OK plays the credits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool SelectDecision()
    {
        if (creditCtrl.instance == null) return false;
        creditCtrl.instance.Play();
        return true;
    }
}
