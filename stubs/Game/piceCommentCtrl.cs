// Stand-in for the game's note description block (Assembly-CSharp): the text lines under a court record note.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class piceCommentCtrl
{
    public List<Text> line_ = new List<Text>();

    /// <summary>Makes count empty lines on children of parent.</summary>
    public piceCommentCtrl(Transform parent, int count)
    {
        for (int i = 0; i < count; i++)
        {
            GameObject line = new GameObject("comment_" + i);
            line.transform.SetParent(parent, false);
            line_.Add(line.AddComponent<Text>());
        }
    }

    /// <summary>Shows the lines; missing ones are emptied.</summary>
    public void Set(string[] lines)
    {
        for (int i = 0; i < line_.Count; i++) line_[i].text = lines != null && i < lines.Length ? lines[i] : "";
    }
}
