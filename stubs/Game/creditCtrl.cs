// Stand-in for the game's credits roll opened from the settings screen (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class creditCtrl : MonoBehaviour
{
    public partial class CreditTextData
    {
        public string credit_text;
    }

    public static creditCtrl instance;

    public bool is_play;
    bool body_active_;
    /// <summary>The credits' own key guide (Cancel closes).</summary>
    public keyGuideBase key_guide_;
    public List<CreditTextData> credit_text_data_ = new List<CreditTextData>
    {
        new CreditTextData { credit_text = "<b>Stand-in Staff</b>\nStory: Pat Example\nPictures: Sam Sample" },
        new CreditTextData { credit_text = "Music: Lee Placeholder\nThank you for playing." },
    };

    void Awake()
    {
        instance = this;
        GameObject guide = new GameObject("key_guide");
        guide.transform.SetParent(transform, false);
        key_guide_ = guide.AddComponent<keyGuideBase>();
    }

    /// <summary>Starts the roll and readies its guide.</summary>
    public void Play()
    {
        is_play = true;
        body_active_ = true;
        if (key_guide_.guide_list_.Count == 0) key_guide_.AddGuideIcon(KeyType.Cancel, "Close");
        key_guide_.ActiveTouch();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void End()
    {
        is_play = false;
        body_active_ = false;
    }
}
