// Stand-in for the game's main title page (Assembly-CSharp), menu part: the title logo and copyright line.
using UnityEngine;

public partial class mainTitleCtrl : sceneCtrl
{
    /// <summary>The logo plate: the title logo and the copyright line, in bundle "/menu/title/title_logo" + language.</summary>
    public partial class MainTitle
    {
        public AssetBundleSprite title_;
        public AssetBundleSprite copyright_;
    }

    MainTitle main_title_value_;

    /// <summary>The logo plate, made under body the first time it is read.</summary>
    MainTitle main_title_
    {
        get
        {
            if (main_title_value_ == null)
            {
                Transform parent = body != null ? body.transform : transform;
                main_title_value_ = new MainTitle { title_ = LogoSprite(parent, "title_logo"), copyright_ = LogoSprite(parent, "copyright") };
            }
            return main_title_value_;
        }
    }

    static AssetBundleSprite LogoSprite(Transform parent, string spriteName)
    {
        GameObject child = new GameObject(spriteName);
        child.transform.SetParent(parent, false);
        AssetBundleSprite sprite = new AssetBundleSprite { sprite_renderer_ = child.AddComponent<SpriteRenderer>() };
        sprite.load("/menu/title/", "title_logo" + GSUtility.GetResourceNameLanguage(GSStatic.global_work_.language), false);
        Sprite image = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        image.name = spriteName;
        sprite.sprite_renderer_.sprite = image;
        return sprite;
    }
}
