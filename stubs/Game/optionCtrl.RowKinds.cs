// Stand-in for the game's settings screen (Assembly-CSharp): the kind of each settings row and the screen's key guide.
using UnityEngine;

public partial class optionCtrl : MonoBehaviour
{
    /// <summary>Row kind of each absolute row; rows not listed are plain rows (the story row is made apart).</summary>
    static System.Type RowKind(int index)
    {
        switch (index)
        {
            case 0: case 5: return typeof(optionSelectItem);
            case 1: return typeof(optionSkip);
            case 2: case 6: return typeof(optionToggleItem);
            case 3: return typeof(optionWindow);
            case 10: return typeof(optionBgm);
            case 11: return typeof(optionSe);
            case 20: return typeof(optionKeyConfigButton);
            case 21: return typeof(optionKeyConfig);
            case 22: return typeof(optionSummaryLAKeyConfig);
            case 25: return typeof(optionVibration);
            case 33: return typeof(optionPrivacyPolicy);
            case 36: return typeof(optionSave);
            case 37: return typeof(optionCredit);
            default: return typeof(optionItem);
        }
    }

    /// <summary>The row component of absolute row <paramref name="index"/> on its new object.</summary>
    static optionItem AddRow(GameObject row, int index)
    {
        return (optionItem)row.AddComponent(RowKind(index));
    }

    /// <summary>The screen's key guide under the body, with its icons set.</summary>
    void BuildGuide()
    {
        var guide = new GameObject("key_guide", typeof(optionKeyGuide));
        guide.transform.SetParent(body_.transform, false);
        optionKeyGuide settingsGuide = guide.GetComponent<optionKeyGuide>();
        key_guide = settingsGuide;
        settingsGuide.guideIconSet();
    }
}
