// Stand-in for the game's base class of on-screen key guides (Assembly-CSharp): a row of key icons with descriptions.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class keyGuideBase : MonoBehaviour
{
    /// <summary>Which guide a board shows.</summary>
    public enum Type
    {
        NULL, NONE,
        MAINSTORY, SIDESTORY, Map, PointClear, PointLog,
        investigate_cursor, investigate_evidence, confirm, pickup,
        fingerprint1, fingerprint2, fingerprint3, fingerprint4,
        Direction, Direction2, DirectionEx, Y,
        TN_PIESE, VASE_SHOW, substance_marker, MOVIE_CONFRONT,
        GBT_RECORD_DETAIL, GBT_RECORD_DETAIL_PAD,
        IMAGE_LIBRARY_OPEN, IMAGE_LIBRARY_CLOSE, IMAGE_LIBRARY_BTN_SCALE, IMAGE_LIBRARY_BTN_UNSCALE,
        ACTION_STUDIO_GEN_MOVIE,
    }

    /// <summary>One key of a guide: its icon, its description and its touch area.</summary>
    public partial class GuideIcon
    {
        public bool active;
        public AssetBundleSprite sprite_;
        public Collider touch_;
        public Text text_;

        /// <summary>Sprite number of a keyboard key in the key icon sheet: the KeyCode's value.</summary>
        public static int GetKeyCodeSpriteNum(KeyCode key)
        {
            return (int)key;
        }

        /// <summary>Sprite number of a pad input in the button icon sheet: the KeyType's value.</summary>
        public static int GetKeyPadSpriteNum(KeyType type)
        {
            return (int)type;
        }
    }

    /// <summary>True while guides show pad buttons instead of keyboard keys.</summary>
    public static bool keyguid_pad_;

    public List<GuideIcon> guide_list_ = new List<GuideIcon>();
    /// <summary>Root object of the guide's visuals.</summary>
    public GameObject body_;
    bool active_value_;

    /// <summary>Whether the guide is shown.</summary>
    public bool active
    {
        get { return active_value_; }
        set
        {
            active_value_ = value;
            if (body_ != null) body_.SetActive(value);
        }
    }
}
