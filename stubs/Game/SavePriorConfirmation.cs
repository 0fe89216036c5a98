// Stand-in for the game's warning shown before loading over unsaved progress (Assembly-CSharp).
using UnityEngine;
using UnityEngine.UI;

public partial class SavePriorConfirmation : MonoBehaviour
{
    public Text[] confirmation_text_;

    void Awake()
    {
        string[] lines = { "Progress since your last save will be lost.", "Continue anyway?" };
        confirmation_text_ = new Text[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            GameObject child = new GameObject("confirmation_text_" + i);
            child.transform.SetParent(transform, false);
            confirmation_text_[i] = child.AddComponent<Text>();
            confirmation_text_[i].text = lines[i];
        }
    }
}
