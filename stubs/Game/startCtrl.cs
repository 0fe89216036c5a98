// Stand-in for the game's "press a key to start" page (Assembly-CSharp): a prompt text with one key icon slot.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class startCtrl : sceneCtrl
{
    /// <summary>Made-up prompt; 【】 marks where the key icon sits.</summary>
    public const string PromptTemplate = "Press 【】 to begin";

    public textKeyIconCtrl key_icon_;
    public Text push_text_;
    bool push_active_value_;

    /// <summary>Whether the prompt is shown.</summary>
    public bool push_active
    {
        get { return push_active_value_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            push_active_value_ = value;
            if (push_text_ != null) push_text_.gameObject.SetActive(value);
        }
    }

    void Awake()
    {
        if (body != null) return;
        body = new GameObject("body");
        body.transform.SetParent(transform, false);
        var text = new GameObject("push_text", typeof(Text));
        text.transform.SetParent(body.transform, false);
        push_text_ = text.GetComponent<Text>();
        var icons = new GameObject("key_icon", typeof(textKeyIconCtrl));
        icons.transform.SetParent(body.transform, false);
        key_icon_ = icons.GetComponent<textKeyIconCtrl>();
        body.SetActive(false);
    }

    /// <summary>Shows the page and its prompt.</summary>
    public override void Play()
    {
        base.Play();
        push_active = true;
        keyIconSet(PromptTemplate);
    }

    /// <summary>START or OK on the prompt goes on to the main title.</summary>
    void Update()
    {
        padCtrl pad = padCtrl.instance;
        if (!push_active || body == null || !body.activeInHierarchy || pad == null || titleCtrlRoot.instance == null) return;
        if (pad.GetKeyDown(KeyType.START) || pad.GetKeyDown(KeyType.OK)) titleCtrlRoot.instance.Scene(titleCtrlRoot.SceneType.TITLE);
    }

    /// <summary>Writes the prompt with room for the icon, and shows the START key in icon slot 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void keyIconSet(string text)
    {
        if (push_text_ != null) push_text_.text = text.Replace("【】", key_icon_.changeTextToIconSpase(string.Empty));
        KeyCode key = padCtrl.instance != null ? padCtrl.instance.GetKeyCode(KeyType.START) : KeyCode.Space;
        key_icon_.iconSet(key, 0);
    }
}
