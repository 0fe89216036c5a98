// Stand-in for the game's story message board (Assembly-CSharp): three text lines, a speaker name plate and the key guide.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class messageBoardCtrl : MonoBehaviour
{
    public static messageBoardCtrl instance;

    public guideCtrl guide_ctrl;
    /// <summary>Speaker name plate: bundle /GS1/name/name_en, sprite name_en_&lt;speaker&gt;.</summary>
    public AssetBundleSprite sprite_name;
    /// <summary>Parent of the text lines.</summary>
    public GameObject text;
    public List<Text> line_list = new List<Text>();
    public textKeyIconCtrl msg_key_icon;
    public GameObject body_;
    bool body_active_;

    public bool body_active
    {
        get { return body_active_; }
        set { body_active_ = value; if (body_ != null) body_.SetActive(value); }
    }

    void Awake()
    {
        instance = this;
        body_ = Child(transform, "body");
        text = Child(body_.transform, "text");
        for (int i = 0; i < 3; i++) line_list.Add(Child(text.transform, "line_" + i).AddComponent<Text>());
        msg_key_icon = text.AddComponent<textKeyIconCtrl>();
        sprite_name = StandInSprite.Make(body_.transform, "name_plate", "/GS1/name/", "name_en");
        sprite_name.active = false;
        guide_ctrl = Child(body_.transform, "guide").AddComponent<guideCtrl>();
        body_active = false;
    }

    static GameObject Child(Transform parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>Puts the board back after a save is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadMsgSet()
    {
        board(true, false);
    }

    /// <summary>Shows the plate of speaker (1 or more) or hides it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void name_plate(bool active, int speaker, int position)
    {
        if (active) sprite_name.spriteNo(speaker);
        sprite_name.active = active;
    }

    /// <summary>Shows or hides the board; clear empties its lines and plate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void board(bool active, bool clear)
    {
        body_active = active;
        if (active) StartCoroutine(guide_ctrl.CoroutineOpen(guideCtrl.GuideType.MESSAGE));
        else guide_ctrl.Close();
        if (!clear) return;
        foreach (Text line in line_list) line.text = "";
        sprite_name.active = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void End()
    {
        board(false, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDisable()
    {
    }
}
