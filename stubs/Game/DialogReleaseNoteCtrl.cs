// Stand-in for the game's release-note dialog (Assembly-CSharp): a title, a message and one decide button.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class DialogReleaseNoteCtrl : MonoBehaviour
{
    /// <summary>The decide button (a component, so a cloned dialog gets its own).</summary>
    public partial class DecidePlate : MonoBehaviour
    {
        public Text text_;
    }

    Text m_TitleText;
    Text m_MessageText;
    DecidePlate m_DecidePlate;
    UnityAction decide_event_;

    /// <summary>Makes the texts once (a clone keeps the ones it was copied with).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Build();
    }

    internal void Build()
    {
        if (m_TitleText != null) return;
        m_TitleText = NewText("title", "What's new");
        m_MessageText = NewText("message", "This version brings small fixes.");
        Text decide = NewText("decide", "OK");
        m_DecidePlate = decide.gameObject.AddComponent<DecidePlate>();
        m_DecidePlate.text_ = decide;
    }

    Text NewText(string name, string value)
    {
        var go = new GameObject(name, typeof(Text));
        go.transform.SetParent(transform, false);
        Text text = go.GetComponent<Text>();
        text.text = value;
        return text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterDecideEvent(UnityAction action)
    {
        decide_event_ += action;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnregisterDecideEvent(UnityAction action)
    {
        decide_event_ -= action;
    }

    /// <summary>OK decides.</summary>
    void Update()
    {
        if (decide_event_ != null && padCtrl.instance != null && padCtrl.instance.GetKeyDown(KeyType.OK)) decide_event_();
    }
}
