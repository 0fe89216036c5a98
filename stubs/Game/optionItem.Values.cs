// Stand-in for the game's base class of one settings row (Assembly-CSharp): value texts of the row kinds.
using UnityEngine;
using UnityEngine.UI;

public partial class optionItem : MonoBehaviour
{
    /// <summary>A new value text <paramref name="name"/> on the row.</summary>
    protected Text ValueText(string name, string value)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(transform, false);
        Text text = child.AddComponent<Text>();
        text.text = value;
        return text;
    }
}
