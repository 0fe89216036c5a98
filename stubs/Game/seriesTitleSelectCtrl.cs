// Stand-in for the game's series choice screen: one logo per series (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class seriesTitleSelectCtrl : MonoBehaviour
{
    public partial class TitleData
    {
        public AssetBundleSprite title_;
    }

    public bool is_decide;
    int title_no_;
    List<TitleData> title_list_ = new List<TitleData>();

    void Awake()
    {
        string language = GSUtility.GetResourceNameLanguage(GSStatic.global_work_.language);
        for (int i = 1; i <= 3; i++)
        {
            AssetBundleSprite logo = StandInSprite.Make(transform, "title_" + i, "/GS" + i + "/BG/", "titlegs" + i + language, "titlegs" + i + "_logo");
            title_list_.Add(new TitleData { title_ = logo });
        }
    }

    /// <summary>Shows series no (0-based).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void changeTitle(int no)
    {
        title_no_ = no;
    }

    /// <summary>Slides to the next (1) or previous (-1) series.</summary>
    public IEnumerator CoroutineSlideMove(int direction)
    {
        yield return null;
        title_no_ = (title_no_ + direction + title_list_.Count) % title_list_.Count;
    }

    public void decide()
    {
        is_decide = true;
    }
}
