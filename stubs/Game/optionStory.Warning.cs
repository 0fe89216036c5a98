// Stand-in for the game's story settings row (Assembly-CSharp): whether its warning shows.
using UnityEngine.UI;

public partial class optionStory : optionItem
{
    /// <summary>True while the warning line is shown.</summary>
    public bool active
    {
        get { return warning_text.Count > 0 && warning_text[0] != null && warning_text[0].gameObject.activeSelf; }
    }
}
