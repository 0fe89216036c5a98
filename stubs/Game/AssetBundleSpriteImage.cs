// Stand-in for the game's UI image whose sprite comes from an asset bundle (Assembly-CSharp).
using UnityEngine;
using UnityEngine.UI;

public partial class AssetBundleSpriteImage
{
    public GameObject obj;
    public Image image_;
    public string path_;
    public string name_;

    public bool HasReference { get { return image_ != null && image_.sprite != null; } }

    public bool active
    {
        get { return obj != null && obj.activeSelf; }
        set { if (obj != null) obj.SetActive(value); }
    }

    /// <summary>Makes a shown image on a new child of parent.</summary>
    public AssetBundleSpriteImage(Transform parent, string objectName)
    {
        obj = new GameObject(objectName);
        obj.transform.SetParent(parent, false);
        image_ = obj.AddComponent<Image>();
    }

    /// <summary>Shows sprite spriteName of bundle path+name (the stand-in's bundles hold named empty sprites).</summary>
    public void load(string path, string name, string spriteName)
    {
        path_ = path;
        name_ = name;
        image_.sprite = StandInSprite.Named(spriteName);
    }
}
