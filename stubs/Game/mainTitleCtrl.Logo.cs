// Stand-in for the game's main title page (Assembly-CSharp): the title logo and copyright line.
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
        return StandInSprite.Make(parent, spriteName, "/menu/title/", "title_logo" + GSUtility.GetResourceNameLanguage(GSStatic.global_work_.language), spriteName);
    }
}
