// Stand-in for the game's sprite-from-asset-bundle wrapper (Assembly-CSharp): drives a SpriteRenderer or UI Image.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class AssetBundleSprite
{
    /// <summary>The renderer this sprite draws into (settable, e.g. new AssetBundleSprite { sprite_renderer_ = r }).</summary>
    public SpriteRenderer sprite_renderer_;
    /// <summary>The UI image this sprite draws into, when it is a UI sprite.</summary>
    public Image image_;
    /// <summary>Bundle folder, e.g. "/menu/option/".</summary>
    public string path_;
    /// <summary>Bundle (atlas) name, e.g. "option_list_bg_9".</summary>
    public string name_;

    /// <summary>The GameObject of the renderer or image.</summary>
    public GameObject obj
    {
        get
        {
            if (sprite_renderer_ != null) return sprite_renderer_.gameObject;
            return image_ != null ? image_.gameObject : null;
        }
    }

    /// <summary>Whether the sprite's GameObject is active.</summary>
    public bool active
    {
        get { GameObject o = obj; return o != null && o.activeSelf; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { GameObject o = obj; if (o != null) o.SetActive(value); }
    }

    /// <summary>Whether the renderer or image is enabled.</summary>
    public bool enabled
    {
        get
        {
            if (sprite_renderer_ != null) return sprite_renderer_.enabled;
            return image_ != null && image_.enabled;
        }
        set
        {
            if (sprite_renderer_ != null) sprite_renderer_.enabled = value;
            if (image_ != null) image_.enabled = value;
        }
    }

    /// <summary>Whether a sprite is loaded into the renderer or image.</summary>
    public bool HasReference
    {
        get
        {
            if (sprite_renderer_ != null) return sprite_renderer_.sprite != null;
            return image_ != null && image_.sprite != null;
        }
    }

    /// <summary>Tint of the renderer or image (white when there is neither).</summary>
    public Color color
    {
        get
        {
            if (sprite_renderer_ != null) return sprite_renderer_.color;
            return image_ != null ? image_.color : Color.white;
        }
        set
        {
            if (sprite_renderer_ != null) sprite_renderer_.color = value;
            if (image_ != null) image_.color = value;
        }
    }

    /// <summary>
    /// Loads bundle <paramref name="name"/> from folder <paramref name="path"/> and shows its whole-sheet
    /// sprite (named like the bundle); spriteNo picks a numbered sprite of the sheet.
    /// </summary>
    public void load(string path, string name, bool keep)
    {
        path_ = path;
        name_ = name;
        SetSprite(name);
    }

    /// <summary>Shows sprite number <paramref name="no"/> of the loaded sheet, named "<name_>_<no>".</summary>
    public void spriteNo(int no)
    {
        SetSprite(name_ + "_" + no);
    }

    void SetSprite(string spriteName)
    {
        Sprite sprite = new Sprite();
        sprite.name = spriteName;
        if (sprite_renderer_ != null) sprite_renderer_.sprite = sprite;
        if (image_ != null) image_.sprite = sprite;
    }
}
