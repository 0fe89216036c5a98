// Stand-in helper (Assembly-CSharp, not a game type): makes the sprite children that the stand-in screens show.
using UnityEngine;

internal static class StandInSprite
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

    /// <summary>A new child of parent showing sprite spriteName of bundle path+bundle.</summary>
    internal static AssetBundleSprite Make(Transform parent, string objectName, string path, string bundle, string spriteName)
    {
        AssetBundleSprite sprite = Make(parent, objectName, path, bundle);
        sprite.sprite_renderer_.sprite = Named(spriteName);
        return sprite;
    }

    /// <summary>An empty sprite with the given name (the stand-in's bundles hold named empty sprites).</summary>
    internal static Sprite Named(string name)
    {
        Sprite sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}
