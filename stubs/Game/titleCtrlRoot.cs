// Stand-in for the game's title-screen root (Assembly-CSharp): switches between the title pages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class titleCtrlRoot : MonoBehaviour
{
    /// <summary>Title pages; the value is the index into scene_list_.</summary>
    public enum SceneType { START, TITLE }

    public static titleCtrlRoot instance;

    /// <summary>One page per SceneType.</summary>
    public List<sceneCtrl> scene_list_ = new List<sceneCtrl>();
    sceneCtrl current_;

    void Awake()
    {
        instance = this;
        if (scene_list_.Count > 0) return;
        scene_list_.Add(NewPage<startCtrl>("start"));
        scene_list_.Add(NewPage<mainTitleCtrl>("main_title"));
    }

    T NewPage<T>(string name) where T : sceneCtrl
    {
        var go = new GameObject(name, typeof(T));
        go.transform.SetParent(transform, false);
        return go.GetComponent<T>();
    }

    /// <summary>Ends the current page and plays page <paramref name="type"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Scene(SceneType type)
    {
        int index = (int)type;
        sceneCtrl next = index >= 0 && index < scene_list_.Count ? scene_list_[index] : null;
        if (current_ != null && current_ != next) current_.End();
        current_ = next;
        if (next != null) next.Play();
    }
}
