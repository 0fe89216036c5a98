// Stand-in for the game's action studio voice row: a speech bubble image (Assembly-CSharp).
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public partial class VoiceEasySelectorListItem : MonoBehaviour
{
    static readonly string[] BUBBLES = { "bubble_wait", "bubble_look" };

    int m_PageIndex;
    public Image m_BubbleImage;

    void Awake()
    {
        GameObject child = new GameObject("bubble");
        child.transform.SetParent(transform, false);
        m_BubbleImage = child.AddComponent<Image>();
    }

    public int GetPageIndex()
    {
        return m_PageIndex;
    }

    /// <summary>Shows the bubble of voice pageIndex.</summary>
    public IEnumerator UpdateItemAsync(int pageIndex)
    {
        m_PageIndex = pageIndex;
        m_BubbleImage.sprite = StandInSprite.Named(BUBBLES[pageIndex % BUBBLES.Length]);
        yield return null;
    }
}
