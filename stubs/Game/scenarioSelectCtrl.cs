// Stand-in for the game's episode choice screen of series 1: artwork, label and a start prompt (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class scenarioSelectCtrl : MonoBehaviour
{
    public partial class StoryTitle
    {
        public AssetBundleSprite title_;
        public AssetBundleSprite title_text_;
    }

    int current_num_;
    List<StoryTitle> story_title_ = new List<StoryTitle>();
    Text[] start_text_;

    void Awake()
    {
        string language = GSUtility.GetResourceNameLanguage(GSStatic.global_work_.language);
        for (int i = 0; i < 3; i++)
        {
            story_title_.Add(new StoryTitle
            {
                title_ = NewSprite("title_" + i, "storygs1", "storygs1_" + i),
                title_text_ = NewSprite("title_text_" + i, "storytextgs1" + language, "storytext_" + i),
            });
        }
        GameObject start = new GameObject("start_text");
        start.transform.SetParent(transform, false);
        start_text_ = new[] { start.AddComponent<Text>() };
        start_text_[0].text = "Start this episode?";
    }

    AssetBundleSprite NewSprite(string objectName, string bundle, string spriteName)
    {
        return StandInSprite.Make(transform, objectName, "/GS1/BG/", bundle, spriteName);
    }

    /// <summary>Places the list with episode num (0-based) in front.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void titlePosSet(int num)
    {
        current_num_ = num;
    }

    /// <summary>Slides to the next (1) or previous (-1) episode.</summary>
    public IEnumerator CoroutineSlideMove(int direction)
    {
        yield return null;
        current_num_ = (current_num_ + direction + story_title_.Count) % story_title_.Count;
    }
}
