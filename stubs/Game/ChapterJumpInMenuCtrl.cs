// Stand-in for the game's in-menu episode jump list of series 1 (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class ChapterJumpInMenuCtrl : MonoBehaviour
{
    public partial class StoryData
    {
        public AssetBundleSprite storySprite;
        public AssetBundleSprite textSprite;
    }

    int episode_cursor;
    int title_cursor;
    List<string> name_table = new List<string>();
    List<StoryData> story = new List<StoryData>();
    Text[] start_text_;

    void Awake()
    {
        string language = GSUtility.GetResourceNameLanguage(GSStatic.global_work_.language);
        for (int i = 0; i < 3; i++)
        {
            name_table.Add("storygs1_" + i);
            story.Add(new StoryData
            {
                storySprite = NewSprite("story_" + i, "storygs1", "storygs1_" + i),
                textSprite = NewSprite("story_text_" + i, "storytextgs1" + language, "storytext_" + i),
            });
        }
        GameObject start = new GameObject("start_text");
        start.transform.SetParent(transform, false);
        start_text_ = new[] { start.AddComponent<Text>() };
        start_text_[0].text = "Jump to this episode?";
    }

    AssetBundleSprite NewSprite(string objectName, string bundle, string spriteName)
    {
        return StandInSprite.Make(transform, objectName, "/GS1/BG/", bundle, spriteName);
    }

    /// <summary>Moves to episode (0-based) and redraws its artwork and label.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EpisodeDispRefresh(int episode)
    {
        // Only the cursor is stored here: the sprites and start text stay as Awake made them,
        // unlike the redraw the summary describes.
        episode_cursor = episode;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceEnd()
    {
        episode_cursor = 0;
    }
}
