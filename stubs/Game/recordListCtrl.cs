// Stand-in for the game's court record list (Assembly-CSharp): evidence and profile pages of made-up notes.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class recordListCtrl : MonoBehaviour
{
    /// <summary>The notes of one list: [0] evidence, [1] profiles.</summary>
    public partial class RecordPage
    {
        public List<int> note_list_ = new List<int>();
    }

    public bool is_page_changing;
    public bool detail_open;
    /// <summary>The focused note (piceDataCtrl.note_data index), -1 when none.</summary>
    public int note_id = -1;
    public Text icon_name;
    public piceCommentCtrl comment;
    public recordGuideCtrl record_guide;
    public recordDetailCtrl detail_;
    public GameObject body_;
    /// <summary>0 profiles, 1 evidence.</summary>
    int record_type_ = 1;
    int cursor_no_;
    /// <summary>Icon page of the focused note (eight icons a page).</summary>
    int page_num_;
    /// <summary>Note picture: bundle /GS1/record/record_icon, sprite record_icon_&lt;file_id&gt;.</summary>
    AssetBundleSprite icon_;
    /// <summary>Examine badge of notes with detail pages: bundle /GS1/record/record_info_en, sprite record_info_en_0.</summary>
    AssetBundleSprite info_;
    List<RecordPage> record_data_ = new List<RecordPage>();
    bool body_active_;

    public bool body_active
    {
        get { return body_active_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { body_active_ = value; if (body_ != null) body_.SetActive(value); }
    }

    /// <summary>Builds the list's objects the first time it is enabled (instance is set in Awake).</summary>
    void OnEnable()
    {
        if (body_ != null) return;
        body_ = new GameObject("body");
        body_.transform.SetParent(transform, false);
        GameObject name = new GameObject("icon_name");
        name.transform.SetParent(body_.transform, false);
        icon_name = name.AddComponent<Text>();
        comment = new piceCommentCtrl(body_.transform, 2);
        icon_ = StandInSprite.Make(body_.transform, "icon", "/GS1/record/", "record_icon");
        info_ = StandInSprite.Make(body_.transform, "info", "/GS1/record/", "record_info_en");
        info_.spriteNo(0);
        GameObject guide = new GameObject("record_guide");
        guide.transform.SetParent(body_.transform, false);
        record_guide = guide.AddComponent<recordGuideCtrl>();
        GameObject detail = new GameObject("detail");
        detail.transform.SetParent(transform, false);
        detail_ = detail.AddComponent<recordDetailCtrl>();
        record_data_.Add(new RecordPage { note_list_ = { 0, 1 } });
        record_data_.Add(new RecordPage { note_list_ = { 2, 3 } });
        body_active = false;
    }

    void Update()
    {
        if (!is_open || detail_open || is_page_changing) return;
        int count = record_data_[record_type_ == 0 ? 1 : 0].note_list_.Count;
        if (Input.GetKeyDown(KeyCode.RightArrow)) cursorRecord(record_type_, (cursor_no_ + 1) % count);
        else if (Input.GetKeyDown(KeyCode.LeftArrow)) cursorRecord(record_type_, (cursor_no_ + count - 1) % count);
        else if (Input.GetKeyDown(KeyCode.UpArrow)) recordPageChange();
        else if (Input.GetKeyDown(KeyCode.Return) && info_.active) StartCoroutine(detail_.CoroutineViewDetail(note_id));
        else if (Input.GetKeyDown(KeyCode.Escape)) { is_open = false; body_active = false; }
    }

    /// <summary>Opens the list on the evidence page (profiles when profile is true).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void playRecord(bool profile)
    {
        is_open = true;
        body_active = true;
        cursorRecord(profile ? 0 : 1, 0);
        StartCoroutine(CoroutineOpen());
    }

    IEnumerator CoroutineOpen()
    {
        yield return null;
        if (is_open) ActiveRecodeListTouch();
    }

    /// <summary>Takes touch input once the list has opened.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActiveRecodeListTouch()
    {
        record_guide.recordGuideSet(record_type_);
    }

    /// <summary>Focuses row cursor of list type (0 profiles, 1 evidence) and shows its note.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void cursorRecord(int type, int cursor)
    {
        record_type_ = type;
        cursor_no_ = cursor;
        page_num_ = cursor / 8;
        note_id = record_data_[type == 0 ? 1 : 0].note_list_[cursor];
        piceData note = piceDataCtrl.instance.note_data[note_id];
        icon_name.text = note.name;
        comment.Set(note.comment_);
        icon_.spriteNo(note.file_id);
        infoLoad();
    }

    /// <summary>Shows the examine badge when the focused note has detail pages.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void infoLoad()
    {
        info_.active = recordDetailCtrl.HasDetail(note_id);
        if (info_.active) record_guide.uniqueGuideSet(0);
        else record_guide.recordGuideSet(record_type_);
    }

    /// <summary>Switches between the evidence and profile lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void recordPageChange()
    {
        StartCoroutine(CoroutinePageChabge());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutinePageChabge()
    {
        is_page_changing = true;
        yield return null;
        cursorRecord(record_type_ == 0 ? 1 : 0, 0);
        is_page_changing = false;
    }
}
