// Stand-in for the game's sprite-from-asset-bundle wrapper (Assembly-CSharp): the frame list and the transform.
using System.Collections.Generic;
using UnityEngine;

public partial class AssetBundleSprite
{
    /// <summary>The frames of the loaded sheet; sprite_renderer_.sprite is one of them.</summary>
    public List<Sprite> sprite_data_ = new List<Sprite>();
    /// <summary>Index of the frame shown.</summary>
    public int sprite_no_;

    /// <summary>The transform of the sprite's GameObject.</summary>
    public Transform transform
    {
        get { GameObject o = obj; return o != null ? o.transform : null; }
    }
}
