// Stand-in for the game's message box (Assembly-CSharp): the text lines, their key icons and the choice list.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class messageBoxCtrl : MonoBehaviour
{
    /// <summary>The window's text lines.</summary>
    public Text[] text_list_;
    /// <summary>Key icons drawn where a line's 【】 stood.</summary>
    public textKeyIconCtrl key_icon_;
    /// <summary>Choices of a selecting window ("Yes", "No").</summary>
    public titleSelectPlate select_plate_;

    /// <summary>Builds the lines, icons and choice list under body_ the first time the window is enabled.</summary>
    void OnEnable()
    {
        if (text_list_ != null || body_ == null) return;
        text_list_ = new Text[2];
        for (int i = 0; i < text_list_.Length; i++)
        {
            GameObject line = new GameObject("text_" + i);
            line.transform.SetParent(body_.transform, false);
            text_list_[i] = line.AddComponent<Text>();
        }
        // Added before parenting under the hidden body, so that they wake at once.
        GameObject icons = new GameObject("key_icon");
        key_icon_ = icons.AddComponent<textKeyIconCtrl>();
        icons.transform.SetParent(body_.transform, false);
        GameObject plate = new GameObject("select_plate");
        select_plate_ = plate.AddComponent<titleSelectPlate>();
        plate.transform.SetParent(body_.transform, false);
        select_plate_.mainTitleInit(new[] { "Yes", "No" });
    }

    /// <summary>Writes line <paramref name="no"/>; a 【】 in it becomes room for the OK key's icon (slot no).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text, int no)
    {
        if (text.Contains("\u3010\u3011"))
        {
            text = text.Replace("\u3010\u3011", key_icon_.changeTextToIconSpase(""));
            key_icon_.textIconSet(text_list_[no], KeyType.OK, no);
        }
        text_list_[no].text = text;
    }

    /// <summary>Writes every line at once; lines not given are emptied.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string[] texts)
    {
        for (int i = 0; i < text_list_.Length; i++) text_list_[i].text = i < texts.Length ? texts[i] : "";
    }
}
