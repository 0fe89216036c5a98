// Stand-in for the game's story settings row (Assembly-CSharp): a settings row with warning lines under it.
using System.Collections.Generic;
using UnityEngine.UI;

public partial class optionStory : optionItem
{
    /// <summary>Warning lines shown with the row; [0] the warning, [1] the line under it.</summary>
    public List<Text> warning_text = new List<Text>();
}
