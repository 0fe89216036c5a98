// Stand-in for the game's root controller (Assembly-CSharp): keeps the texts that follow font and language changes.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class mainCtrl : MonoBehaviour
{
    public static mainCtrl instance;

    List<Text> text_list_ = new List<Text>();

    void Awake()
    {
        instance = this;
    }

    public void addText(Text text)
    {
        if (text != null && !text_list_.Contains(text)) text_list_.Add(text);
    }

    public void removeText(Text text)
    {
        text_list_.Remove(text);
    }
}
