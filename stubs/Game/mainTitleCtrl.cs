// Stand-in for the game's main title page (Assembly-CSharp): the main menu, the quit confirmation and the dialog prefabs.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class mainTitleCtrl : sceneCtrl
{
    /// <summary>Made-up main menu choices; "Settings" opens the settings screen, the last one the quit confirmation.</summary>
    public static readonly string[] MainChoices = { "New Game", "Continue", "Settings", "Quit" };
    const int SettingsChoice = 2;
    /// <summary>Made-up quit confirmation choices.</summary>
    public static readonly string[] ExitChoices = { "Yes", "No" };
    /// <summary>Made-up quit confirmation question.</summary>
    public const string ExitQuestion = "Leave the game?";

    public titleSelectPlate select_plate_;
    public titleSelectPlate game_end_select_;
    /// <summary>Question lines of the quit confirmation.</summary>
    public List<Text> message_text_list_ = new List<Text>();

    Transform canvas_transform_;
    GameObject dialog_release_note_prefab_;
    GameObject dialog_background_prefab_;
    GameObject prefab_holder_;
    bool body_active_value_;
    bool exit_open_;

    /// <summary>Whether the title page is shown.</summary>
    public bool body_active { get { return body_active_value_; } }

    void Awake()
    {
        if (body != null) return;
        body = new GameObject("body");
        body.transform.SetParent(transform, false);
        canvas_transform_ = body.transform;
        select_plate_ = NewPlate("select_plate");
        game_end_select_ = NewPlate("game_end_select");
        game_end_select_.mainTitleInit(ExitChoices);
        var question = new GameObject("message_text", typeof(Text));
        question.transform.SetParent(game_end_select_.body_.transform, false);
        Text line = question.GetComponent<Text>();
        line.text = ExitQuestion;
        message_text_list_.Add(line);
        // Prefabs sit active under an inactive holder, so only their clones are seen.
        prefab_holder_ = new GameObject("prefabs");
        prefab_holder_.transform.SetParent(transform, false);
        prefab_holder_.SetActive(false);
        dialog_release_note_prefab_ = new GameObject("DialogReleaseNote", typeof(RectTransform));
        dialog_release_note_prefab_.transform.SetParent(prefab_holder_.transform, false);
        dialog_release_note_prefab_.AddComponent<DialogReleaseNoteCtrl>().Build();
        dialog_background_prefab_ = new GameObject("DialogBackground", typeof(Image));
        dialog_background_prefab_.transform.SetParent(prefab_holder_.transform, false);
        body.SetActive(false);
    }

    titleSelectPlate NewPlate(string name)
    {
        var go = new GameObject(name, typeof(titleSelectPlate));
        go.transform.SetParent(body.transform, false);
        return go.GetComponent<titleSelectPlate>();
    }

    /// <summary>Shows the title page: Init.</summary>
    public override void Play()
    {
        Init();
    }

    /// <summary>Builds both lists, shows the page and starts the state coroutine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        body.SetActive(true);
        body_active_value_ = true;
        exit_open_ = false;
        select_plate_.mainTitleInit(MainChoices);
        game_end_select_.mainTitleInit(ExitChoices);
        StopAllCoroutines();
        StartCoroutine(stateCoroutine());
    }

    /// <summary>
    /// The title's state machine: after one frame the main menu cursor starts. OK on "Settings" opens the settings
    /// screen (the cursor waits until it closes); OK on the last choice opens the quit confirmation, and Cancel or
    /// OK there closes it again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator stateCoroutine()
    {
        yield return null;
        select_plate_.playCursor(0);
        while (body_active_value_)
        {
            yield return null;
            padCtrl pad = padCtrl.instance;
            if (pad == null) continue;
            if (!exit_open_ && optionCtrl.instance != null && pad.GetKeyDown(KeyType.OK) && select_plate_.cursor_no == SettingsChoice)
            {
                select_plate_.stopCursor();
                optionCtrl.instance.Open();
                while (optionCtrl.instance != null && optionCtrl.instance.is_open) yield return null;
                select_plate_.playCursor(select_plate_.cursor_no);
            }
            else if (!exit_open_ && pad.GetKeyDown(KeyType.OK) && select_plate_.cursor_no == MainChoices.Length - 1)
            {
                exit_open_ = true;
                select_plate_.stopCursor();
                game_end_select_.playCursor(1);
            }
            else if (exit_open_ && (pad.GetKeyDown(KeyType.Cancel) || pad.GetKeyDown(KeyType.OK)))
            {
                exit_open_ = false;
                game_end_select_.End();
                select_plate_.playCursor(select_plate_.cursor_no);
            }
        }
    }

    /// <summary>Hides the page and both lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void End()
    {
        body_active_value_ = false;
        exit_open_ = false;
        select_plate_.End();
        game_end_select_.End();
        StopAllCoroutines();
        base.End();
    }
}
