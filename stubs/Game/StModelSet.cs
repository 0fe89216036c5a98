// Stand-in for one evidence model set of the game's science investigation (Assembly-CSharp).
using UnityEngine;

public partial struct StModelSet
{
    public GameObject model_;
    public GameObject hit_;
    public bool active;
    public int obj_id;
}
