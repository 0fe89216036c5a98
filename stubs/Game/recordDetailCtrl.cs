// Stand-in for the game's court record detail view (Assembly-CSharp): picture pages of one note.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class recordDetailCtrl : MonoBehaviour
{
    public bool is_open;
    /// <summary>The page picture: bundle /GS1/record/record_detail, sprite record_detail_&lt;note * 10 + page&gt;.</summary>
    AssetBundleSprite detail_sprite_;
    piceDetailData detailData_ = new piceDetailData();
    int note_;
    int page_;

    /// <summary>Pages of each note with a detail view: the brass key (note 0) two, the receipt (note 1) one.</summary>
    public static int PageCount(int note)
    {
        return note == 0 ? 2 : note == 1 ? 1 : 0;
    }

    /// <summary>Stage background a note's detail page shows instead of a picture of its own (the receipt's street corner, 5), else -1.</summary>
    public static int Background(int note)
    {
        return note == 1 ? 5 : -1;
    }

    public static bool HasDetail(int note)
    {
        return PageCount(note) > 0;
    }

    void Awake()
    {
        detail_sprite_ = StandInSprite.Make(transform, "detail", "/GS1/record/", "record_detail");
        detail_sprite_.active = false;
    }

    /// <summary>Shows the note's pages with the detail key guide; left and right turn pages, Escape closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutineViewDetail(int note)
    {
        recordListCtrl list = recordListCtrl.instance;
        note_ = note;
        is_open = true;
        if (list != null) list.detail_open = true;
        Load(0);
        keyGuideBoard guide = keyGuideCtrl.instance;
        if (guide != null)
        {
            IEnumerator open = guide.CoroutineOpen(keyGuideBase.Type.GBT_RECORD_DETAIL);
            while (open.MoveNext()) yield return open.Current;
        }
        while (is_open)
        {
            yield return null;
            int move = Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : 0;
            if (Input.GetKeyDown(KeyCode.Escape)) is_open = false;
            else if (move != 0 && PageCount(note_) > 1)
            {
                IEnumerator change = ChengPage((page_ + move + PageCount(note_)) % PageCount(note_));
                while (change.MoveNext()) yield return change.Current;
            }
        }
        if (guide != null)
        {
            IEnumerator close = guide.CoroutineClose();
            while (close.MoveNext()) yield return close.Current;
        }
        detail_sprite_.active = false;
        if (list != null) list.detail_open = false;
    }

    /// <summary>Turns to page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ChengPage(int page)
    {
        detail_sprite_.active = false;
        yield return null;
        Load(page);
    }

    void Load(int page)
    {
        page_ = page;
        if (Background(note_) >= 0) { detailData_.bg_id = (uint)Background(note_); return; }
        detail_sprite_.spriteNo(note_ * 10 + page);
        detail_sprite_.active = true;
    }
}
