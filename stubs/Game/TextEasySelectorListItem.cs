// Stand-in for the game's action studio text row (Assembly-CSharp).
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public partial class TextEasySelectorListItem : MonoBehaviour
{
    int m_PageIndex;
    public Text[] m_SelectText;

    void Awake()
    {
        GameObject child = new GameObject("select_text");
        child.transform.SetParent(transform, false);
        m_SelectText = new[] { child.AddComponent<Text>() };
    }

    public int GetPageIndex()
    {
        return m_PageIndex;
    }

    /// <summary>Shows row pageIndex with its text.</summary>
    public IEnumerator UpdateItemAsync(int pageIndex, string text)
    {
        m_PageIndex = pageIndex;
        m_SelectText[0].text = text;
        yield return null;
    }
}
