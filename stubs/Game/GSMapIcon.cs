// Stand-in for the game's map markers (Assembly-CSharp): sprites placed over a picture.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GSMapIcon : MonoBehaviour
{
    public static GSMapIcon instance;
    SpriteRenderer[] icons_ = new SpriteRenderer[0];
    /// <summary>Sprites that LoadSpriteByIndex picks from.</summary>
    public Sprite[] sprite_table = new Sprite[0];

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPositionByIndex(int index, int x, int y, int z)
    {
        icons_[index].transform.localPosition = new Vector3(x, y, z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisibleByIndex(int index, bool visible)
    {
        icons_[index].enabled = visible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSpriteByIndex(int index, int sprite_no)
    {
        icons_[index].sprite = sprite_table[sprite_no];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadSprite(int index)
    {
        icons_[index].sprite = null;
    }
}
