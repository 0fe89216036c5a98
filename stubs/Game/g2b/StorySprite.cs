// Stand-in helper (Assembly-CSharp) for the story stand-ins: makes a sprite child drawn by a SpriteRenderer.
using UnityEngine;

internal static class StorySprite
{
    /// <summary>A new child of parent showing the whole sheet of bundle path+bundle; pick a sprite with spriteNo.</summary>
    internal static AssetBundleSprite Make(Transform parent, string objectName, string path, string bundle)
    {
        GameObject obj = new GameObject(objectName);
        obj.transform.SetParent(parent, false);
        AssetBundleSprite sprite = new AssetBundleSprite { sprite_renderer_ = obj.AddComponent<SpriteRenderer>() };
        sprite.load(path, bundle, false);
        return sprite;
    }
}
