// Stand-in for the game's evidence plate shown over the story (Assembly-CSharp): name and description of one note.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class picePlateCtrl : MonoBehaviour
{
    public Text icon_name;
    public piceCommentCtrl comment;
    /// <summary>True while a note is on the plate.</summary>
    public bool is_play;
    public GameObject body_;
    bool body_active_;

    public bool body_active
    {
        get { return body_active_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { body_active_ = value; if (body_ != null) body_.SetActive(value); }
    }

    void Awake()
    {
        body_ = new GameObject("body");
        body_.transform.SetParent(transform, false);
        GameObject name = new GameObject("icon_name");
        name.transform.SetParent(body_.transform, false);
        icon_name = name.AddComponent<Text>();
        comment = new piceCommentCtrl(body_.transform, 2);
        body_active = false;
    }

    /// <summary>Shows note id (position is where the plate slides in from).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void entryPice(int position, int id)
    {
        piceData note = piceDataCtrl.instance.note_data[id];
        icon_name.text = note.name;
        comment.Set(note.comment_);
        is_play = true;
        StartCoroutine(CoroutinePice(0.1f));
    }

    /// <summary>Slides the plate in over a few frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutinePice(float time)
    {
        yield return null;
        body_active = true;
        for (float t = 0f; t < time; t += Time.deltaTime) yield return null;
    }
}
