// Stand-in for the game's loading/saving indicator (Assembly-CSharp): one status text.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class loadingCtrl : MonoBehaviour
{
    /// <summary>What the indicator reports.</summary>
    public enum Type { LOADING, SAVING }

    public Text text_;
    GameObject body_;
    bool active_value_;

    /// <summary>Whether the indicator is shown.</summary>
    public bool active
    {
        get { return active_value_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            active_value_ = value;
            if (body_ != null) body_.SetActive(value);
        }
    }

    void Awake()
    {
        if (body_ != null) return;
        body_ = new GameObject("body");
        body_.transform.SetParent(transform, false);
        var text = new GameObject("text", typeof(Text));
        text.transform.SetParent(body_.transform, false);
        text_ = text.GetComponent<Text>();
        body_.SetActive(false);
    }

    /// <summary>Writes the status for <paramref name="type"/> and shows the indicator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void play(Type type)
    {
        text_.text = type == Type.SAVING ? "Saving…" : "Loading…";
        active = true;
    }

    /// <summary>Hides the indicator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stop()
    {
        active = false;
    }
}
