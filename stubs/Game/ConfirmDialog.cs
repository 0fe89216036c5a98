// Stand-in for the game's two-button confirm dialog (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class ConfirmDialog : MonoBehaviour
{
    /// <summary>Focused button: LEFT is the first (Yes), RIGHT the second (No).</summary>
    public enum Direction { NONE, LEFT, RIGHT }

    public partial class SelectButton
    {
        public Text m_Text;
    }

    public Direction CurrentDirection { get; private set; }
    List<SelectButton> m_Select = new List<SelectButton>();
    Text[] m_MessageTarget;

    void Awake()
    {
        m_MessageTarget = new[] { NewText("message") };
        m_Select.Add(new SelectButton { m_Text = NewText("yes") });
        m_Select.Add(new SelectButton { m_Text = NewText("no") });
        m_Select[0].m_Text.text = "Yes";
        m_Select[1].m_Text.text = "No";
    }

    Text NewText(string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(transform, false);
        return child.AddComponent<Text>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(string message)
    {
        m_MessageTarget[0].text = message;
        CurrentDirection = Direction.LEFT;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCursor(Direction direction)
    {
        CurrentDirection = direction;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        CurrentDirection = Direction.NONE;
    }
}
