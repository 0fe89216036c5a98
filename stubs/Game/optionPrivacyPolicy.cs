// Stand-in for the game's settings row that shows the privacy policy (Assembly-CSharp).
using UnityEngine.UI;

public partial class optionPrivacyPolicy : optionItem
{
    public partial class SelectPlate
    {
        public Text text_;
    }

    SelectPlate select_ = new SelectPlate();

    void Awake()
    {
        select_.text_ = ValueText("select_text", "Show privacy policy");
    }
}
