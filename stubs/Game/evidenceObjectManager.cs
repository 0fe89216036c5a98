// Stand-in for the game's 3D evidence viewer (Assembly-CSharp): the models, their pose and the model switch.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class evidenceObjectManager : MonoBehaviour
{
    public bool busy_request;
    /// <summary>The transform that turns and moves the shown model (a field named like an accessor).</summary>
    public Transform get_operate_trans;
    public float scale_ratio = 1f;
    internal List<StModelSet> evidences_ = new List<StModelSet>();

    /// <summary>Moves the model to a pose; the first step applies it at once.</summary>
    public IEnumerator RequestTo(Vector3 pos, Vector3 euler, float scale, float time)
    {
        get_operate_trans.position = pos;
        get_operate_trans.eulerAngles = euler;
        get_operate_trans.localScale = Vector3.one * scale;
        scale_ratio = scale;
        yield return null;
    }

    /// <summary>Shows the model set whose model is named <paramref name="name"/>, hides the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeModel(string name)
    {
        for (int i = 0; i < evidences_.Count; i++)
        {
            StModelSet set = evidences_[i];
            set.active = set.model_ != null && set.model_.name == name;
            if (set.model_ != null) set.model_.SetActive(set.active);
            if (set.hit_ != null) set.hit_.SetActive(set.active);
            evidences_[i] = set;
        }
    }
}
