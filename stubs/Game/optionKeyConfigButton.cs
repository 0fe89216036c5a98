// Stand-in for the game's keyboard key binding settings row: a key button that waits for a new key (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class optionKeyConfigButton : optionItem
{
    KeyCode current_key_code = KeyCode.Return;
    public KeyConfigButtonSprite button_;

    void Awake()
    {
        GameObject child = new GameObject("key_button");
        child.transform.SetParent(transform, false);
        button_ = child.AddComponent<KeyConfigButtonSprite>();
    }

    /// <summary>OK starts waiting for a key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool SelectDecision()
    {
        button_.SetInputFase(true);
        return true;
    }

    /// <summary>Binds the pressed key and stops waiting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeKeyConfig(KeyCode key)
    {
        current_key_code = key;
        button_.SetInputFase(false);
    }
}
