// Stand-in for the game's story (adventure) screen controller (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class advCtrl : MonoBehaviour
{
    public static advCtrl instance;

    /// <summary>Root object of the story screen.</summary>
    public GameObject body;
    bool active_value_;

    /// <summary>Whether the story screen runs.</summary>
    public bool active
    {
        get { return active_value_; }
        set
        {
            active_value_ = value;
            if (body != null) body.SetActive(value);
        }
    }

    void Awake()
    {
        instance = this;
    }

    /// <summary>Ends the story screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end()
    {
        active = false;
    }
}
