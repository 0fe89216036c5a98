// Stand-in for the game's choice plate (Assembly-CSharp): the talk-topic marks (read frame, psyche-lock mark).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class selectPlateCtrl : MonoBehaviour
{
    public partial class SelectPlate
    {
        /// <summary>Plate sprite: frame 3 when the topic was already talked about.</summary>
        public AssetBundleSprite select_;
        /// <summary>The psyche-lock mark beside the topic.</summary>
        public AssetBundleSprite psylook_;
    }

    /// <summary>True while the plates list talk topics.</summary>
    public bool is_talk;

    /// <summary>Marks topic <paramref name="no"/> as talked about (frame 3) and shows or hides its lock mark.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setRead(int no, bool read, bool psylock)
    {
        SelectPlate plate = select_list_[no];
        if (plate.select_ != null && plate.select_.sprite_renderer_ != null && plate.select_.sprite_data_ != null)
        {
            plate.select_.sprite_renderer_.sprite = plate.select_.sprite_data_[read ? 3 : 0];
        }
        if (plate.psylook_ != null) plate.psylook_.active = psylock;
    }
}
