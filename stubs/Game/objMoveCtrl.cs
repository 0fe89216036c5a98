// Stand-in for the game's effect object player (Assembly-CSharp): the shout balloon of the courtroom.
using System.Collections;
using UnityEngine;

public partial class objMoveCtrl : MonoBehaviour
{
    public bool is_play;
    /// <summary>[0] is the balloon: bundle /GS1/etc/balloon_en, sprites balloon_en_0..balloon_en_2.</summary>
    AssetBundleSprite[] obj_;

    void Awake()
    {
        obj_ = new AssetBundleSprite[] { StandInSprite.Make(transform, "obj_0", "/GS1/etc/", "balloon_en") };
        obj_[0].active = false;
    }

    /// <summary>Shows balloon type for half a second; sets the balloon visible exactly once.</summary>
    public IEnumerator ObjEtc00B(int type)
    {
        is_play = true;
        AssetBundleSprite sprite = obj_[0];
        sprite.spriteNo(type);
        yield return null;
        sprite.active = true;
        for (int i = 0; i < 30; i++) yield return null;
        sprite.active = false;
        is_play = false;
    }
}
