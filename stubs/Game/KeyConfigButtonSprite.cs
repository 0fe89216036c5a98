// Stand-in for the game's key-binding button on the settings screen, waiting for a key while in input phase (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class KeyConfigButtonSprite : MonoBehaviour
{
    public bool is_input_;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInputFase(bool input)
    {
        is_input_ = input;
    }
}
